using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace AlveTro.Training.Player;

/// <summary>
/// The training window's two faces: the library, and the callout of the lesson playing. With no
/// lesson playing, the library is what shows.
/// </summary>
public sealed class TrainingWindowViewModel : INotifyPropertyChanged
{
    private LessonLibraryViewModel _library;
    private TrainingPlayerViewModel? _player;
    private bool _libraryOpen;

    public TrainingWindowViewModel(LessonLibraryViewModel library, Action replayIntro)
    {
        _library = library;
        BrowseLessonsCommand = new RelayCommand(BrowseLessons);
        ReplayIntroCommand = new RelayCommand(replayIntro);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Raised when the library face comes up in place of a lesson's callout.</summary>
    public event Action? LibraryOpened;

    public LessonLibraryViewModel Library
    {
        get => _library;
        set
        {
            _library = value;
            OnPropertyChanged();
        }
    }

    public TrainingPlayerViewModel? Player
    {
        get => _player;
        set
        {
            if (ReferenceEquals(_player, value)) return;
            var wasOpen = IsLibraryOpen;
            _player = value;
            OnPropertyChanged();
            if (wasOpen != IsLibraryOpen) OnPropertyChanged(nameof(IsLibraryOpen));
            OnPropertyChanged(nameof(IsCallout));
        }
    }

    /// <summary>
    /// Open when asked for, and always while no lesson plays: a finished lesson leaves the player
    /// in the library.
    /// </summary>
    public bool IsLibraryOpen
    {
        get => _libraryOpen || _player is null;
        set
        {
            var wasOpen = IsLibraryOpen;
            _libraryOpen = value;
            if (wasOpen == IsLibraryOpen) return;
            OnPropertyChanged();
            OnPropertyChanged(nameof(IsCallout));
            if (IsLibraryOpen) LibraryOpened?.Invoke();
        }
    }

    /// <summary>A lesson is playing and the library is not over it.</summary>
    public bool IsCallout => _player is not null && !IsLibraryOpen;

    /// <summary>
    /// Opens the library, brought up to date; while a lesson plays it switches back to the
    /// lesson's callout as well.
    /// </summary>
    public RelayCommand BrowseLessonsCommand { get; }

    /// <summary>Plays the introduction again.</summary>
    public RelayCommand ReplayIntroCommand { get; }

    private void BrowseLessons()
    {
        if (IsLibraryOpen && _player is not null)
        {
            IsLibraryOpen = false;
            return;
        }

        _library.Refresh(_player?.LessonId);
        IsLibraryOpen = true;
    }

    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

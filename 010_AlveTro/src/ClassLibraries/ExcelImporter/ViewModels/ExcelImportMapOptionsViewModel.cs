/*
 * Edits import map options in a DevExpress POCO view model by wrapping the string lists of a
 * MapOptions object as editable PatternData rows in observable collections, with add and delete
 * commands acting on those collections and their selected rows. Instances must come from the
 * static Create methods, which let ViewModelSource generate a subclass whose virtual
 * auto-properties raise change notifications and whose public methods become commands. The
 * collections hold new row objects, so edits to them do not change the lists of the MapOptions
 * passed in.
 */
using System.Collections.ObjectModel;
using System.Linq;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;
using AlveTro.Services;

namespace AlveTro.ClassLibraries.ExcelImporter.ViewModels;

[POCOViewModel]
public class ExcelImportMapOptionsViewModel : ViewModelBase
{
    protected ExcelImportMapOptionsViewModel(MapOptions mapOptions)
    {
        // Rows created here get no OnChanged subscription, unlike rows added through AddDirectory
        // and AddFilePattern.
        FilePatternMatches = new ObservableCollection<PatternData>(mapOptions.FilePatternMatches.Select(x => PatternData.Create(x)));
        AlternateDirectories = new ObservableCollection<PatternData>(mapOptions.AlternateDirectories.Select(x => PatternData.Create(x)));
        RequireColumnCountMatch = mapOptions.RequireColumnCountMatch;
    }

    public virtual ObservableCollection<PatternData> AlternateDirectories { get; set; }

    public virtual ObservableCollection<PatternData> FilePatternMatches { get; set; }

    public virtual bool RequireColumnCountMatch { get; set; }
    public static ExcelImportMapOptionsViewModel Create(MapOptions mapOptions)
    {
        // The protected constructor is reached only through this call, inside the generated
        // subclass.
        return ViewModelSource.Create(() => new ExcelImportMapOptionsViewModel(mapOptions));
    }

    public virtual PatternData? SelectedAlternateDirectory { get; set; }

    public virtual PatternData? SelectedFilePattern { get; set; }

    /// <summary>
    /// ViewModelSource overrides this virtual getter in the generated subclass to return the
    /// INewItemService from the view model's service container, so both add methods depend on such
    /// a service being registered.
    /// </summary>
    protected virtual INewItemService NewItemService => null!;

    /// <summary>
    /// Add an alternate directory (optionally with wildcard)
    /// </summary>
    public void AddDirectory()
    {
        // The new row is added and selected before AddItem runs, so the selection already points
        // at it when the service acts.
        PatternData directory = PatternData.Create(string.Empty);
        directory.OnChanged += Item_OnChanged;
        AlternateDirectories.Add(directory);
        SelectedAlternateDirectory = directory;
        NewItemService.AddItem();
    }

    /// <summary>
    /// Add a file pattern matching expression
    /// </summary>
    public void AddFilePattern()
    {
        PatternData filePattern = PatternData.Create(string.Empty);
        filePattern.OnChanged += Item_OnChanged;
        FilePatternMatches.Add(filePattern);
        SelectedFilePattern = filePattern;
        NewItemService.AddItem();
    }

    /// <summary>
    /// By the POCO naming convention, each Can method becomes the can-execute check of its matching
    /// command, so deleting is disabled while nothing is selected.
    /// </summary>
    public bool CanDeleteDirectory() => SelectedAlternateDirectory is not null;

    public bool CanDeleteFilePattern() => SelectedFilePattern is not null;

    /// <summary>
    /// Delete an alternate directory in the alternate directory list
    /// </summary>
    public void DeleteDirectory()
    {
        if (SelectedAlternateDirectory is not null)
        {
            AlternateDirectories.Remove(SelectedAlternateDirectory);
        }

        // The property change is raised even when there was no selection and nothing was removed.
        RaisePropertyChanged(nameof(AlternateDirectories));
    }

    /// <summary>
    /// Delete a file pattern in the file pattern list.
    /// </summary>
    public void DeleteFilePattern()
    {
        if (SelectedFilePattern is not null)
        {
            FilePatternMatches.Remove(SelectedFilePattern);
        }

        RaisePropertyChanged(nameof(FilePatternMatches));
    }

    /// <summary>
    /// Subscribed to each row added through the add methods; it fires on every Pattern assignment
    /// and takes no action.
    /// </summary>
    private void Item_OnChanged(object? sender, System.EventArgs e)
    {
    }
}

/// <summary>
/// Plain options that seed the view model: string lists of alternate directories and file patterns,
/// plus a column-count flag.
/// </summary>
public class MapOptions
{
    public List<string> AlternateDirectories { get; set; } = [];

    public List<string> FilePatternMatches { get; set; } = [];

    public bool RequireColumnCountMatch { get; set; }
}

/// <summary>
/// Wraps one pattern string as an editable row. Each set of Pattern raises a property change and
/// then OnChanged, including the initial set in the constructor, which runs before any handler can
/// be attached.
/// </summary>
public class PatternData : ViewModelBase
{
    private string pattern = string.Empty;

    protected PatternData(string pattern)
    {
        Pattern = pattern;
    }

    public event EventHandler? OnChanged;

    public virtual string Pattern
    {
        get => this.pattern;
        set
        {
            this.pattern = value;
            RaisePropertyChanged(nameof(Pattern));
            OnChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public static PatternData Create(string pattern)
    {
        return ViewModelSource.Create(() => new PatternData(pattern));
    }
}

/*
 * Wraps a CyrevoQuestion for a bound list. Its fields pass through read-only, and SelectedChoice,
 * the only mutable value, raises PropertyChanged on every set.
 */
using System.ComponentModel;
using AlveTro.Common.Services.ObriTo;

namespace AlveTro.ViewModels;

/// <summary>One merchant question shown to the user, with the choice the user selected.</summary>
public sealed class QuestionRow : INotifyPropertyChanged
{
    string? selectedChoice;

    public QuestionRow(CyrevoQuestion question) => Question = question;

    public CyrevoQuestion Question { get; }
    public string Key => KeyOf(Question);
    /// <summary>
    /// Joins Kind and Subject with a pipe, so Kind A and Subject B give "A|B". Two questions with
    /// equal Kind and Subject share one key.
    /// </summary>
    public static string KeyOf(CyrevoQuestion q) => $"{q.Kind}|{q.Subject}";
    public string Subject => Question.Subject;
    public string Text => Question.Text;
    public IReadOnlyList<string> Choices => Question.Choices;
    public bool HasChoices => Question.Choices.Count > 0;
    public bool Blocking => Question.Blocking;
    public bool Answered => Question.Answered;

    public string? SelectedChoice
    {
        get => selectedChoice;
        set
        {
            selectedChoice = value;
            // The event is raised even when the value is unchanged.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedChoice)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}

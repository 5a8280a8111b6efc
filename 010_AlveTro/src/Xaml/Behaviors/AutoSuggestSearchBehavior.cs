/*
 * Attaches to a DevExpress AutoSuggestEdit and turns each submitted query into a debounced,
 * cancellable asynchronous search. The search's result list becomes the editor's suggestions, and
 * a chosen suggestion is forwarded to a bound command. Each new query cancels the one before it
 * through a shared CancellationTokenSource, so only the latest search can fill ItemsSource. The
 * search function, command, minimum length and delay are dependency properties, so they can be
 * bound from XAML.
 */
using System.Collections;
using System.Windows;
using System.Windows.Input;
using System.Threading;
using DevExpress.Mvvm.UI.Interactivity;
using DevExpress.Xpf.Editors;
using Serilog;

namespace AlveTro.Xaml.Behaviors;

public class AutoSuggestSearchBehavior : Behavior<AutoSuggestEdit>
{
    /// <summary>
    /// Belongs to the latest query; it is replaced on each submit, and cancelled and disposed on
    /// detach.
    /// </summary>
    private CancellationTokenSource? searchCts;

    public Func<string, CancellationToken, Task<IList>>? SearchFunction
    {
        get => (Func<string, CancellationToken, Task<IList>>?)GetValue(SearchFunctionProperty);
        set => SetValue(SearchFunctionProperty, value);
    }

    public ICommand? SuggestionChosenCommand
    {
        get => (ICommand?)GetValue(SuggestionChosenCommandProperty);
        set => SetValue(SuggestionChosenCommandProperty, value);
    }

    public int MinimumCharacters
    {
        get => (int)GetValue(MinimumCharactersProperty);
        set => SetValue(MinimumCharactersProperty, value);
    }

    /// <summary>
    /// Milliseconds to wait before searching; zero or less skips the wait.
    /// </summary>
    public int DebounceDelay
    {
        get => (int)GetValue(DebounceDelayProperty);
        set => SetValue(DebounceDelayProperty, value);
    }
    
    public static readonly DependencyProperty SearchFunctionProperty =
        DependencyProperty.Register(nameof(SearchFunction), typeof(Func<string, CancellationToken, Task<IList>>),
            typeof(AutoSuggestSearchBehavior));
            
    public static readonly DependencyProperty SuggestionChosenCommandProperty =
        DependencyProperty.Register(nameof(SuggestionChosenCommand), typeof(ICommand),
            typeof(AutoSuggestSearchBehavior));
            
    public static readonly DependencyProperty MinimumCharactersProperty =
        DependencyProperty.Register(nameof(MinimumCharacters), typeof(int),
            typeof(AutoSuggestSearchBehavior), new PropertyMetadata(3));
            
    public static readonly DependencyProperty DebounceDelayProperty =
        DependencyProperty.Register(nameof(DebounceDelay), typeof(int),
            typeof(AutoSuggestSearchBehavior), new PropertyMetadata(300));

    protected override void OnAttached()
    {
        base.OnAttached();
        AssociatedObject.QuerySubmitted += OnQuerySubmitted;
        AssociatedObject.SuggestionChoosing += OnSuggestionChoosing;
    }

    protected override void OnDetaching()
    {
        AssociatedObject.QuerySubmitted -= OnQuerySubmitted;
        AssociatedObject.SuggestionChoosing -= OnSuggestionChoosing;

        searchCts?.Cancel();
        searchCts?.Dispose();

        base.OnDetaching();
    }

    private async void OnQuerySubmitted(object? sender, AutoSuggestEditQuerySubmittedEventArgs e)
    {
        if (SearchFunction == null) return;

        // Cancelling first makes an older query that is still waiting or searching stop or drop
        // its results. For example, typing "abc" and then "abcd" within 300 ms leaves only the
        // "abcd" search.
        searchCts?.Cancel();
        searchCts = new CancellationTokenSource();
        var token = searchCts.Token;

        var text = e.Text?.Trim() ?? string.Empty;

        // With the default minimum of 3, "  ab " trims to "ab" (length 2) and clears the
        // suggestions instead of searching.
        if (text.Length < MinimumCharacters)
        {
            AssociatedObject.ItemsSource = null;
            return;
        }

        try
        {
            if (DebounceDelay > 0)
            {
                await Task.Delay(DebounceDelay, token);
                if (token.IsCancellationRequested) return;
            }

            var results = await SearchFunction(text, token);
            // Checked again after the search because the search function may finish without ever
            // observing the token.
            if (token.IsCancellationRequested) return;

            AssociatedObject.ItemsSource = results;
        }
        catch (OperationCanceledException)
        {
            // Ignored intentionally
        }
        catch (Exception ex)
        {
            // The handler is async void, so exceptions are logged here; if rethrown, they would go
            // to the UI dispatcher.
            Log.Error(ex, "Error in OnQuerySubmitted");
        }
    }

    private void OnSuggestionChoosing(object? sender, AutoSuggestEditSuggestionChoosingEventArgs e)
    {
        var command = SuggestionChosenCommand;
        // The selected item is the argument to both CanExecute and Execute; a null command or a
        // refused CanExecute leaves the choice unhandled.
        if (command != null && command.CanExecute(e.SelectedItem))
        {
            command.Execute(e.SelectedItem);
        }
    }
}

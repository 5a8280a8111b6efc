/*
 * Main window that renders the view model's terminal output and keeps the docked panels in step
 * with the selected tab. The view model raises events for appending, clearing and copying terminal
 * text. The handlers move those calls onto the UI thread and act on a rich text box. Subscriptions
 * made in the constructor are removed in OnClosed.
 */
using DevExpress.Xpf.Core;
using AlveTro.DiagnosticTool.Models;
using AlveTro.DiagnosticTool.ViewModels;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace AlveTro.DiagnosticTool
{
    public partial class MainWindow : ThemedWindow
    {
        private readonly MainViewModel _viewModel;

        public MainWindow(MainViewModel viewModel)
        {
            _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
            // DataContext is set before InitializeComponent so bindings in the markup resolve
            // against the view model as soon as they are created.
            DataContext = viewModel;
            InitializeComponent();

            viewModel.TerminalLineAppended += OnTerminalLineAppended;
            viewModel.ClearTerminalRequested += OnClearTerminal;
            viewModel.CopyTerminalRequested += OnCopyTerminal;

            // The property-change hookup only happens when the instance implements
            // INotifyPropertyChanged, as the POCO-generated view model type does.
            if (viewModel is INotifyPropertyChanged inpc)
            {
                inpc.PropertyChanged += OnViewModelPropertyChanged;
            }
        }

        private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(MainViewModel.SelectedTabIndex))
            {
                return;
            }

            // Tab index 0 activates the diagnostics panel and any other index activates the second
            // panel. Activation is posted to the dispatcher rather than run inside the
            // property-change notification.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                var panel = _viewModel.SelectedTabIndex == 0 ? DiagnosticsPanel : ClaudePanel;
                DockManager.Activate(panel);
            }));
        }

        private void OnTerminalLineAppended(TerminalLine line)
        {
            // The view model may append lines from background threads. In that case the handler
            // re-posts itself to the UI thread and returns, so the document is only changed on the
            // dispatcher thread.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => OnTerminalLineAppended(line)));
                return;
            }

            var paragraph = new Paragraph { Margin = new Thickness(0) };
            // Each line becomes its own paragraph with a 24-hour timestamp prefix. A line type
            // missing from LineColors falls back to the Info brush.
            var run = new Run($"[{line.Timestamp:HH:mm:ss}] {line.Message}")
            {
                Foreground = LineColors.GetValueOrDefault(line.Type, LineColors[TerminalLineType.Info])
            };
            paragraph.Inlines.Add(run);

            TerminalOutputBox.Document.Blocks.Add(paragraph);
            TerminalOutputBox.ScrollToEnd();
        }

        private void OnClearTerminal()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(OnClearTerminal));
                return;
            }
            TerminalOutputBox.Document.Blocks.Clear();
        }

        private void OnCopyTerminal()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(OnCopyTerminal));
                return;
            }

            var range = new TextRange(
                TerminalOutputBox.Document.ContentStart,
                TerminalOutputBox.Document.ContentEnd);
            var text = range.Text;

            // An empty terminal leaves the clipboard unchanged instead of setting it to empty
            // text.
            if (!string.IsNullOrEmpty(text))
            {
                Clipboard.SetText(text);
            }
        }

        private void ClaudeInputBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Only a plain Enter submits the question. Marking it handled keeps the box from
            // receiving that key, while Enter with Shift or another modifier falls through.
            if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.None)
            {
                e.Handled = true;
                _viewModel.AskClaude();
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            // The singleton view model outlives this window, so its events are detached here;
            // otherwise the view model would keep the closed window referenced and keep calling
            // its handlers.
            _viewModel.TerminalLineAppended -= OnTerminalLineAppended;
            _viewModel.ClearTerminalRequested -= OnClearTerminal;
            _viewModel.CopyTerminalRequested -= OnCopyTerminal;

            if (_viewModel is INotifyPropertyChanged inpc)
            {
                inpc.PropertyChanged -= OnViewModelPropertyChanged;
            }

            base.OnClosed(e);
        }

        /// <summary>
        /// Static, so one set of brushes is shared by every window instance; each color is given as
        /// red, green and blue values from 0 to 255.
        /// </summary>
        private static readonly Dictionary<TerminalLineType, SolidColorBrush> LineColors = new()
        {
            [TerminalLineType.Info] = new SolidColorBrush(Color.FromRgb(204, 204, 204)),
            [TerminalLineType.Success] = new SolidColorBrush(Color.FromRgb(106, 207, 114)),
            [TerminalLineType.Warning] = new SolidColorBrush(Color.FromRgb(255, 215, 0)),
            [TerminalLineType.Error] = new SolidColorBrush(Color.FromRgb(255, 92, 92)),
            [TerminalLineType.Command] = new SolidColorBrush(Color.FromRgb(86, 182, 194)),
            [TerminalLineType.Output] = new SolidColorBrush(Color.FromRgb(171, 178, 191)),
        };
    }
}

/*
 * XAML markup extension that passes a grid's newly selected item to an event-to-command binding.
 */
using DevExpress.Mvvm.UI;
using DevExpress.Xpf.Grid;
using System.Windows.Markup;

namespace AlveTro.Helper
{
    public class SelectedItemChangedEventArgsConverter : MarkupExtension, IEventArgsConverter
    {
        /// <summary>
        /// Arguments of any other type give null; the ! only silences the nullable warning.
        /// </summary>
        public object Convert(object? sender, object? args) => (args as SelectedItemChangedEventArgs)?.NewItem!;

        /// <summary>
        /// Returning itself lets the converter be declared inline in XAML.
        /// </summary>
        public override object ProvideValue(IServiceProvider serviceProvider) => this;
    }
}

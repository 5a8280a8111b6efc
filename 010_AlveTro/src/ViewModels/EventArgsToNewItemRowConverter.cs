namespace AlveTro.ViewModels;

using System;
using System.Windows.Markup;

using DevExpress.Mvvm.UI;
using DevExpress.Xpf.Grid;

/// <summary>
/// Event arguments converter for Grid's InitNewRow event for Committed mode.
/// </summary>
public class EventArgsToNewItemRowConverter : MarkupExtension, IEventArgsConverter
{
    /// <inheritdoc/>
    /// <param name="sender"> Event sender. </param>
    /// <param name="e"> Event arguments. </param>
    /// <returns> The <see cref="NewItemRowPropertyProvider"/> object. </returns>
    public object Convert(object sender, object e)
    {
        // Any other event type gives null, so the bound command receives no provider.
        return e is InitNewRowEventArgs initNewRowEventArgs ? new NewItemRowPropertyProvider(initNewRowEventArgs) : null;
    }

    /// <inheritdoc/>
    /// <param name="serviceProvider"> Service provider. </param>
    /// <returns> The <see cref="EventArgsToNewItemRowConverter"/> object. </returns>
    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        // The extension returns itself, so XAML can declare the converter inline without a
        // resource entry.
        return this;
    }
}

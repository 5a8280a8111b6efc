/*
 * Lets a XAML event-to-command binding pass a NewItemRowPropertyProvider built from the grid's
 * InitNewRowEventArgs, while any other event args give null. ProvideValue returns the instance, so
 * it can be written inline as a markup extension.
 */
using DevExpress.Mvvm.UI;
using DevExpress.Xpf.Grid;
using System;
using System.Windows.Markup;

namespace AlveTro.Helper
{
    public class EventArgsToNewItemRowConverter(): MarkupExtension, IEventArgsConverter
    {
        public object? Convert(object sender, object e)
        {
            if (e is not InitNewRowEventArgs)
            {
                return null;
            }

            return new NewItemRowPropertyProvider((InitNewRowEventArgs)e);
        }

        public override object ProvideValue(IServiceProvider serviceProvider) { return this; }
    }
}

/*
 * Raises PropertyChanged from outside the declaring class by reading the event's backing field
 * through reflection and invoking the delegate stored there.
 */
using System.ComponentModel;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace AlveTro.Helper
{
    public static class PropertyChangedEventExtensions
    {
        public static void RaisePropertyChanged<T, P>(
            this T sender,
            Expression<Func<T, P>> propertyExpression) where T : INotifyPropertyChanged
        {
            // The lambda body must be a direct member access such as x => x.Name; any other shape
            // makes this cast throw InvalidCastException.
            Raise(typeof(T), sender, ((MemberExpression)propertyExpression.Body).Member.Name);
        }

        public static void RaisePropertyChanged(
            this INotifyPropertyChanged sender,
            [CallerMemberName]string? prop = null)
        {
            // CallerMemberName fills prop with the calling member's name when none is given.
            Raise(sender.GetType(), sender, prop);
        }

        private static void Raise(Type targetType, INotifyPropertyChanged sender, string? propName)
        {
            FieldInfo? eventField = null;

            // GetField with NonPublic doesn't return private fields declared on base types, so
            // each type up the hierarchy is searched until the backing field is found.
            for (Type? type = targetType; type != null && eventField == null; type = type.BaseType)
                eventField = type.GetField(nameof(INotifyPropertyChanged.PropertyChanged),
                    BindingFlags.Instance | BindingFlags.NonPublic);

            // No matching field (for example, when the event uses custom add and remove accessors)
            // means nothing is raised.
            if (eventField == null)
                return;

            ((PropertyChangedEventHandler?)eventField.GetValue(sender))?.Invoke(sender, new PropertyChangedEventArgs(propName));
        }
    }
}

/*
 * Turns a change to any dependency property on another object into a plain ValueChanged event. It
 * binds its own Value property one way to the watched property, so each change flows into Value
 * and runs the property-changed callback.
 */
using System.Windows;
using System.Windows.Data;

namespace AlveTro.Helper
{
    public class PropertyChangeNotifier : DependencyObject
    {
        /// <summary>
        /// The callback registered here is what turns a Value change into ValueChanged.
        /// </summary>
        public static readonly DependencyProperty ValueProperty
           = DependencyProperty.Register("Value",
                                         typeof(object),
                                         typeof(PropertyChangeNotifier),
                                         new FrameworkPropertyMetadata(null,
                                             new PropertyChangedCallback(OnValuePropertyChanged)));
        /// <summary>
        /// A weak reference, so the notifier by itself doesn't keep the watched object alive.
        /// </summary>
        private readonly WeakReference _propertySource;

        public PropertyChangeNotifier(DependencyObject propertySource, DependencyProperty property)
        {
            ArgumentNullException.ThrowIfNull(propertySource, "propertySource");
            ArgumentNullException.ThrowIfNull(property, "property");

            _propertySource = new WeakReference(propertySource);

            // Set up a binding between the target property and
            // the DependencyProperty value on this instance.

            Binding binding = new Binding();
            binding.Path = new PropertyPath(property);
            binding.Mode = BindingMode.OneWay;
            binding.Source = propertySource;

            // When the binding is set, Value takes the source's current value; any callback this
            // triggers runs before a caller can attach a handler.
            BindingOperations.SetBinding(this, PropertyChangeNotifier.ValueProperty, binding);
        }

        public event EventHandler? ValueChanged;

        public DependencyObject? PropertySource
        {
            get
            {
                // Returns null once the watched object has been garbage collected.
                if (_propertySource == null || !_propertySource.IsAlive)
                {
                    return null;
                }

                return (DependencyObject)_propertySource.Target;
            }
        }

        public object Value
        {
            get { return GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public void Dispose()
        {
            // The caller is done with this object and it should
            // no longer be used, so release any resources.
            ValueChanged = null;
            // Clearing the binding stops source changes from reaching Value, so the callback no
            // longer runs.
            BindingOperations.ClearBinding(this, ValueProperty);
        }

        protected virtual void OnValueChanged(DependencyPropertyChangedEventArgs e)
        {
            ValueChanged?.Invoke(this, EventArgs.Empty);
        }

        private static void OnValuePropertyChanged(DependencyObject d,
                                            DependencyPropertyChangedEventArgs e)
        {
            // Value is registered on this type, so d is the notifier whose Value changed.
            PropertyChangeNotifier notifier = (PropertyChangeNotifier)d;

            notifier.OnValueChanged(e);
        }
    }
}

/*
 * An attached property that gives a CheckBox custom three-state clicking. A left click toggles
 * between checked and unchecked, with indeterminate (null) going to checked. A right click toggles
 * between indeterminate and unchecked, with checked going to indeterminate. Each handler marks its
 * event handled to keep the CheckBox's own toggle from running, and every step writes a trace line
 * to the console.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace AlveTro.Xaml.Behaviors
{
  public static class ThreeStateClickBehavior
  {
    public static readonly DependencyProperty EnableThreeStateClickProperty = DependencyProperty.RegisterAttached("EnableThreeStateClick", typeof (bool), typeof (ThreeStateClickBehavior), new PropertyMetadata(false, new PropertyChangedCallback(ThreeStateClickBehavior.OnEnableThreeStateClickChanged)));

    public static bool GetEnableThreeStateClick(DependencyObject obj)
    {
      return (bool) obj.GetValue(ThreeStateClickBehavior.EnableThreeStateClickProperty);
    }

    public static void SetEnableThreeStateClick(DependencyObject obj, bool value)
    {
      obj.SetValue(ThreeStateClickBehavior.EnableThreeStateClickProperty, value);
    }

    private static void OnEnableThreeStateClickChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      if (d is CheckBox checkBox)
      {
        Console.WriteLine($"Behavior attached: {(bool) e.NewValue}");
        if ((bool) e.NewValue)
        {
          // Passing true for handledEventsToo makes these handlers run even after another handler
          // has marked the event handled.
          checkBox.AddHandler(UIElement.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(ThreeStateClickBehavior.CheckBox_MouseLeftButtonDown), true);
          checkBox.AddHandler(UIElement.MouseRightButtonDownEvent, new MouseButtonEventHandler(ThreeStateClickBehavior.CheckBox_MouseRightButtonDown), true);
        }
        else
        {
          // RemoveHandler matches the earlier registration because both delegates wrap the same
          // static method.
          checkBox.RemoveHandler(UIElement.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(ThreeStateClickBehavior.CheckBox_MouseLeftButtonDown));
          checkBox.RemoveHandler(UIElement.MouseRightButtonDownEvent, new MouseButtonEventHandler(ThreeStateClickBehavior.CheckBox_MouseRightButtonDown));
        }
      }
      else
        Console.WriteLine("Behavior target is not a CheckBox");
    }

    private static void CheckBox_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
      if (!(sender is CheckBox checkBox))
        return;
      Console.WriteLine($"Left click detected. Current state: {checkBox.IsChecked}");
      bool? isChecked = checkBox.IsChecked;
      // true becomes false, while false and null both become true. For example, an indeterminate
      // box turns checked on a left click.
      if (isChecked == true)
        checkBox.IsChecked = new bool?(false);
      else
        checkBox.IsChecked = new bool?(true);
      // Handling the preview event stops the left button press from reaching the CheckBox's own
      // click handling, which would otherwise toggle the state a second time.
      e.Handled = true;
      Console.WriteLine($"Left click set state to: {checkBox.IsChecked}");
    }

    private static void CheckBox_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
      if (!(sender is CheckBox checkBox))
        return;
      Console.WriteLine($"Right click detected. Current state: {checkBox.IsChecked}");
      bool? isChecked = checkBox.IsChecked;
      // null becomes false, while true and false both become null. For example, a checked box
      // turns indeterminate on a right click.
      if (!isChecked.HasValue)
        checkBox.IsChecked = new bool?(false);
      else
        checkBox.IsChecked = new bool?();
      e.Handled = true;
      Console.WriteLine($"Right click set state to: {checkBox.IsChecked}");
    }
  }
}

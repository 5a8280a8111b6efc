using System.Windows;
using System.Windows.Controls;

namespace AlveTro.Controls
{
    /// <summary>
    /// A dialog's help button. DocSlug names the documentation page it stands for, so training can
    /// tell which help topics the frontmost dialog offers.
    /// </summary>
    public class HelpButton : Button
    {
        public static readonly DependencyProperty DocSlugProperty =
            DependencyProperty.Register(nameof(DocSlug), typeof(string), typeof(HelpButton));

        public string? DocSlug
        {
            get => (string?)GetValue(DocSlugProperty);
            set => SetValue(DocSlugProperty, value);
        }
    }
}

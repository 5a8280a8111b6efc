using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace AlveTro.Converters
{
    /// <summary>
    /// Returns a light gray bubble fill for support comments and a blue bubble
    /// fill for user comments, based on a boolean "is support" value.
    /// </summary>
    public class CommentBubbleBrushConverter : IValueConverter
    {
        // Shared frozen brushes, reused for every bubble.
        private static readonly SolidColorBrush UserBrush =
            new SolidColorBrush(Color.FromRgb(0x00, 0x7A, 0xFF));
        private static readonly SolidColorBrush SupportBrush =
            new SolidColorBrush(Color.FromRgb(0xE9, 0xE9, 0xEB));

        static CommentBubbleBrushConverter()
        {
            // Freezing lets the shared static brushes be used from any thread and skips change
            // tracking on every bubble.
            UserBrush.Freeze();
            SupportBrush.Freeze();
        }

        public object Convert(object value, Type targetType, object parameter,
                              CultureInfo culture)
        {
            // Anything other than a true bool, including null or an unset binding, gets the user
            // fill.
            bool isSupport = value is bool b && b;
            return isSupport ? SupportBrush : UserBrush;
        }

        public object ConvertBack(object value, Type targetType, object parameter,
                                  CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// Returns a contrasting text color for a comment bubble. White text on
    /// the blue user bubble, near-black text on the gray support bubble.
    /// </summary>
    public class CommentTextBrushConverter : IValueConverter
    {
        /// <summary>
        /// Paired with the fills above: white is chosen whenever the blue user fill is, so the two
        /// converters must read the same flag.
        /// </summary>
        private static readonly SolidColorBrush WhiteBrush =
            new SolidColorBrush(Colors.White);
        private static readonly SolidColorBrush DarkBrush =
            new SolidColorBrush(Color.FromRgb(0x1C, 0x1C, 0x1E));

        static CommentTextBrushConverter()
        {
            WhiteBrush.Freeze();
            DarkBrush.Freeze();
        }

        public object Convert(object value, Type targetType, object parameter,
                              CultureInfo culture)
        {
            // Uses the same null and non-bool rule as the fill converter, so text and fill always
            // agree.
            bool isSupport = value is bool b && b;
            return isSupport ? DarkBrush : WhiteBrush;
        }

        public object ConvertBack(object value, Type targetType, object parameter,
                                  CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// Maps a sender name and an "is support" flag to a readable sender label.
    /// </summary>
    public class CommentSenderLabelConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter,
                              CultureInfo culture)
        {
            // A missing or non-string name becomes empty and falls through to the role label
            // below; values[0] must exist or indexing throws.
            string name     = values[0] as string ?? "";
            // The flag is optional: with one binding, or a non-bool second value, the sender
            // counts as a store user.
            bool   isSupport = values.Length > 1 && values[1] is bool b && b;

            // The "System" sender gets the tech support label.
            if (string.Equals(name, "System", StringComparison.OrdinalIgnoreCase))
                return "AlveTro Tech Support";

            // GUID names are not shown; use a role-based label instead.
            if (Guid.TryParse(name, out _))
            {
                // A GUID-shaped name gets the same role label as an empty name.
                return isSupport ? "LorraBex Support" : "Store";
            }

            if (!string.IsNullOrWhiteSpace(name)) return name;
            return isSupport ? "LorraBex Support" : "Store";
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter,
                                    CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// Selects between SystemTemplate and HumanTemplate for each chat
    /// comment based on the CreatedByUserName sentinel.
    /// </summary>
    public class CommentTemplateSelector : System.Windows.Controls.DataTemplateSelector
    {
        public System.Windows.DataTemplate SystemTemplate { get; set; }
        public System.Windows.DataTemplate HumanTemplate  { get; set; }

        public override System.Windows.DataTemplate SelectTemplate(object item,
                                                                   System.Windows.DependencyObject container)
        {
            // Uses the same case-insensitive "System" test as the sender label, so the system
            // template and the tech support label always go together.
            if (item is AlveTro.Common.Models.Support.IssueCommentForDev comment
                && string.Equals(comment.CreatedByUserName, "System",
                                 StringComparison.OrdinalIgnoreCase))
            {
                return SystemTemplate;
            }
            // Non-comment items also get the human template; if it is unset, null is returned and
            // WPF shows the item without a template.
            return HumanTemplate;
        }
    }
}

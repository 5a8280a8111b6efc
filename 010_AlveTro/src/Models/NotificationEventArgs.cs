/*
 * Carries a notification's header, two text lines and an optional image; the primary constructor
 * seeds each settable property.
 */
using System.Windows.Media;

namespace AlveTro.Models;

public class NotificationEventArgs(string header, string line1, string line2, ImageSource? image = null)
{
    public string Header { get; set; } = header;
    public ImageSource? Image { get; set; } = image;
    public string Line1 { get; set; } = line1;
    public string Line2 { get; set; } = line2;
}

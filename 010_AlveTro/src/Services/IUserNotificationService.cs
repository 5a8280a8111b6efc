using System;

namespace AlveTro.Services
{
    /// <summary>
    /// A service-layer seam for surfacing a user-facing notice. Subscribers to
    /// <see cref="NotificationRequested"/> render the message.
    /// </summary>
    public interface IUserNotificationService
    {
        /// <summary>
        /// Arguments are header, line1 and line2, in the order Notify takes them.
        /// </summary>
        event Action<string, string, string> NotificationRequested;

        /// <param name="header">The header line.</param>
        /// <param name="line1">The smaller, focused first line.</param>
        /// <param name="line2">The larger, detailed second line.</param>
        void Notify(string header, string line1, string line2);
    }
}

using Microsoft.Extensions.Logging;

namespace AlveTro.Services
{
    /// <summary>
    /// Hands user-facing notices from services to whoever renders them (the main window subscribes
    /// to <see cref="NotificationRequested"/>). A notice raised before anyone subscribed is logged.
    /// </summary>
    public class UserNotificationService : IUserNotificationService
    {
        private readonly ILogger<UserNotificationService> logger;

        public UserNotificationService(ILogger<UserNotificationService> logger)
        {
            this.logger = logger;
        }

        public event Action<string, string, string>? NotificationRequested;

        public void Notify(string header, string line1, string line2)
        {
            var handlers = NotificationRequested;
            if (handlers is null)
            {
                logger.LogInformation("Notification with no one to show it: {Header} - {Line1} {Line2}", header, line1, line2);
                return;
            }

            handlers(header, line1, line2);
        }
    }
}

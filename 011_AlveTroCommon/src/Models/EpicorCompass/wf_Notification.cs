/*
 * Holds one notification for an activity: delivery and notification type codes as ints, a target
 * address and the message text.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlveTro.Common.Models.EpicorCompass
{
    public class wf_Notification
    {
        public int NotificationId { get; set; }
        public int DeliveryType { get; set; }
        public string Address { get; set; }
        public string Message { get; set; }
        public int ActivityId { get; set; }
        public int NotificationType { get; set; }
    }
}

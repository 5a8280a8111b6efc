/*
 * Holds one user's notification settings: an extra email address, nullable flags for email and
 * desktop delivery and for new-activity, priority, due-date and status changes, and a store id.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlveTro.Common.Models.EpicorCompass
{
    public class wf_User
    {
        public string UserId { get; set; }
        public string AdditionalEmailAddress { get; set; }
        public bool? ReceiveEmailNotification { get; set; }
        public bool? ShowDesktopNotification { get; set; }
        public bool? NotifyNewActivity { get; set; }
        public bool? NotifyPriorityChange { get; set; }
        public bool? NotifyDueDateChange { get; set; }
        public bool? NotifyStatusChange { get; set; }
        public string StoreId { get; set; }
    }
}

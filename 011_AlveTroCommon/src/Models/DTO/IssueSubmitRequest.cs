using System.Collections.Generic;

namespace AlveTro.Common.Models.DTO
{
    public class IssueSubmitRequest
    {
        public string Title { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Takes the Value of an IssueTypeOption.
        /// </summary>
        public int IssueType { get; set; }
        /// <summary>
        /// Takes the Value of an IssuePriorityOption.
        /// </summary>
        public int Priority { get; set; }
        public SystemInfoDto? SystemInfo { get; set; }

        /// <summary>
        /// Contact fields are optional because a contact can be chosen by ID or as the support
        /// employee instead.
        /// </summary>
        public string? ContactFirstName { get; set; }
        public string? ContactLastName { get; set; }
        public string? ContactEmail { get; set; }
        public string? ContactPhone { get; set; }

        /// <summary>
        /// When set, identifies the contact by ID. When null, the contact is
        /// looked up by email.
        /// </summary>
        public int? ContactId { get; set; }

        /// <summary>
        /// When true, the member IT support employee is used as the submitting contact.
        /// </summary>
        public bool ContactIsSupportEmployee { get; set; }

        /// <summary>
        /// Additional contacts to CC on the issue.
        /// </summary>
        public List<AdditionalContactInfo>? AdditionalContacts { get; set; }

        /// <summary>
        /// When true, no immediate notification email is sent for the issue.
        /// </summary>
        public bool DeferNotification { get; set; }

        /// <summary>
        /// When true, the issue is created as a hidden submission.
        /// </summary>
        public bool IsHidden { get; set; } = false;

        /// <summary>
        /// When set, identifies an existing issue the new issue is linked to.
        /// </summary>
        public string? RelatedIssuePublicId { get; set; }
    }
}

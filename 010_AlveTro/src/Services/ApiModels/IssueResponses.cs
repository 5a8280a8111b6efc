namespace AlveTro.Common.Models.DTO
{
    /// <summary>
    /// The common shape of the support-issue API's answers: the server's payload on success, or a
    /// machine-readable ErrorCode (VALIDATION_ERROR, NO_CONNECTION, NO_SERVER, HTTP_ERROR,
    /// PARSE_ERROR, TIMEOUT, ...) with a message. No error code means success.
    /// </summary>
    public abstract class IssueApiResponse
    {
        public string? ErrorCode { get; set; }
        public string? ErrorMessage { get; set; }

        public bool IsSuccess => string.IsNullOrEmpty(ErrorCode);
    }

    /// <summary>Answer to an issue submit: the new issue's id and public id.</summary>
    public class IssueSubmitResponse : IssueApiResponse
    {
        public int? IssueId { get; set; }
        public string? PublicId { get; set; }
    }

    /// <summary>Answer to creating an issue draft.</summary>
    public class IssueDraftCreateResponse : IssueApiResponse
    {
        public int? DraftId { get; set; }
        public string? PublicId { get; set; }
    }

    /// <summary>The body of an update-from-app call: a follow-up on an open issue.</summary>
    public class IssueUpdateFromAppRequest
    {
        public string? Description { get; set; }
        public SystemInfoDto? SystemInfo { get; set; }
        public string? ContactFirstName { get; set; }
        public string? ContactLastName { get; set; }
        public string? ContactEmail { get; set; }
        public string? ContactPhone { get; set; }
        public int? ContactId { get; set; }
        public bool ContactIsSupportEmployee { get; set; }
        public List<AdditionalContactInfo>? AdditionalContacts { get; set; }
    }

    public class IssueUpdateFromAppResponse : IssueApiResponse
    {
        public int IssueId { get; set; }
        public string? PublicId { get; set; }
    }

    public class IssueResolveFromDevResponse : IssueApiResponse
    {
        public int IssueId { get; set; }
        public string? PublicId { get; set; }
        public string? NewStatus { get; set; }
    }

    public class IssueConfirmFixResponse : IssueApiResponse
    {
        public int IssueId { get; set; }
        public string? PublicId { get; set; }
        public string? NewStatus { get; set; }
    }

    public class IssueRejectFixResponse : IssueApiResponse
    {
        public int IssueId { get; set; }
        public string? PublicId { get; set; }
        public string? NewStatus { get; set; }
    }

    public class IssueUserResolveResponse : IssueApiResponse
    {
        public int IssueId { get; set; }
        public string? PublicId { get; set; }
        public string? NewStatus { get; set; }
    }

    public class IssueUserStatusResponse : IssueApiResponse
    {
        public int IssueId { get; set; }
        public string? PublicId { get; set; }
        public string? NewStatus { get; set; }
    }
}

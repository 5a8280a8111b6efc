using System.Net.Http;
using System.Threading.Tasks;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Models.DTO;
using AlveTro.Common.Models.Licensing;
using AlveTro.Common.Models.SharedStrategy;
using AlveTro.Common.Models.Support;
using AlveTro.Models;

namespace AlveTro.Services;

/// <summary>
/// Client for the vendor's cloud API. Its methods cover support issues, catalog lookups, licensing,
/// backups, release notes and AI chat.
/// </summary>
public interface IApiClientService
{
    /// <summary>
    /// Resolves the server URL starting from the given URL.
    /// </summary>
    Task<string> GetServerUrlAsync(string url);

    /// <summary>
    /// Returns the URL for reaching the LorraBex gateway for the current session.
    /// </summary>
    Task<string> GetLorraBexServerUrlAsync(bool forceRevalidation = false);

    /// <summary>
    /// Lists issue types for the submit form; call this before SubmitIssueAsync.
    /// </summary>
    Task<IssueTypesResponse> GetIssueTypesAsync();

    Task<IssueSubmitResponse> SubmitIssueAsync(IssueSubmitRequest request);

    /// <summary>
    /// Finalizes an issue after its draft or submit step and after its attachments have been
    /// uploaded.
    /// </summary>
    Task<bool> CompleteIssueSubmissionAsync(int issueId);

    Task<IssueSubmitResponse> MyAlveTroAsync(IssueSubmitRequest request);

    /// <summary>
    /// Direct attachment upload with an optional description and progress from 0 upward; compare
    /// the blob variant below.
    /// </summary>
    Task<IssueAttachmentUploadResponse> UploadIssueAttachmentAsync(
        int issueId,
        string filePath,
        string? description = null,
        IProgress<double>? uploadProgress = null);

    /// <summary>
    /// Blob-based upload that needs the store number. With replacePriorByDescription true, an
    /// earlier attachment with the same description is replaced. detailedProgress reports richer
    /// progress than the double-only callback. isBackup registers the attachment as a database
    /// backup.
    /// </summary>
    Task<IssueAttachmentUploadResponse> UploadIssueAttachmentViaBlobAsync(
        int issueId,
        string storeNumber,
        string filePath,
        string? description = null,
        IProgress<double>? uploadProgress = null,
        bool replacePriorByDescription = false,
        IProgress<BlobUploadProgress>? detailedProgress = null,
        CancellationToken ct = default,
        bool isBackup = false);

    /// <summary>
    /// Forces the next URL lookup to resolve the server again instead of reusing the cached value.
    /// </summary>
    void ClearCachedServerUrl();

    Task<List<Deptzone>> GetSybefenStoreDeptZonesAsync(string store);
    /// <summary>
    /// Returns false on failure. When forceIfExists is false, an existing file at savePath can be
    /// kept.
    /// </summary>
    Task<bool> DownloadImageFromUrlAsync(string imageUrl, string savePath, bool forceIfExists = false);
    Task<List<ImportProcessingDetail>> GetVendorFileProcessingDetailAsync();
    Task<List<CatalogFileStatus>> GetCatalogSyncInfoAsync(int vendorType);
    Task<CloudSkuLookupResult> GetCatalogSkuDetailAsync(int vendorType, string sku);

    /// <summary>
    /// Distinct ZONE codes for this store's POS installation.
    /// </summary>
    Task<List<int>?> GetSybefenZonesAsync();
    /// <summary>
    /// Nullable list: null is a different result from an empty list. forceRefresh bypasses any
    /// cached zones.
    /// </summary>
    Task<List<int>?> GetSybefenZonesToSync(string sybefenStoreNumber, bool forceRefresh = false);
    Task<SoftwareLicenseDetailModelDTO?> GetApplicationLicenseAsync(ApplicationLicenseRequestModel requestModel);
    Task<HttpResponseMessage> GetHttpWebResponse(string url);
    Task<LatestApplicationVersionInfo> GetLatestApplicationVersionInfoAsync(bool force);
    /// <summary>
    /// Default timeout is 10 seconds. A null result means no object came back, so callers must
    /// check for it.
    /// </summary>
    Task<T?> GetObjectAsync<T>(string url, int timeoutSeconds = 10) where T : class;
    Task<T?> GetSupportObjectAsync<T>(string url, int timeoutSeconds = 10) where T : class;
    /// <summary>
    /// TValue is a struct, so the result is Nullable and null means no value.
    /// </summary>
    Task<TValue?> GetValueAsync<TValue>(string url) where TValue : struct;
    Task<List<RSStore>> GetOrganizationStoresAsync(string storeNumber, int vendorId, bool forceRefresh = false);
    /// <summary>
    /// url defaults to null. forceCheck skips any remembered connectivity result.
    /// </summary>
    Task<bool> InternetConnectionIsAvailableAsync(string url = null, bool forceCheck = false);
    /// <summary>
    /// Unlike the GET helpers, this has no default timeout, so every caller has to pass one.
    /// </summary>
    Task<object?> PostObjectAsync<T>(string url, T obj, int clientTimeoutSeconds) where T : class;
    Task<TResult?> PostAndGetAsync<TRequest, TResult>(string url, TRequest request, int timeoutSeconds = 10)
        where TRequest : class where TResult : class;
    Task<string?> RunCommunicationsTestAsync();
    /// <summary>
    /// Synchronous connectivity flags; the Force variant re-checks instead of reusing the last
    /// result.
    /// </summary>
    bool InternetConnectionIsAvailable { get; }
    bool InternetConnectionIsAvailableForce { get; }

    /// <summary>
    /// Pushes a single contact's current card data to the cloud API and returns the record
    /// as the server stored it.
    /// </summary>
    Task<ContactSettings?> UpdateContactToCloudAsync(ContactDTO contact);

    /// <summary>
    /// May return null when the store is not found.
    /// </summary>
    Task<RSStore?> GetStoreAsync(string storeNumber, int vendorId);

    /// <summary>
    /// Lookup version of <see cref="GetStoreAsync"/> that also reports where the store name came from.
    /// </summary>
    Task<StoreLookupResult> LookupStoreAsync(string storeNumber, int vendorId);

    // ========== Issue Ticket System (Drafts) ==========

    /// <summary>
    /// Creates a new draft issue on the server. Use <see cref="CompleteIssueSubmissionAsync"/> to finalize.
    /// </summary>
    Task<IssueDraftCreateResponse> CreateIssueDraftAsync(IssueDraftCreateRequest request);

    // ========== What's New / About Page ==========

    /// <summary>
    /// Returns the release notes published after <paramref name="sinceVersion"/>.
    /// </summary>
    Task<ReleaseNotesSinceDTO?> GetReleaseNotesSinceAsync(string sinceVersion);

    /// <summary>
    /// Returns the detail for a single release version.
    /// </summary>
    Task<ReleaseNoteDetailDTO?> GetReleaseNoteAsync(string version);

    /// <summary>
    /// Returns the N most recently published release summaries.
    /// </summary>
    Task<ReleaseNoteListDTO?> GetRecentReleaseSummariesAsync(int count = 10);

    /// <summary>
    /// Returns the last <paramref name="count"/> strategy-execution version-history rows.
    /// </summary>
    Task<List<VersionHistoryDto>?> GetVersionHistoryAsync(int count = 50);

    // ========== Reports-Telemetry ==========

    /// <summary>
    /// Posts strategy execution tracking data to the cloud.
    /// </summary>
    Task<StrategyExecutionTrackingResponse?> PostStrategyExecutionAsync(StrategyExecutionTrackingRequest request);

    /// <summary>
    /// Posts the sitting margin rows linked to an existing strategy execution tracking row.
    /// </summary>
    Task<SittingMarginUpdateResponse?> PostSittingMarginAsync(int executionId, List<SittingMarginItemDto> items);

    // ========== POS credential save ==========

    /// <summary>
    /// Saves/updates a POS credential row on the server.
    /// </summary>
    Task<PosCredentialSubmitResponse?> SavePosCredentialAsync(PosCredentialRequest request);

    /// <summary>
    /// Lists saved POS credentials for one store/vendor.
    /// </summary>
    Task<List<PosCredentialSummaryDto>> ListPosCredentialsAsync(string storeNumber, int vendorId);

    /// <summary>
    /// Retrieves one credential's secret details.
    /// </summary>
    Task<PosCredentialSecretDto?> GetPosCredentialSecretAsync(int id);

    // ========== Support chat ==========

    /// <summary>
    /// All contacts recorded against one store; fetchAll adds the support employees as well.
    /// </summary>
    Task<StoreContactsResponse> GetStoreContactsAsync(
        string storeNumber,
        int vendorId,
        bool includeSupportEmployees = false,
        bool showDeleted = false,
        bool fetchAll = false);

    /// <summary>
    /// Open issues for one store/vendor.
    /// </summary>
    Task<OpenIssuesResponse> GetOpenIssuesForStoreAsync(string storeNumber, int vendorId);

    /// <summary>
    /// Store-scoped issue detail; it reuses the response type of the developer view.
    /// </summary>
    Task<IssueDetailForDevResponse?> GetIssueDetailForStoreAsync(int issueId, string storeNumber, int vendorId);

    Task<IssueUpdateFromAppResponse?> UpdateIssueFromAppAsync(int issueId, IssueUpdateFromAppRequest request);

    /// <summary>
    /// Developer-only: resolves one issue from the desktop app.
    /// </summary>
    Task<IssueResolveFromDevResponse?> ResolveIssueFromDevAsync(int issueId, IssueResolveFromDevRequest request);

    /// <summary>
    /// From-app fix confirmation with an optional comment.
    /// </summary>
    Task<IssueConfirmFixResponse?> ConfirmIssueFixAsync(int issueId, string? comment = null);

    /// <summary>
    /// From-app fix non-confirmation: flags an issue that the support changes did not fix. Comment optional.
    /// </summary>
    Task<IssueRejectFixResponse?> RejectIssueFixAsync(int issueId, string? comment = null);

    /// <summary>
    /// Desktop app user resolves their own issue.
    /// </summary>
    Task<IssueUserResolveResponse?> UserResolveIssueAsync(int issueId, IssueUserResolveRequest request);

    /// <summary>
    /// Desktop app user changes the status of their own issue.
    /// </summary>
    Task<IssueUserStatusResponse?> UserChangeIssueStatusAsync(int issueId, IssueUserStatusRequest request);

    /// <summary>
    /// Returns a sign-in link for the given target path, or null on any failure.
    /// </summary>
    Task<string?> GetMagicLinkAsync(string targetPath);

    /// <summary>
    /// How many open appointments the calling store still has available.
    /// </summary>
    Task<int> GetAvailableAppointmentCountAsync();

    /// <summary>
    /// Null when no booking link is available.
    /// </summary>
    Task<string?> GetBookingLinkAsync();

    /// <summary>
    /// Deletes a contact from a store.
    /// </summary>
    Task<DeleteContactResponse?> DeleteContactAsync(int contactId, string storeNumber, int vendorId);

    /// <summary>
    /// Evicts the cached <see cref="GetStoreContactsAsync"/> response for this exact store/vendor
    /// so the next read fetches fresh from the API.
    /// </summary>
    void InvalidateStoreContactsCache(string storeNumber, int vendorId);

    /// <summary>
    /// Deletes an open issue from the API. Returns true if deleted, false if not found.
    /// </summary>
    Task<bool> DeleteIssueFromAppAsync(int issueId, string storeNumber, int vendorId);

    /// <summary>
    /// Gets all open issues across all stores for the Developer list.
    /// </summary>
    Task<List<OpenIssueListItem>> GetOpenIssuesForDevAsync();

    /// <summary>
    /// Gets full issue detail for the Developer view.
    /// </summary>
    Task<IssueDetailForDevResponse?> GetIssueDetailForDevAsync(int issueId);

    /// <summary>
    /// Gets all issues for the Developer replication view.
    /// </summary>
    Task<List<ReplicableIssueListItem>> GetAllIssuesForReplicationAsync();

    /// <summary>
    /// Requests cleanup of a blob folder holding more files than <paramref name="filesToKeep"/>.
    /// </summary>
    Task RequestBlobCleanupAsync(string vendorShort, string storeNumber, string folder, int filesToKeep = 1);

    // ========== Demo Database Access ==========

    /// <summary>
    /// Gets a list of demo databases available for the current vendor.
    /// </summary>
    Task<List<DemoDatabaseInfo>> GetAvailableDemoDatabasesAsync();

    /// <summary>
    /// Gets a list of all vendors that have demo databases available.
    /// </summary>
    Task<List<DemoVendorInfo>> GetAvailableDemoVendorsAsync();

    // ========== Store Strategy Cloud Backup ==========

    /// <summary>
    /// Submit one store's strategy backup JSON to the cloud.
    /// Returns the server-assigned LastBackupTimestamp, or null on any failure.
    /// </summary>
    Task<DateTime?> SubmitStrategyBackupAsync(string storeNumber, int vendorId, string triggerSource, string backupJson);

    /// <summary>
    /// Submit a strategy backup file to the cloud.
    /// Returns the server-assigned LastBackupTimestamp, or null on any failure.
    /// </summary>
    Task<DateTime?> SubmitStrategyBackupFileAsync(string storeNumber, int vendorId, string triggerSource, string filePath);

    /// <summary>
    /// List all strategy backups available in the cloud for the given store/vendor.
    /// </summary>
    Task<List<StrategyBackupListItemDto>> GetStrategyBackupListAsync(string storeNumber, int vendorId);

    /// <summary>
    /// Download the backup JSON for one specific database row.
    /// </summary>
    Task<string?> GetStrategyBackupJsonAsync(int id);

    // ========== Benchmark Shared Strategy ==========

    Task<List<SharedStrategyCatalogItem>> GetSharedStrategyCatalogAsync(int vendorType);
    /// <summary>
    /// templateKey names one catalog entry returned by GetSharedStrategyCatalogAsync.
    /// </summary>
    Task<SharedStrategyDefinition?> GetSharedStrategyDefinitionAsync(string templateKey);
    Task<PublishSharedStrategyResponse?> PublishSharedStrategyAsync(PublishSharedStrategyRequest request);

    // ========== Organization Store Settings ==========

    Task<OrgPosStoreSettingsBundle?> GetOrgStoreSettingsAsync(int organizationId);
    /// <summary>
    /// Returns false when the save is not accepted.
    /// </summary>
    Task<bool> SaveOrgStoreSettingsAsync(int organizationId, List<OrgPosStoreSettingDto> settings);
    Task<StoreUpsertResult?> AddOrUpdateStoreAsync(int organizationId, StoreUpsertRequest request);

    // ========== License seat visibility ==========

    Task<Result<LicenseActivationEstimate>> GetLicenseActivationEstimateAsync();
    /// <summary>
    /// Wrapped in Result, so failures come back as values and not as exceptions.
    /// </summary>
    Task<Result<LicenseActivationResult>> ActivateLicenseAsync(LicenseActivationRequest request);

    // ========== AI Chatbot ==========

    Task<string?> GetAiInstructionsAsync(string? feature = null);

    /// <summary>
    /// Sends one chat message and returns the status code and the response JSON string.
    /// </summary>
    Task<(int StatusCode, string ResponseJson)> SendAiMessagesAsync(
        string requestJson, string? feature, string? sessionId, int sequence);

    // ========== AI Shopping Assistant ==========

    Task<Guid?> StartSupportChatConversationAsync(SupportChatStartRequest request);
    /// <summary>
    /// Conversation id comes from StartSupportChatConversationAsync, which returns null when no
    /// conversation was started.
    /// </summary>
    Task<bool> PostSupportChatMessagesAsync(Guid conversationId, IReadOnlyList<SupportChatTranscriptMessage> messages);
    Task<SupportChatHandoffResponse?> HandoffSupportChatAsync(Guid conversationId, SupportChatHandoffRequest request);
}

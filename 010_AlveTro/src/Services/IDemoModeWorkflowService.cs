/*
 * ResolveDemoUploadTarget returns a nullable key pair whose two strings match the first two
 * parameters of UploadCloudDemoDatabaseAsync.
 */
using System;
using System.Threading.Tasks;

namespace AlveTro.Services;

public interface IDemoModeWorkflowService
{
    bool IsConnectedToDemoDatabase { get; }

    (string VendorKey, string DatabaseKey)? ResolveDemoUploadTarget();

    Task<DemoUploadOutcome> UploadCloudDemoDatabaseAsync(string vendorKey, string databaseKey, IProgress<string> status);

    Task ValidateDemoModeStateOnStartupAsync();
}

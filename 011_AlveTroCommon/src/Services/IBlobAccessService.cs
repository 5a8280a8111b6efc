using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Azure.Core;
using Azure.Storage.Blobs;
using AlveTro.Common.Enums;
using AlveTro.Common.Extensions;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Models.DTO;
using Microsoft.Extensions.Logging;

namespace AlveTro.Common.Services;

/// <summary>
/// Phase of a blob transfer as reported to progress listeners.
/// </summary>
public enum BlobTransferActionType
{
    Uploading,
    Downloading,
    Completed,
    Error,
    // Other names callers use for the same phases; the in-progress reports come from uploads.
    Done = Completed,
    Failed = Error,
    Inprogress = Uploading,
    Progress = Uploading,
}

/// <summary>
/// Interface for token-based blob access service
/// </summary>
public interface IBlobAccessService
{
    /// <summary>
    /// Gets an Azure Storage client with a token from the repository that expires in 30 minutes
    /// </summary>
    /// <param name="accountName">Azure Storage Account name</param>
    /// <param name="containerName">Azure Storage Account Container name</param>
    /// <param name="permissions">Permissions to request: "rwdlacx" where: r=Read, w=Write, d=Delete, l=List, a=Add, c=Create, x=Execute</param>
    /// <returns>BlobContainerClient if successful</returns>
    Task<BlobContainerClient?> GetContainerClientAsync(string accountName, string containerName, string permissions = "rwl", TimeSpan? expectedUseWindow = null);

    /// <summary>
    /// Gets an Azure Storage client using account type (primary or secondary)
    /// </summary>
    /// <param name="accountType">Storage account type (Primary or Secondary)</param>
    /// <param name="containerName">Azure Storage Account Container name</param>
    /// <param name="permissions">Permissions to request: "rwdlacx" where: r=Read, w=Write, d=Delete, l=List, a=Add, c=Create, x=Execute</param>
    /// <param name="expectedUseWindow">Optional window the caller will keep using the client.
    /// For uploads, pass the expected session length (e.g. TimeSpan.FromMinutes(90)) so the
    /// SAS is minted with that lifetime.</param>
    /// <returns>BlobContainerClient if successful</returns>
    Task<BlobContainerClient?> GetContainerClientAsync(AzureStorageAccountType accountType, string containerName, string permissions = "rwl", TimeSpan? expectedUseWindow = null);

    /// <summary>
    /// Invalidates a token when there's a 403 error
    /// </summary>
    /// <param name="accountName">Account name</param>
    /// <param name="containerName">Container name</param>
    /// <param name="permissions">Permissions string</param>
    void InvalidateToken(string accountName, string containerName, string permissions = "rwl");

    /// <summary>
    /// Mints a single-blob SAS lease for a canonical blob path.
    /// </summary>
    Task<BlobSasLease> GetBlobSasLeaseAsync(string accountName, string containerName, string blobName, string permissions, bool forceFresh = false);

    /// <summary>
    /// Mints a read-only SAS URI for a canonical blob path.
    /// </summary>
    Task<string?> GetReadLinkAsync(string containerName, string blobName, TimeSpan validFor);
}

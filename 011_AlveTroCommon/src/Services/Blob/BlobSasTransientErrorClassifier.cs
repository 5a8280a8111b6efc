/*
 * Defines two small enums: three blob retry actions and four slot probe outcomes.
 */
using System.Net.Sockets;
using System.Security.Authentication;
using Azure;
using Azure.Storage.Blobs.Models;
using AlveTro.Common.Models.DTO;
using Microsoft.Extensions.Logging;

namespace AlveTro.Common.Services.Blob;

public enum BlobRetryAction
{
    Retry,
    RenewSas,
    Fatal,
}

/// <summary>
/// Opened is 0, so an unset SlotProbe reads as Opened.
/// </summary>
public enum SlotProbe
{
    Opened,

    NotSupported,

    Refused,
    FileTooLarge,
}

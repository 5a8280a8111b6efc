/*
 * Event payload describing one blob operation: the storage account type, container and subfolder
 * it targeted, the blob clients it touched, its direction, optional progress data and whether it
 * succeeded.
 */
using Azure.Storage.Blobs;
using AlveTro.Common.Enums;

namespace AlveTro.ClassLibraries.BlobService.Models;
public class AzureBlobServiceEvent : EventArgs
{
    public AzureStorageAccountType AzureStorageAccountType { get; set; }

    public List<BlobClient> BlobClientsAffected { get; set; } = [];

    public BlobTransferDirectionType BlobTransferDirectionType { get; set; }

    public BlobTransferProgressEventArgs? BlobTransferProgressEventArgs { get; set; }

    public string ContainerName { get; set; } = string.Empty;

    public string SubFolder { get; set; } = string.Empty;
    public bool Success { get; set; }
}

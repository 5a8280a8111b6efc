/*
 * Names the two blob storage accounts, both spelled in lower case.
 */
namespace AlveTro.Common.Enums;

public enum BlobAccountType
{
    lorrabex,
    alvetro
}

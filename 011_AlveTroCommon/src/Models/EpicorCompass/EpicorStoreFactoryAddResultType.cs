/*
 * Three outcomes of adding a store: added, already present, or failed to add.
 */
namespace AlveTro.Common.Models.EpicorCompass;

public enum EpicorStoreFactoryAddResultType
{
    Added,
    AlreadyExists,
    FailedToAdd
}

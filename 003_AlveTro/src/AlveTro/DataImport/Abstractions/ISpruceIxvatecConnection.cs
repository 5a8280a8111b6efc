/*
 * Connection view: whether it is active, its POS store number, an RSConnectionStringSetting form,
 * and a per-store exclusion check.
 */
using AlveTro.Common.Enums;
using AlveTro.Common.Models;

namespace AlveTro.DataImport.Abstractions;

public interface ISpruceIxvatecConnection
{
    bool Active { get; }
    string POSStoreNumber { get; }
    RSConnectionStringSetting ToRSConnectionStringSetting { get; }
    bool StoreIsExcluded(string storeNumber);
}

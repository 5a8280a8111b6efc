/*
 * Declares one getter for the store information configuration.
 */
using AlveTro.Common.Models;
using AlveTro.Common.Models.DapperModels;

namespace AlveTro.Common.Services;

public interface IStoreInformationService
{
    StoreInformationConfig GetStoreInformationConfig();
}

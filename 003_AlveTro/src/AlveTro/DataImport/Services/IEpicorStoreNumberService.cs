/*
 * Translates Epicor store identifiers between POS store numbers, vendor store numbers, RSC codes
 * and store factory models. POS-number lookups are overloaded for char, int and string input.
 * Store models can be refreshed and listed. A MySQL WHERE fragment for piped vendors can be built
 * per operation.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using AlveTro.Common.Models.EpicorCompass;

namespace AlveTro.DataImport.Services;

public interface IEpicorStoreNumberService
{
    /// <summary>
    /// Dispose is declared here, not inherited from IDisposable, so a using statement cannot take
    /// this interface type.
    /// </summary>
    void Dispose();
    EpicorStoreFactoryStoreModel GetFactoryStoreModelFromPOSStoreNumber(char valueChar);
    EpicorStoreFactoryStoreModel GetFactoryStoreModelFromPOSStoreNumber(int valueInt);
    EpicorStoreFactoryStoreModel GetFactoryStoreModelFromPOSStoreNumber(string valueString);
    EpicorStoreFactoryStoreModel GetFactoryStoreModelFromVendorStoreNumber(string vendorStoreNumber);
    /// <summary>
    /// The char result is nullable, unlike the string form below.
    /// </summary>
    char? GetPOSStoreNumberCharFromVendorStoreNumber(string vendorStoreNumber);
    string GetPOSStoreNumberFromVendorStoreNumber(string vendorStoreNumber);
    string GetRSCFromPOSStoreNumber(char valueChar);
    string GetRSCFromPOSStoreNumber(int valueInt);
    string GetRSCFromPOSStoreNumber(string valueString);
    List<string> GetRSCList();
    string GetVendorStoreNumberFromPOSStoreNumber(char valueChar);
    string GetVendorStoreNumberFromPOSStoreNumber(int valueInt);
    string GetVendorStoreNumberFromPOSStoreNumber(string valueString);
    /// <summary>
    /// The refresh reports success through a Result wrapping a bool.
    /// </summary>
    Task<AlveTro.Common.Models.Result<bool>> RefreshStoreModelsAsync();
    bool HasBigLittle { get; }
    /// <summary>
    /// The table name defaults to "in"; a null string may come back.
    /// </summary>
    Task<string?> GetMySqlPipedVendorWhereSqlAsync(string operation, string tableName = "in");
    List<EpicorStoreFactoryStoreModel> StoreModels { get; }
}

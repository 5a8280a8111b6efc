/*
 * Declares Propello import steps: loading an Excel file into a PropelloImportDataResult, building
 * one store's main table, and producing add-to-main-table SQL from a vendor type and a set of
 * staging column names.
 */
using AlveTro.Common;
using AlveTro.Common.Enums;
using AlveTro.Models.Propello;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace AlveTro.Services;

public interface IPropelloImportService
{
    Task<bool> BuildStoreMainTableFromPropello(string storeNumber, string storeMainTableName, Action<string> setSplashScreenState, Action<SetSplashScreenProgressEventArgs> setSplashScreenProgress);
    string GetAddToMainTableSQL(VendorTypeEnum vendorType, string storeMainTableName, ISet<string> stagingColumns);
    Task<PropelloImportDataResult> LoadPropelloExcel(string fileName, Action<string> setSplashScreenState, Action<SetSplashScreenProgressEventArgs> setSplashScreenProgress);
}

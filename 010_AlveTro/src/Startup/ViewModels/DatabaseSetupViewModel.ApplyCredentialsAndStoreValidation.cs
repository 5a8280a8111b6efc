/*
 * Maps a dictionary of credential values, keyed by upper-case names such as VENDORTYPE, POSTYPE,
 * RSCCODE and STORENAME, onto the view model's selected vendor, RSC, POS system and store name. It
 * also validates the entered store number against a store service. Vendor and POS matching each
 * try a chain of strategies in a fixed order, moving on only while the selection is still null,
 * and both end with a letters-and-digits comparison. ApplyStoreName takes its API path only when
 * SelectedVendor and StoreNumber are already set. ValidateStoreAsync uses a version counter so
 * that only the newest run applies its results, and BuildUnmatchedCredentialsWarning reads the
 * resulting selections to report credential values that matched nothing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using AlveTro.Common.Enums;
using AlveTro.Common.Models;
using AlveTro.Data.Entities.Models;
using AlveTro.Services;
using Microsoft.Extensions.Logging;

namespace AlveTro.Startup.ViewModels
{
    public partial class DatabaseSetupViewModel : INotifyPropertyChanged
    {
        private static readonly TimeSpan SentinelWriteTimeout = TimeSpan.FromSeconds(5);
        /// <summary>
        /// Incremented at the start of every ValidateStoreAsync call; a run compares its captured
        /// copy after each await and drops its results once a newer run has started.
        /// </summary>
        private int _storeValidationVersion;

        /// <summary>
        /// Each strategy below runs only while SelectedVendor is still null, so the earliest
        /// strategy that finds a vendor wins. A missing or blank VENDORTYPE returns before any
        /// lookup, leaving SelectedVendor unchanged.
        /// </summary>
        private void ApplyVendor(Dictionary<string, string> credentials)
        {
            if (!credentials.TryGetValue("VENDORTYPE", out var vendorType) || string.IsNullOrWhiteSpace(vendorType))
            {
                _logger.LogWarning("VendorType not found in credentials");
                return;
            }

            // Parsing ignores case. The enum's zero value is rejected, so a credential that parses
            // to the default member falls through to the later strategies instead of being looked
            // up by ID.
            if (Enum.TryParse<VendorTypeEnum>(vendorType, true, out var parsedVendorType) && parsedVendorType != default)
            {
                SelectedVendor = Vendors.FirstOrDefault(v => v.VendorId == (int)parsedVendorType);
            }

            if (SelectedVendor is null)
            {
                // The raw credential string is handed to the LorraBexVendor mapping. Only a
                // non-default VendorType from it is trusted for an ID lookup.
                var rsVendor = new LorraBexVendor(vendorType);
                if (rsVendor.VendorType != default)
                {
                    SelectedVendor = Vendors.FirstOrDefault(v => v.VendorId == rsVendor.VendorId);
                    if (SelectedVendor is not null)
                    {
                        _logger.LogInformation("Matched vendor via LorraBexVendor mapping: '{RawValue}' -> {VendorName}", vendorType, SelectedVendor.Name);
                    }
                }
            }

            if (SelectedVendor is null)
            {
                SelectedVendor = Vendors.FirstOrDefault(v => v.Name.Equals(vendorType, StringComparison.OrdinalIgnoreCase));
                if (SelectedVendor is not null)
                {
                    _logger.LogInformation("Matched vendor via Vendor.Name: '{RawValue}' -> {VendorName}", vendorType, SelectedVendor.Name);
                }
            }

            if (SelectedVendor is null)
            {
                // Keeps letters and digits only, lower-cased. Example: "LorraBex 2" becomes
                // "lorrabex2".
                var normalized = NormalizeForComparison(vendorType);
                // An input with no letters or digits normalizes to an empty string, and every
                // string contains the empty string. Skipping that case stops the first vendor in
                // the list from matching everything.
                if (normalized.Length > 0)
                {
                    // Containment is checked both ways, so "LorraBex" matches a vendor named
                    // "LorraBex Retail" (from "lorrabex" and "lorrabexretail"), and the reverse
                    // also holds. When several vendors qualify, list order decides.
                    SelectedVendor = Vendors.FirstOrDefault(v =>
                        NormalizeForComparison(v.Name).Contains(normalized) ||
                        normalized.Contains(NormalizeForComparison(v.Name)));
                    if (SelectedVendor is not null)
                    {
                        _logger.LogInformation("Matched vendor via normalized comparison: '{RawValue}' -> {VendorName}", vendorType, SelectedVendor.Name);
                    }
                }
            }

            if (SelectedVendor is not null)
            {
                _logger.LogInformation("Using Vendor: {VendorName} (ID: {VendorId})", SelectedVendor.Name, SelectedVendor.VendorId);
                return;
            }

            _logger.LogWarning("Could not match vendor from credential value: '{VendorType}' — tried enum parse, LorraBexVendor mapping, Vendor.Name, and normalized comparison", vendorType);
        }

        /// <summary>
        /// RSC is optional, so a missing code is logged at information level rather than as a
        /// warning. The code is matched exactly, ignoring case, with no fuzzy fallback.
        /// </summary>
        private void ApplyRsc(Dictionary<string, string> credentials)
        {
            if (!credentials.TryGetValue("RSCCODE", out var rscCode) || string.IsNullOrWhiteSpace(rscCode))
            {
                _logger.LogInformation("RSCCode not found in credentials (optional)");
                return;
            }

            SelectedRsc = RscList.FirstOrDefault(r => r.Code.Equals(rscCode, StringComparison.OrdinalIgnoreCase));
            if (SelectedRsc is not null)
            {
                _logger.LogInformation("Using RSC: {RSCCode}", SelectedRsc.Code);
                return;
            }

            _logger.LogWarning("Could not find RSC with code: {RSCCode}", rscCode);
        }

        /// <summary>
        /// The strategies run in a fixed order: exact TypeName or DisplayName, enum name, numeric
        /// value, the PointOfSale.SystemType mapping, then normalized comparison. Each one runs
        /// only while SelectedPosSystem is still null.
        /// </summary>
        private void ApplyPosSystem(Dictionary<string, string> credentials)
        {
            if (!credentials.TryGetValue("POSTYPE", out var posTypeName) || string.IsNullOrWhiteSpace(posTypeName))
            {
                _logger.LogWarning("POSType not found in credentials");
                return;
            }

            SelectedPosSystem = PosSystem.FirstOrDefault(p =>
                p.PointOfSaleSystemTypeName.Equals(posTypeName, StringComparison.OrdinalIgnoreCase) ||
                p.DisplayName.Equals(posTypeName, StringComparison.OrdinalIgnoreCase));

            if (SelectedPosSystem is null && Enum.TryParse<PointOfSaleSystemTypeEnum>(posTypeName, true, out var posTypeEnum))
            {
                SelectedPosSystem = PosSystem.FirstOrDefault(p => p.PointOfSaleSystemType == posTypeEnum);
            }

            if (SelectedPosSystem is null && int.TryParse(posTypeName, out var posTypeId))
            {
                // Casting an int to an enum accepts any number. A value with no matching entry in
                // PosSystem just leaves the selection null.
                var posEnumFromId = (PointOfSaleSystemTypeEnum)posTypeId;
                SelectedPosSystem = PosSystem.FirstOrDefault(p => p.PointOfSaleSystemType == posEnumFromId);
                if (SelectedPosSystem is not null)
                {
                    _logger.LogInformation("Matched POS system via numeric ID: '{RawValue}' -> {PosName}", posTypeName, SelectedPosSystem.DisplayName);
                }
            }

            if (SelectedPosSystem is null)
            {
                var resolved = PointOfSale.SystemType(posTypeName);
                if (resolved.PointOfSaleSystemType != default)
                {
                    SelectedPosSystem = PosSystem.FirstOrDefault(p => p.PointOfSaleSystemType == resolved.PointOfSaleSystemType);
                    if (SelectedPosSystem is not null)
                    {
                        _logger.LogInformation("Matched POS system via PointOfSale.SystemType: '{RawValue}' -> {PosName}", posTypeName, SelectedPosSystem.DisplayName);
                    }
                }
            }

            if (SelectedPosSystem is null)
            {
                var normalized = NormalizeForComparison(posTypeName);
                if (normalized.Length > 0)
                {
                    // An exact normalized match is tried before containment, so "Point-Of-Sale X"
                    // can match "pointofsalex" exactly before any looser, substring-based entry
                    // earlier in the list gets a chance.
                    SelectedPosSystem = PosSystem.FirstOrDefault(p =>
                        NormalizeForComparison(p.DisplayName) == normalized ||
                        NormalizeForComparison(p.PointOfSaleSystemTypeName) == normalized);

                    if (SelectedPosSystem is null)
                    {
                        SelectedPosSystem = PosSystem.FirstOrDefault(p =>
                            NormalizeForComparison(p.DisplayName).Contains(normalized) ||
                            normalized.Contains(NormalizeForComparison(p.DisplayName)) ||
                            NormalizeForComparison(p.PointOfSaleSystemTypeName).Contains(normalized) ||
                            normalized.Contains(NormalizeForComparison(p.PointOfSaleSystemTypeName)));
                    }

                    if (SelectedPosSystem is not null)
                    {
                        _logger.LogInformation("Matched POS system via normalized comparison: '{RawValue}' -> {PosName}", posTypeName, SelectedPosSystem.DisplayName);
                    }
                }
            }

            if (SelectedPosSystem is not null)
            {
                _logger.LogInformation("Using POS System: {POSName} (Type: {POSType})", SelectedPosSystem.DisplayName, SelectedPosSystem.PointOfSaleSystemType);
                return;
            }

            _logger.LogWarning("Could not match POS system from credential value: '{PosType}' — tried TypeName, DisplayName, enum parse, numeric ID, PointOfSale.SystemType, and normalized comparison", posTypeName);
        }

        /// <summary>
        /// A store name is taken from the credentials first, then from the API, and otherwise a
        /// placeholder is used. For example, StoreNumber "42" gives "Store 42", and a blank number
        /// gives "Unknown Store".
        /// </summary>
        private void ApplyStoreName(Dictionary<string, string> credentials)
        {
            if (credentials.TryGetValue("STORENAME", out var storeName) && !string.IsNullOrWhiteSpace(storeName))
            {
                StoreName = storeName;
                _logger.LogInformation("Using StoreName from database: {StoreName}", StoreName);
                return;
            }

            if (SelectedVendor is not null && !string.IsNullOrWhiteSpace(StoreNumber))
            {
                _logger.LogInformation("StoreName not found in database, fetching from API for store {StoreNumber}", StoreNumber);
                // The task is discarded, so this method returns before the name arrives. StoreName
                // is set later by the fetch, which handles its own exceptions.
                _ = FetchStoreNameFromApiAsync(StoreNumber, SelectedVendor.VendorId);
                return;
            }

            StoreName = string.IsNullOrWhiteSpace(StoreNumber) ? "Unknown Store" : "Store " + StoreNumber;
            _logger.LogWarning("StoreName not available and cannot fetch from API (missing vendor or store number)");
        }

        /// <summary>
        /// On every path StoreName ends up set: to the API's name when one is returned, otherwise
        /// to "Store " plus the number, including when the call throws.
        /// </summary>
        private async Task FetchStoreNameFromApiAsync(string storeNumber, int vendorId)
        {
            try
            {
                _logger.LogInformation("Fetching store name from API for store {StoreNumber}, vendor {VendorId}", storeNumber, vendorId);
                RSStore? store = await _storeValidationService.ValidateStoreAsync(storeNumber, vendorId);
                if (store is not null && !string.IsNullOrWhiteSpace(store.Name))
                {
                    StoreName = store.Name;
                    _logger.LogInformation("Successfully fetched StoreName from API: {StoreName}", StoreName);
                    return;
                }

                StoreName = "Store " + storeNumber;
                _logger.LogWarning("API returned no store name for store {StoreNumber}, using default", storeNumber);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error fetching store name from API for store {StoreNumber}", storeNumber);
                StoreName = "Store " + storeNumber;
            }
        }

        /// <summary>
        /// Being async void, callers cannot await this method. Results reach the UI only through
        /// the properties it sets.
        /// </summary>
        private async void ValidateStoreAsync()
        {
            // The version is captured before any early return, so even a run that exits here makes
            // older in-flight runs stale.
            var version = ++_storeValidationVersion;
            if (string.IsNullOrWhiteSpace(StoreNumber) || SelectedVendor is null)
            {
                StoreIsValid = false;
                StoreInfoStatusMessage = string.Empty;
                return;
            }

            // A store number flagged as unverified is never sent to the API; the user is asked to
            // confirm it instead.
            if (_storeNumberIsUnverified)
            {
                StoreIsValid = false;
                StoreInfoStatusMessage = "Store information could not be read from the database — please confirm the store number.";
                IsStoreInfoError = true;
                _logger.LogWarning("ValidateStoreAsync: skipping API validation for unverified store number '{StoreNumber}' parsed from a database name that could not be opened", StoreNumber);
                return;
            }

            // These flags are set before the try block, so the finally block clears them on every
            // later exit, including the digit-check return.
            IsBusy = true;
            BusyMessage = "Validating store information from API...";
            IsValidating = true;
            StoreInfoStatusMessage = "Validating store information from API...";
            IsStoreInfoError = false;

            try
            {
                // char.IsDigit is checked per character. For example, "0123" passes and "12a" is
                // rejected before any network call.
                if (string.IsNullOrWhiteSpace(StoreNumber) || !StoreNumber.All(char.IsDigit))
                {
                    StoreIsValid = false;
                    StoreInfoStatusMessage = "Store number must contain only digits";
                    IsStoreInfoError = true;
                    return;
                }

                var internetAvailable = await _storeValidationService.IsInternetAvailableAsync();
                // If another validation started while this one awaited, this run returns without
                // touching validity or messages.
                if (version != _storeValidationVersion) return;
                // With no internet connection the store is accepted unchecked, using a placeholder
                // name, so setup can proceed offline.
                if (!internetAvailable)
                {
                    StoreIsValid = true;
                    StoreName = "Store " + StoreNumber;
                    StoreInfoStatusMessage = "Offline - using store number without API validation";
                    IsStoreInfoError = false;
                    _logger.LogWarning("Internet not available, allowing store {StoreNumber} without API validation", StoreNumber);
                    return;
                }

                StoreLookupResult lookup = await _storeValidationService.LookupStoreAsync(StoreNumber, SelectedVendor.VendorId);
                if (version != _storeValidationVersion) return;
                RSStore? store = lookup.Store;
                if (store is not null)
                {
                    StoreIsValid = true;
                    // An API store with a null name still validates and gets the "Store " + number
                    // placeholder.
                    StoreName = store.Name ?? "Store " + StoreNumber;
                    StoreInfoStatusMessage = "Store " + StoreNumber + " validated: " + StoreName;
                    IsStoreInfoError = false;
                    _logger.LogInformation("Store {StoreNumber} validated successfully: {StoreName}", StoreNumber, StoreName);
                    return;
                }

                // An unreachable service is treated like offline and the store is accepted. Any
                // other outcome without a store marks the number invalid and sets the error flag.
                if (lookup.Outcome == StoreLookupOutcome.Unreachable)
                {
                    StoreIsValid = true;
                    StoreName = "Store " + StoreNumber;
                    StoreInfoStatusMessage = "Couldn't reach LorraBex - using store number without API validation";
                    IsStoreInfoError = false;
                    _logger.LogWarning("LorraBex did not answer; allowing store {StoreNumber} without API validation", StoreNumber);
                    return;
                }

                StoreIsValid = false;
                StoreInfoStatusMessage = "Store " + StoreNumber + " not found in system for " + SelectedVendor.Name;
                IsStoreInfoError = true;
                _logger.LogWarning("Store {StoreNumber} not found for vendor {VendorId}", StoreNumber, SelectedVendor.VendorId);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error validating store {StoreNumber}", StoreNumber);
                // The error is logged even for a stale run, but only the newest run applies the
                // fallback. That fallback accepts the store and shows the exception message.
                if (version != _storeValidationVersion) return;
                StoreIsValid = true;
                StoreName = "Store " + StoreNumber;
                StoreInfoStatusMessage = "Validation error - using store number: " + ex.Message;
                IsStoreInfoError = false;
            }
            finally
            {
                IsValidating = false;
                IsBusy = false;
                BusyMessage = string.Empty;
            }
        }

        /// <summary>
        /// Returns an empty string for null or whitespace input, which callers check before doing
        /// containment matching.
        /// </summary>
        private static string NormalizeForComparison(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            return new string(value.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
        }

        /// <summary>
        /// Warns only about values that were present in the credentials but left their selection
        /// null. Absent credentials and RSC produce no warning. Returns null when there is nothing
        /// to report. With both unmatched, the two messages are joined by ". " and end with a
        /// period.
        /// </summary>
        private string? BuildUnmatchedCredentialsWarning(Dictionary<string, string> credentials)
        {
            var warnings = new List<string>();

            if (SelectedVendor is null && credentials.TryGetValue("VENDORTYPE", out var vendorType) && !string.IsNullOrWhiteSpace(vendorType))
            {
                warnings.Add("Vendor '" + vendorType + "' not recognized — please select manually");
            }

            if (SelectedPosSystem is null && credentials.TryGetValue("POSTYPE", out var posType) && !string.IsNullOrWhiteSpace(posType))
            {
                warnings.Add("POS System '" + posType + "' not recognized — please select manually");
            }

            if (warnings.Count <= 0)
            {
                return null;
            }

            return string.Join(". ", warnings) + ".";
        }
    }
}

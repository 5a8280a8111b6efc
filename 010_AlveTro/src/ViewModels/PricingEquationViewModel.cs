/*
 * Fits pricing equations per segment over the selected rows of one main table, keeps the fit as a
 * current profile, and lets the user save, load or delete profiles or write the equations into the
 * formula columns. InitializeAsync records the table name and selection filter, picks the default
 * segment field from the vendor type, loads the saved profile names and then runs the first
 * analysis. RunAnalysisAsync and WriteToFormulaColumnsAsync share _mainTableName,
 * _selectionWhereClause and _currentProfile. Writing therefore needs a profile from an analysis or
 * from LoadProfileAsync first. The splash screen service is resolved lazily, and every splash
 * helper swallows its own errors, so a missing splash never stops the work.
 */
using Microsoft.Extensions.Logging;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.Native;
using AlveTro.Common.Models.EntitiesOld;
using AlveTro.Common.Models.PricingEquation;
using AlveTro.Services;
using AlveTro.Services.ConfigurationServices;
using AlveTro.DXSplashScreen;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using AlveTro.Common.Services;

namespace AlveTro.ViewModels
{
    /// <summary>
    /// ViewModel for pricing equation analysis.
    /// Fits pricing equations per segment on the current selection,
    /// plus saved profile management.
    /// </summary>
    [POCOViewModel]
    public class PricingEquationViewModel : ViewModelBase, IDocumentContent
    {
        #region Fields

        private readonly ILogger<PricingEquationViewModel> _logger;
        private readonly IPricingEquationService _pricingEquationService;
        private readonly ApplicationSettingsService _applicationSettingsService;
        /// <summary>
        /// Null until RunAnalysisAsync builds a profile or LoadProfileAsync replaces it;
        /// SaveProfileAsync and WriteToFormulaColumnsAsync refuse to run while it is null.
        /// </summary>
        private PricingEquationProfile? _currentProfile;
        /// <summary>
        /// Cached by the SplashScreenService getter on first successful lookup.
        /// </summary>
        private ISplashScreenManagerService? _splashScreenService;

        // Main table name and selection context used for analysis
        private string _mainTableName = string.Empty;
        /// <summary>
        /// Passed unchanged to the service for both analysis and writes, so both act on the same
        /// set of rows.
        /// </summary>
        private string _selectionWhereClause = string.Empty;

        #endregion

        #region Constructor

        public PricingEquationViewModel(
            ILogger<PricingEquationViewModel> logger,
            IPricingEquationService pricingEquationService,
            ApplicationSettingsService applicationSettingsService)
        {
            _logger = logger;
            _pricingEquationService = pricingEquationService;
            _applicationSettingsService = applicationSettingsService;

            // Created here so bindings see non-null collections before InitializeAsync runs.
            SegmentResults = new ObservableCollection<SegmentAnalysisResult>();
            ProfileNames = new ObservableCollection<string>();
        }

        #endregion

        #region Initialization

        /// <summary>
        /// Loads saved profiles and runs analysis on the current selection.
        /// </summary>
        public async Task InitializeAsync(Action<string> setSplashScreenState, List<string> mainTableNames, string selectionWhereClause)
        {
            try
            {
                // Only the first table name is used. An empty list gives an empty name, and a null
                // list makes FirstOrDefault throw, which the catch below turns into a status
                // message.
                _mainTableName = mainTableNames.FirstOrDefault() ?? string.Empty;
                _selectionWhereClause = selectionWhereClause;

                // Returning here skips loading profile names, so ProfileNames stays empty and no
                // analysis runs.
                if (string.IsNullOrEmpty(_mainTableName))
                {
                    StatusText = "No main table available for analysis.";
                    return;
                }

                // Vendor-aware default segment field and anchor price level
                var vendorTypeName = _applicationSettingsService.LorraBexVendor?.VendorTypeName ?? "";
                // Both branches choose Retail as the anchor; only the segment field depends on the
                // vendor type.
                if (vendorTypeName == "TorlaTec")
                {
                    SelectedSegmentField = "DRAVEZA_Taxonomy2Desc";
                    SelectedAnchorPriceLevel = "Retail";
                }
                else
                {
                    SelectedSegmentField = "Class2";
                    SelectedAnchorPriceLevel = "Retail";
                }

                // Load saved profile names
                setSplashScreenState("Loading saved profiles...");
                var profiles = await _pricingEquationService.GetProfileNamesAsync();
                ProfileNames = new ObservableCollection<string>(profiles);

                // Run analysis on the current selection
                setSplashScreenState("Analyzing pricing equations for current selection...");
                // The same splash callback is passed on so progress messages from the service
                // appear on the splash already shown.
                await RunAnalysisAsync(setSplashScreenState);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error initializing PricingEquationViewModel");
                StatusText = $"Error: {ex.Message}";
            }
        }

        #endregion

        #region Properties

        public virtual string SelectedProfileName { get; set; } = string.Empty;
        public virtual string NewProfileName { get; set; } = string.Empty;
        public virtual string SelectedSegmentField { get; set; } = "Class2"; // Vendor-specific default set in InitializeAsync
        public virtual string SelectedAnchorPriceLevel { get; set; } = "Retail";
        public virtual int MinSampleSize { get; set; } = 20;
        public virtual ObservableCollection<string> ProfileNames { get; set; }
        public virtual ObservableCollection<SegmentAnalysisResult> SegmentResults { get; set; }
        public virtual SegmentAnalysisResult? SelectedSegment { get; set; }
        public virtual PricingEquationEvaluationSummary? EvaluationSummary { get; set; }
        public virtual string StatusText { get; set; } = string.Empty;
        public virtual bool IsBusy { get; set; }
        public virtual bool HasResults { get; set; }

        #endregion

        #region Analysis

        /// <summary>
        /// When setSplashScreenState is null, progress messages are simply dropped.
        /// </summary>
        private async Task RunAnalysisAsync(Action<string>? setSplashScreenState = null)
        {
            if (string.IsNullOrEmpty(_mainTableName))
            {
                StatusText = "No main table available for analysis.";
                return;
            }

            IsBusy = true;
            // If the service throws, HasResults stays false while SegmentResults and
            // EvaluationSummary keep the values of the previous run.
            HasResults = false;

            try
            {
                // Progress<T> posts the callback to the synchronization context captured here.
                // Only Message is used; Processed and Total are ignored.
                var progress = new Progress<(string Message, int Processed, int Total)>(p =>
                {
                    setSplashScreenState?.Invoke(p.Message);
                });

                var (segmentResults, evaluationSummary) = await _pricingEquationService.AnalyzeAsync(
                    SelectedSegmentField,
                    SelectedAnchorPriceLevel,
                    _mainTableName,
                    _selectionWhereClause,
                    MinSampleSize,
                    progress);

                SegmentResults = new ObservableCollection<SegmentAnalysisResult>(segmentResults);
                EvaluationSummary = evaluationSummary;
                // The profile built next keeps only segments with a fitted equation and sufficient
                // data. For example, three segments where one has no equation and one lacks data
                // give one equation. The fallback is the fitted equation of the first segment
                // flagged UsedFallback, or null.
                HasResults = segmentResults.Count > 0;

                // Build the current profile from analysis results
                _currentProfile = new PricingEquationProfile
                {
                    ProfileName = string.IsNullOrEmpty(NewProfileName) ? "Untitled" : NewProfileName,
                    SegmentField = SelectedSegmentField,
                    AnchorPriceLevel = SelectedAnchorPriceLevel,
                    MinSampleSize = MinSampleSize,
                    Equations = segmentResults
                        .Where(s => s.FittedEquation != null && s.HasSufficientData)
                        .Select(s => s.FittedEquation!)
                        .ToList(),
                    FallbackEquation = segmentResults
                        .FirstOrDefault(s => s.UsedFallback)?.FittedEquation,
                    CreateDate = DateTime.UtcNow,
                    LastUpdate = DateTime.UtcNow
                };

                // N0 groups thousands without decimals and C0 formats currency in the current
                // culture without decimals, so 12345 SKUs shows as "12,345" under en-US.
                StatusText = $"Analysis complete: {segmentResults.Count} segments, " +
                    $"{evaluationSummary.TotalSkusAnalyzed:N0} SKUs, " +
                    $"Projected impact: {evaluationSummary.TotalAnnualImpact:C0}";

                _logger.LogInformation("Pricing equation analysis complete: {Status}", StatusText);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error running pricing equation analysis");
                StatusText = $"Error: {ex.Message}";
            }
            finally
            {
                // Cleared even when the analysis fails, so the view never stays stuck in the busy
                // state.
                IsBusy = false;
            }
        }

        [Command]
        public async Task RerunAnalysis()
        {
            // ShowSplashScreen already sets IsBusy. RunAnalysisAsync sets it again and clears it
            // in its own finally, before the splash is hidden.
            ShowSplashScreen();
            try
            {
                await RunAnalysisAsync(SetSplashScreenState);
            }
            finally
            {
                HideSplashScreen();
            }
        }

        #endregion

        #region Profile Management

        [Command]
        public async Task SaveProfileAsync()
        {
            if (_currentProfile == null)
            {
                StatusText = "No analysis results to save. Run analysis first.";
                return;
            }

            // A blank or whitespace name saves as "Untitled", and the name is trimmed, so " Spring
            // " is saved as "Spring". This overwrites the name given to the profile during
            // analysis.
            var profileName = string.IsNullOrWhiteSpace(NewProfileName) ? "Untitled" : NewProfileName.Trim();
            _currentProfile.ProfileName = profileName;

            var success = await _pricingEquationService.SaveProfileAsync(_currentProfile);
            if (success)
            {
                StatusText = $"Profile '{profileName}' saved successfully.";

                // Saving under an existing name keeps a single entry in the list.
                if (!ProfileNames.Contains(profileName))
                    ProfileNames.Add(profileName);

                SelectedProfileName = profileName;
            }
            else
            {
                StatusText = $"Error saving profile '{profileName}'.";
            }
        }

        [Command]
        public async Task LoadProfileAsync()
        {
            // With no selection nothing happens and the status text is left as it was.
            if (string.IsNullOrEmpty(SelectedProfileName))
                return;

            ShowSplashScreen();
            SetSplashScreenState("Loading profile...");

            try
            {
                var profile = await _pricingEquationService.GetProfileAsync(SelectedProfileName);
                if (profile != null)
                {
                    _currentProfile = profile;
                    // Loading replaces only _currentProfile and the name. SegmentResults,
                    // EvaluationSummary and the segment and anchor selections still show the last
                    // analysis.
                    NewProfileName = profile.ProfileName;
                    StatusText = $"Profile '{profile.ProfileName}' loaded. {profile.Equations.Count} equations.";
                }
                else
                {
                    StatusText = $"Profile '{SelectedProfileName}' not found.";
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading profile");
                StatusText = $"Error loading profile: {ex.Message}";
            }
            finally
            {
                HideSplashScreen();
            }
        }

        [Command]
        public async Task DeleteProfileAsync()
        {
            if (string.IsNullOrEmpty(SelectedProfileName))
                return;

            // On failure the list and status text are left unchanged.
            var success = await _pricingEquationService.DeleteProfileAsync(SelectedProfileName);
            if (success)
            {
                ProfileNames.Remove(SelectedProfileName);
                StatusText = "Profile deleted.";
                SelectedProfileName = string.Empty;
            }
        }

        #endregion

        #region Write to Formula Columns

        /// <summary>
        /// Writes the pricing equations to the Formula1/Formula2 columns
        /// on all rows in the current selection.
        /// </summary>
        [Command]
        public async Task WriteToFormulaColumnsAsync()
        {
            // At least one segment equation is required; a fallback equation alone is not enough.
            if (_currentProfile == null || _currentProfile.Equations.Count == 0)
            {
                StatusText = "No equations to apply. Run analysis first.";
                return;
            }

            IsBusy = true;
            ShowSplashScreen();

            try
            {
                var progress = new Progress<(string Message, int Processed, int Total)>(p =>
                {
                    SetSplashScreenState(p.Message);
                });

                // The profile decides what is written, not the current segment or anchor
                // selections.
                var rowsUpdated = await _pricingEquationService.WriteToFormulaColumnsAsync(
                    _currentProfile,
                    _mainTableName,
                    _selectionWhereClause,
                    progress);

                StatusText = $"Formula columns updated: {rowsUpdated:N0} rows. " +
                    "Sort by Formula1/Formula2 in the main grid to review.";
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error writing to Formula columns");
                StatusText = $"Error: {ex.Message}";
            }
            finally
            {
                IsBusy = false;
                HideSplashScreen();
            }
        }

        #endregion

        #region IDocumentContent

        public IDocumentOwner? DocumentOwner { get; set; }
        public object Title => "Pricing Equation Analysis";
        public void OnClose(CancelEventArgs e) { }
        public void OnDestroy() { }

        #endregion

        #region Splash Screen

        /// <summary>
        /// The field stays null when no service is found, so the lookup is retried on every access
        /// until it succeeds. The splash view model is assigned once here, and the casts in
        /// ShowSplashScreen and HideSplashScreen depend on it being DXSplashScreenViewModelEx.
        /// </summary>
        private ISplashScreenManagerService? SplashScreenService
        {
            get
            {
                if (_splashScreenService == null)
                {
                    try
                    {
                        _splashScreenService = this.GetService<ISplashScreenManagerService>();
                        if (_splashScreenService != null)
                            _splashScreenService.ViewModel = new DXSplashScreenViewModelEx();
                    }
                    catch { }
                }
                return _splashScreenService;
            }
        }

        private void ShowSplashScreen()
        {
            IsBusy = true;
            try
            {
                if (SplashScreenService != null)
                {
                    var vm = (DXSplashScreenViewModelEx)SplashScreenService.ViewModel;
                    vm.Reset();
                    SplashScreenService.Show(null, 700);
                }
            }
            catch { }
        }

        private void HideSplashScreen()
        {
            // IsBusy is cleared before closing, so callers that also reset it in finally end up
            // false either way.
            IsBusy = false;
            try
            {
                if (SplashScreenService != null)
                {
                    var vm = (DXSplashScreenViewModelEx)SplashScreenService.ViewModel;
                    vm.Reset();
                    SplashScreenService.Close();
                }
            }
            catch { }
        }

        private void SetSplashScreenState(string state)
        {
            try
            {
                if (SplashScreenService != null)
                    SplashScreenService.ViewModel.Status = state;
            }
            catch { }
        }

        #endregion
    }
}

/*
 * Wraps a MinMaxStrategyModel so a DevExpress view can edit it: every property reads and writes
 * straight through to the model and raises change notifications. A snapshot of the model's tracked
 * fields is taken at construction, and again by UpdateOriginalValues. IsDirty compares the live
 * model against that snapshot, and Reset writes the snapshot back. Two selection properties,
 * SetToPriceLevelSelected and RoundingSchemeSelected, cache the chosen list item. Setting the
 * matching enum or scheme name clears that cache, so the next read looks the item up again from
 * the filtered price-level list or the scheme list. The protected constructor means instances come
 * from Create, which goes through ViewModelSource.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;
using AlveTro.Common.Enums;
using AlveTro.Common.Models.Rounding;
using AlveTro.Models;
using AlveTro.Services;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.ObjectModel;
using Microsoft.Extensions.Logging;

namespace AlveTro.ViewModels
{
    /// <summary>
    /// ViewModelSource builds a runtime subclass of this POCO class, which is why the properties
    /// are virtual; the notifications here are still raised by hand in each setter.
    /// </summary>
    [POCOViewModel]
    public class MinMaxStrategyViewModel : ViewModelBase
    {
        /// <summary>
        /// Edits are written into this model object immediately rather than buffered, so anything
        /// else holding the same model sees them before any save.
        /// </summary>
        private readonly MinMaxStrategyModel minMaxStrategyModel;
        /// <summary>
        /// Fetched once in the constructor; PriceLevelList and SetToPriceLevels filter it again on
        /// every read, so changes in the service after construction are not picked up.
        /// </summary>
        private List<FuturePriceSetToLevel> priceLevelListRaw;
        private IRoundingSchemeService roundingSchemeService;
        /// <summary>
        /// While true, IsDirty reports true whatever the field comparison says; only
        /// UpdateOriginalValues clears it, and Reset leaves it set.
        /// </summary>
        private bool isNewUnsaved;
        
        // Track original values for dirty checking
        private int originalSequence;
        /// <summary>
        /// Null names are stored as empty strings here, and Reset writes these snapshot values back
        /// into the model.
        /// </summary>
        private string originalName = string.Empty;
        private MinMaxType originalMinMaxType;
        private SetToPriceLevelEnum originalSetToPriceLevelEnum;
        private bool originalApplyRounding;
        private string originalRoundingSchemeName = string.Empty;
        private DateTime originalCreateDate;
        private DateTime originalLastUpdate;
        /// <summary>
        /// The four plus-minus snapshot fields mirror the model's unit type index, increments,
        /// index and enabled flag; originalPlusMinusUnits holds PlusMinusIncrements.
        /// </summary>
        private int originalPlusMinusUnitTypeIndex;
        private int originalPlusMinusUnits;
        private int originalPlusMinusIndex;
        private bool originalPlusMinusEnabled;

        // Store selected values for bidirectional management
        private FuturePriceSetToLevel setToPriceLevelSelected;
        /// <summary>
        /// Cached selection, resolved lazily from RoundingSchemeName; null means it has not been
        /// resolved yet.
        /// </summary>
        private RoundingSchemeModel roundingSchemeSelected;
        private ObservableCollection<RoundingSchemeModel> roundingSchemes;

        /// <summary>
        /// StoreOriginalValues runs last, so the snapshot reflects the model exactly as it was
        /// passed in, before any binding touches it.
        /// </summary>
        protected MinMaxStrategyViewModel(
            MinMaxStrategyModel minMaxStrategyModel, 
            IPriceLevelListService priceLevelListService,
            IRoundingSchemeService roundingSchemeService,
            bool isNew = false)
        {
            this.roundingSchemeService = roundingSchemeService;
            this.priceLevelListRaw = priceLevelListService.GetFuturePriceSetToLevelList();
            this.minMaxStrategyModel = minMaxStrategyModel;
            this.isNewUnsaved = isNew;

            // Store original values
            StoreOriginalValues();
        }

        /// <summary>
        /// ViewModelSource.Create takes the constructor call as an expression and builds the
        /// generated proxy with these same arguments.
        /// </summary>
        public static MinMaxStrategyViewModel Create(
            MinMaxStrategyModel minMaxStrategyModel, 
            IPriceLevelListService priceLevelListService,
            IRoundingSchemeService roundingSchemeService,
            bool isNew = false)
        {
            return ViewModelSource.Create(() => new MinMaxStrategyViewModel(
                minMaxStrategyModel, 
                priceLevelListService,
                roundingSchemeService,
                isNew));
        }
        
        /// <summary>
        /// Copies each tracked model field into its original* counterpart; called at construction
        /// and after a save through UpdateOriginalValues.
        /// </summary>
        private void StoreOriginalValues()
        {
            originalSequence = minMaxStrategyModel.Sequence;
            originalName = minMaxStrategyModel.Name ?? string.Empty;
            originalMinMaxType = minMaxStrategyModel.MinMaxType;
            originalSetToPriceLevelEnum = minMaxStrategyModel.SetToPriceLevelEnum;
            originalApplyRounding = minMaxStrategyModel.ApplyRounding;
            originalRoundingSchemeName = minMaxStrategyModel.RoundingSchemeName ?? string.Empty;
            originalCreateDate = minMaxStrategyModel.CreateDate;
            originalLastUpdate = minMaxStrategyModel.LastUpdate;
            originalPlusMinusUnitTypeIndex = minMaxStrategyModel.PlusMinusUnitTypeIndex;
            originalPlusMinusUnits = minMaxStrategyModel.PlusMinusIncrements;
            originalPlusMinusIndex = minMaxStrategyModel.PlusMinusIndex;
            originalPlusMinusEnabled = minMaxStrategyModel.PlusMinusEnabled;
        }

        public MinMaxStrategyModel Model => minMaxStrategyModel;
        
        /// <summary>
        /// Every simple setter follows this pattern: it writes only when the value differs, then
        /// raises its own name and IsDirty. IsDirty is computed and has no setter, so it would
        /// never notify on its own.
        /// </summary>
        public virtual int Sequence
        {
            get { return minMaxStrategyModel.Sequence; }
            set
            {
                if (minMaxStrategyModel.Sequence != value)
                {
                    minMaxStrategyModel.Sequence = value;
                    RaisePropertyChanged(nameof(Sequence));
                    RaisePropertyChanged(nameof(IsDirty));
                }
            }
        }

        /// <summary>
        /// Returns the name as of the last snapshot, not the current edited Name.
        /// </summary>
        public virtual string OriginalName
        {
            get => originalName;
        }

        public virtual string Name
        {
            get { return minMaxStrategyModel.Name ?? string.Empty; }
            set
            {
                if (minMaxStrategyModel.Name != value)
                {
                    minMaxStrategyModel.Name = value;
                    RaisePropertyChanged(nameof(Name));
                    RaisePropertyChanged(nameof(IsDirty));
                }
            }
        }
        /// <summary>
        /// Builds a fresh list on each access; these values are left out of both PriceLevelList and
        /// SetToPriceLevels.
        /// </summary>
        private List<SetToPriceLevelEnum> invalidEnums => new List<SetToPriceLevelEnum>() 
        { 
            SetToPriceLevelEnum.NotSet,
            SetToPriceLevelEnum.Static_STTT, 
            SetToPriceLevelEnum.Static_STSP, 
            SetToPriceLevelEnum.Static_STST, 
            SetToPriceLevelEnum.STRT_STLM, 
            SetToPriceLevelEnum.STRT_STLM_STTT, 
            SetToPriceLevelEnum.NONE_STSP 
        };
        /// <summary>
        /// Each read returns a new collection instance with the same content as SetToPriceLevels,
        /// though the items are the same objects held in priceLevelListRaw.
        /// </summary>
        public virtual ObservableCollection<FuturePriceSetToLevel> PriceLevelList
        {
            get { return new ObservableCollection<FuturePriceSetToLevel>(priceLevelListRaw.Where(x => !invalidEnums.Contains(x.PriceLevelEnum)).ToList()); }
        }

        public virtual MinMaxType MinMaxType
        {
            get { return minMaxStrategyModel.MinMaxType; }
            set
            {
                if (minMaxStrategyModel.MinMaxType != value)
                {
                    minMaxStrategyModel.MinMaxType = value;
                    RaisePropertyChanged(nameof(MinMaxType));
                    RaisePropertyChanged(nameof(IsDirty));
                }
            }
        }

        public virtual ObservableCollection<FuturePriceSetToLevel> SetToPriceLevels
        {
            get { return new ObservableCollection<FuturePriceSetToLevel>(priceLevelListRaw.Where(x => !invalidEnums.Contains(x.PriceLevelEnum)).ToList()); }
        }

        /// <summary>
        /// The getter resolves lazily. If the model's enum is one of the excluded values or has no
        /// item, it falls back to the first filtered item without changing the model's enum. It
        /// returns null only when the filtered list is empty.
        /// </summary>
        public virtual FuturePriceSetToLevel SetToPriceLevelSelected
        {
            get 
            { 
                if (setToPriceLevelSelected == null)
                {
                    // Initialize from the current SetToPriceLevelEnum
                    setToPriceLevelSelected = SetToPriceLevels.FirstOrDefault(x => x.PriceLevelEnum == minMaxStrategyModel.SetToPriceLevelEnum) 
                        ?? SetToPriceLevels.FirstOrDefault();
                }
                return setToPriceLevelSelected;
            }
            set
            {
                if (value != setToPriceLevelSelected)
                {
                    // The cache is set before the enum. When the enum actually changes, the
                    // SetToPriceLevelEnum setter clears this cache again, so the next read
                    // re-resolves to the first item carrying that enum.
                    setToPriceLevelSelected = value;
                    // A null value leaves the enum unchanged, so the next read of the getter
                    // re-resolves the item matching the current enum; in effect the selection
                    // snaps back.
                    if (value != null)
                    {
                        SetToPriceLevelEnum = value.PriceLevelEnum;
                    }
                    RaisePropertyChanged(nameof(SetToPriceLevelSelected));
                    // Only this setter raises the display-text notification; changing
                    // SetToPriceLevelEnum directly does not.
                    RaisePropertyChanged(nameof(SetToPriceLevelDisplayText));
                }
            }
        }

        /// <summary>
        /// Gets the display text for the current SetToPriceLevelEnum value.
        /// </summary>
        public virtual string SetToPriceLevelDisplayText
        {
            get
            {
                // Falls back to the enum's own name when the value is not in the filtered list;
                // for example, NotSet displays as "NotSet".
                var priceLevel = SetToPriceLevels.FirstOrDefault(x => x.PriceLevelEnum == SetToPriceLevelEnum);
                return priceLevel?.DisplayText ?? SetToPriceLevelEnum.ToString();
            }
        }

        /// <summary>
        /// Clearing setToPriceLevelSelected here keeps the enum and the selected item in step
        /// whichever one the view writes.
        /// </summary>
        public virtual SetToPriceLevelEnum SetToPriceLevelEnum
        {
            get { return minMaxStrategyModel.SetToPriceLevelEnum; }
            set
            {
                if (minMaxStrategyModel.SetToPriceLevelEnum != value)
                {
                    minMaxStrategyModel.SetToPriceLevelEnum = value;
                    // Clear the cached selected item to force re-evaluation
                    setToPriceLevelSelected = null;
                    RaisePropertyChanged(nameof(SetToPriceLevelEnum));
                    RaisePropertyChanged(nameof(SetToPriceLevelSelected));
                    RaisePropertyChanged(nameof(IsDirty));
                }
            }
        }
        public virtual int PlusMinusUnitTypeIndex
        {
            get { return minMaxStrategyModel.PlusMinusUnitTypeIndex; }
            set
            {
                if (minMaxStrategyModel.PlusMinusUnitTypeIndex != value)
                {
                    minMaxStrategyModel.PlusMinusUnitTypeIndex = value;
                    RaisePropertyChanged(nameof(PlusMinusUnitTypeIndex));
                    RaisePropertyChanged(nameof(IsDirty));
                }
            }
        }
        public virtual int PlusMinusIncrements
        {
            get { return minMaxStrategyModel.PlusMinusIncrements; }
            set
            {
                if (minMaxStrategyModel.PlusMinusIncrements != value)
                {
                    minMaxStrategyModel.PlusMinusIncrements = value;
                    RaisePropertyChanged(nameof(PlusMinusIncrements));
                    RaisePropertyChanged(nameof(IsDirty));
                }
            }
        }
        public virtual int PlusMinusIndex
        {
            get { return minMaxStrategyModel.PlusMinusIndex; }
            set
            {
                if (minMaxStrategyModel.PlusMinusIndex != value)
                {
                    minMaxStrategyModel.PlusMinusIndex = value;
                    RaisePropertyChanged(nameof(PlusMinusIndex));
                    RaisePropertyChanged(nameof(IsDirty));
                }
            }
        }
        public virtual bool PlusMinusEnabled
        {
            get { return minMaxStrategyModel.PlusMinusEnabled; }
            set
            {
                if (minMaxStrategyModel.PlusMinusEnabled != value)
                {
                    minMaxStrategyModel.PlusMinusEnabled = value;
                    RaisePropertyChanged(nameof(PlusMinusEnabled));
                    RaisePropertyChanged(nameof(IsDirty));
                }
            }
        }

        public virtual bool ApplyRounding
        {
            get { return minMaxStrategyModel.ApplyRounding; }
            set
            {
                if (minMaxStrategyModel.ApplyRounding != value)
                {
                    minMaxStrategyModel.ApplyRounding = value;
                    RaisePropertyChanged(nameof(ApplyRounding));
                    // RoundingSchemeName is notified along with ApplyRounding, so bindings that
                    // depend on both refresh together.
                    RaisePropertyChanged(nameof(RoundingSchemeName));
                    RaisePropertyChanged(nameof(IsDirty));
                }
            }
        }

        /// <summary>
        /// Looks the scheme up by name, ignoring case, so a stored name "abc" selects a scheme
        /// named "ABC". If a name is set but no scheme matches, the getter returns null and retries
        /// on every read.
        /// </summary>
        public virtual RoundingSchemeModel RoundingSchemeSelected
        {
            get 
            {
                if (roundingSchemeSelected == null)
                {
                    // First try to find the rounding scheme by name
                    if (!string.IsNullOrEmpty(RoundingSchemeName))
                    {
                        roundingSchemeSelected = RoundingSchemes.FirstOrDefault(x =>
                            x.SchemeName.Equals(RoundingSchemeName, StringComparison.OrdinalIgnoreCase));
                    }

                    // If still not found and no name is set, try to find a default scheme
                    if (roundingSchemeSelected == null && string.IsNullOrEmpty(minMaxStrategyModel.RoundingSchemeName))
                    {
                        roundingSchemeSelected = RoundingSchemes.FirstOrDefault();

                        // Set the name if we found a default
                        if (roundingSchemeSelected != null)
                        {
                            minMaxStrategyModel.RoundingSchemeName = roundingSchemeSelected.SchemeName;
                        }
                    }
                }
                return roundingSchemeSelected; 
            }
            set
            {
                // Setting a scheme routes through RoundingSchemeName. When the name changes, that
                // setter clears the cache and the next read resolves by name. Setting null stores
                // "", and the next read then defaults to the first scheme again.
                if (value != roundingSchemeSelected)
                {
                    roundingSchemeSelected = value;
                    RoundingSchemeName = value?.SchemeName ?? "";
                    RaisePropertyChanged(nameof(RoundingSchemeSelected));
                }
            }
        }

        public virtual string RoundingSchemeName
        {
            get { return minMaxStrategyModel.RoundingSchemeName ?? string.Empty; }
            set
            {
                // The comparison is against the raw model value, so changing null to "" counts as
                // a change and clears the cache.
                if (minMaxStrategyModel.RoundingSchemeName != value)
                {
                    minMaxStrategyModel.RoundingSchemeName = value;
                    // Clear the cached selected item to force re-evaluation
                    roundingSchemeSelected = null;
                    RaisePropertyChanged(nameof(RoundingSchemeSelected));
                    RaisePropertyChanged(nameof(RoundingSchemeName));
                    RaisePropertyChanged(nameof(IsDirty));
                }
            }
        }

        /// <summary>
        /// Copied from the service once, on first read; later changes to the service's collection
        /// are not reflected here.
        /// </summary>
        public virtual ObservableCollection<RoundingSchemeModel> RoundingSchemes
        {
            get
            {
                if (roundingSchemes == null)
                {
                    roundingSchemes = new ObservableCollection<RoundingSchemeModel>(roundingSchemeService.RoundingSchemes);
                }
                return roundingSchemes;
            }
        }

        public virtual bool IsNew => isNewUnsaved;

        public virtual DateTime CreateDate
        {
            get { return minMaxStrategyModel.CreateDate; }
            set
            {
                if (minMaxStrategyModel.CreateDate != value)
                {
                    minMaxStrategyModel.CreateDate = value;
                    RaisePropertyChanged(nameof(CreateDate));
                    RaisePropertyChanged(nameof(IsDirty));
                }
            }
        }

        public virtual DateTime LastUpdate
        {
            get { return minMaxStrategyModel.LastUpdate; }
            set
            {
                if (minMaxStrategyModel.LastUpdate != value)
                {
                    minMaxStrategyModel.LastUpdate = value;
                    RaisePropertyChanged(nameof(LastUpdate));
                    RaisePropertyChanged(nameof(IsDirty));
                }
            }
        }

        /// <summary>
        /// New, unsaved strategies are always dirty. Otherwise the result is true if any of the
        /// twelve tracked fields differs from the snapshot. Changing Sequence from 3 to 4 gives
        /// true, and setting it back to 3 gives false again.
        /// </summary>
        public virtual bool IsDirty
        {
            get
            {
                return isNewUnsaved ||
                       minMaxStrategyModel.Sequence != originalSequence ||
                       minMaxStrategyModel.Name != originalName ||
                       minMaxStrategyModel.MinMaxType != originalMinMaxType ||
                       minMaxStrategyModel.SetToPriceLevelEnum != originalSetToPriceLevelEnum ||
                       minMaxStrategyModel.ApplyRounding != originalApplyRounding ||
                       minMaxStrategyModel.RoundingSchemeName != originalRoundingSchemeName ||
                       minMaxStrategyModel.CreateDate != originalCreateDate ||
                       minMaxStrategyModel.LastUpdate != originalLastUpdate ||
                       minMaxStrategyModel.PlusMinusEnabled != originalPlusMinusEnabled ||
                       minMaxStrategyModel.PlusMinusIncrements != originalPlusMinusUnits ||
                       minMaxStrategyModel.PlusMinusUnitTypeIndex != originalPlusMinusUnitTypeIndex ||
                       minMaxStrategyModel.PlusMinusIndex != originalPlusMinusIndex;
            }
        }

        /// <summary>
        /// Writes go to the model directly instead of through the setters, so no per-property
        /// notifications fire. The final RaisePropertiesChanged call is the only notification, and
        /// both caches are cleared first so the selections re-resolve from the restored enum and
        /// name.
        /// </summary>
        public void Reset()
        {
            // Reset all values to original
            minMaxStrategyModel.Sequence = originalSequence;
            minMaxStrategyModel.Name = originalName;
            minMaxStrategyModel.MinMaxType = originalMinMaxType;
            minMaxStrategyModel.SetToPriceLevelEnum = originalSetToPriceLevelEnum;
            minMaxStrategyModel.ApplyRounding = originalApplyRounding;
            minMaxStrategyModel.RoundingSchemeName = originalRoundingSchemeName;
            minMaxStrategyModel.CreateDate = originalCreateDate;
            minMaxStrategyModel.LastUpdate = originalLastUpdate;
            minMaxStrategyModel.PlusMinusEnabled = originalPlusMinusEnabled;
            minMaxStrategyModel.PlusMinusIncrements = originalPlusMinusUnits;
            minMaxStrategyModel.PlusMinusUnitTypeIndex = originalPlusMinusUnitTypeIndex;
            minMaxStrategyModel.PlusMinusIndex = originalPlusMinusIndex;

            // Clear selected items to force re-evaluation
            roundingSchemeSelected = null;
            setToPriceLevelSelected = null;

            RaisePropertiesChanged();
        }

        /// <summary>
        /// Called after the edits are accepted. The flag is cleared and the snapshot retaken before
        /// IsDirty is raised, so listeners read false at that moment.
        /// </summary>
        public void UpdateOriginalValues()
        {
            isNewUnsaved = false;
            StoreOriginalValues();
            RaisePropertyChanged(nameof(IsDirty));
        }
        /// <summary>
        /// Only the price-level cache is cleared here; a resolved rounding scheme stays cached, so
        /// RoundingSchemeSelected keeps returning the same item unless its name was changed through
        /// the setter.
        /// </summary>
        public void RefreshAllProperties()
        {
            // Clear selected items to force re-evaluation
            setToPriceLevelSelected = null;

            // Raise all property changed events to update the UI
            RaisePropertyChanged(nameof(Sequence));
            RaisePropertyChanged(nameof(Name));
            RaisePropertyChanged(nameof(MinMaxType));
            RaisePropertyChanged(nameof(SetToPriceLevelEnum));
            RaisePropertyChanged(nameof(SetToPriceLevelSelected));
            RaisePropertyChanged(nameof(SetToPriceLevels));
            RaisePropertyChanged(nameof(ApplyRounding));
            RaisePropertyChanged(nameof(RoundingSchemeSelected));
            RaisePropertyChanged(nameof(RoundingSchemeName));
            RaisePropertyChanged(nameof(CreateDate));
            RaisePropertyChanged(nameof(LastUpdate));
            // OriginalName and SetToPriceLevelDisplayText are not in this list, so views bound to
            // them are not told to refresh by this method.
            RaisePropertyChanged(nameof(IsDirty));
            RaisePropertyChanged(nameof(IsNew));
            RaisePropertyChanged(nameof(PriceLevelList));
            RaisePropertyChanged(nameof(RoundingSchemes));
            RaisePropertyChanged(nameof(PlusMinusEnabled));
            RaisePropertyChanged(nameof(PlusMinusIncrements));
            RaisePropertyChanged(nameof(PlusMinusIndex));
            RaisePropertyChanged(nameof(PlusMinusUnitTypeIndex));
        }
    }
}

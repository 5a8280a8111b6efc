/*
 * Holds the rows and selection state of one filter list box, built according to its MMListBoxType.
 * The main constructor sets ListBoxType last, and that runs SetupType. SetupType fills
 * SelectionListItems with one of three sets: an "Any …" row plus comparison operators,
 * price-source rows drawn from CompLevelList and LevelListShortNames, or, through PlusMinusType,
 * 201 signed step rows. A row's ItemChecked is set true for an include selection, null for any
 * other selection type, and false when cleared. SelectItemsInList and SetSingleSelectedItem write
 * those states from saved text, DeselectAll resets them, and MMSelectionListType reads them back,
 * refilling the ItemsCurrentlySelected and ValuesCurrentlySelected caches on each read.
 */
using AlveTro.Common.Enums;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;

namespace AlveTro.Common.Models
{
    public class SelectionBoxDetail
    {
        /// <summary>
        /// License store count quoted in the StoreNumber warning; only the (listBoxType,
        /// storeCountLimit) constructor sets it, so it is 0 otherwise.
        /// </summary>
        private readonly int storeCountLimit;
        /// <summary>
        /// Caches written by the MMSelectionListType getter and read back through
        /// ItemsCurrentlySelected and ValuesCurrentlySelected, which call that getter first.
        /// </summary>
        private List<string>? _ItemsCurrentlySelected;
        private List<string>? _ValuesCurrentlySelected;
        private MMListBoxType _ListBoxType;
        private MMPlusMinusType _PlusMinusType;
        private ObservableCollection<SelectionListItem>? _SelectionListItems;
        /// <summary>
        /// Titles for which ListBoxTitleVisible can be true; only the ExtendedSalesDescription
        /// title is listed.
        /// </summary>
        private readonly List<string> visbleTitles;
        private readonly SelectionListItem selectionListItemSelected;

        /// <summary>
        /// A list box of the given type; storeCountLimit is the licensed store count the StoreNumber
        /// list warns about.
        /// </summary>
        public SelectionBoxDetail(MMListBoxType listBoxType, int storeCountLimit)
            : this(listBoxType, string.Empty, new List<CompListItem>(), false)
        {
            // Assigned after the chained constructor has already run SetupType; setup never reads
            // it, only the StoreNumber message in SelectionListItemSelected does.
            this.storeCountLimit = storeCountLimit;
        }

        /// <summary>
        /// Leaves storeCountLimit at 0, starts with no comp levels and keeps the VelleRex price
        /// rows off.
        /// </summary>
        public SelectionBoxDetail(MMListBoxType listBoxType, string levelListShortNames)
            : this(listBoxType, levelListShortNames, new List<CompListItem>(), false)
        {
        }

        /// <summary>
        /// The comp levels, level names and VelleRex flag are set before the type, because setting
        /// the type builds the rows from them.
        /// </summary>
        public SelectionBoxDetail(MMListBoxType listBoxType, string levelListShortNames, List<CompListItem> compLevelList, bool isVelleRex)
        {
            visbleTitles = new List<string> { "Set the Future Price to:" };
            // Starts empty so callers can read it before SelectItemsInList has run.
            ItemsToLoadNotInList = new List<string>();
            LevelListShortNames = levelListShortNames;
            // A null list becomes empty, so AddCompLevels loops zero times and
            // AddComparisonRetails checks its Retail row.
            CompLevelList = compLevelList ?? new List<CompListItem>();
            _IsVelleRex = isVelleRex;
            ListBoxType = listBoxType;
        }

        /// <summary>
        /// Adds the level rows tied to price fields. The Retail row is checked only when there are
        /// no comp levels. Labels are prefixed by LevelListShortNames and trimmed: empty short
        /// names give "Retail", and "ABC" gives "ABC Retail". A row whose text or field name
        /// already exists is skipped, for instance when a comp level with field name Level1 was
        /// added first.
        /// </summary>
        private void AddComparisonRetails()
        {
            AddListBoxFieldItem(CompLevelList.Count == 0, (LevelListShortNames + " Retail").Trim(), "Retail");
            AddListBoxFieldItem(false, (LevelListShortNames + " Level1").Trim(), "Level1");
            AddListBoxFieldItem(false, (LevelListShortNames + " Level2").Trim(), "Level2");
            // These extra price fields are offered only when _IsVelleRex is set.
            if (_IsVelleRex)
            {
                AddListBoxFieldItem(false, "MAP Price", "Sybefen_MapPriceAmt");
                AddListBoxFieldItem(false, "IMAP Price", "Sybefen_ImapPriceAmt");
                AddListBoxFieldItem(false, "List Price", "ListPrice");
                AddListBoxFieldItem(false, "MFG Cost", "MfgCost");
                AddListBoxFieldItem(false, "Cost", "Cost");
                AddListBoxFieldItem(false, "Zone Retail", "RetailZone");
                AddListBoxFieldItem(false, "Zone Level1", "Level1Zone");
                AddListBoxFieldItem(false, "Zone Level2", "Level2Zone");
            }
        }

        private void AddCompLevels()
        {
            // Each comp level becomes one unchecked row; with a field name it is linked to that
            // field, otherwise it is plain text.
            foreach (CompListItem compListItem in CompLevelList)
            {
                if (!string.IsNullOrEmpty(compListItem.FieldName))
                {
                    // For text containing '|' only the second segment is shown: "X|Comp Store"
                    // gives "Comp Store", and "a|b|c" gives "b".
                    if (compListItem.Text.Contains('|'))
                    {
                        string[] strArray = compListItem.Text.Split('|');
                        AddListBoxFieldItem(false, strArray[1], compListItem.FieldName);
                    }
                    else
                    {
                        AddListBoxFieldItem(false, compListItem.Text, compListItem.FieldName);
                    }
                }
                else if (compListItem.Text.Contains('|'))
                {
                    string[] strArray = compListItem.Text.Split('|');
                    AddListBoxItem(false, strArray[1]);
                }
                else
                {
                    AddListBoxItem(false, compListItem.Text);
                }
            }
        }

        /// <summary>
        /// Appends the seven comparison operators after the "Any …" row; ItemText is the short
        /// operator label and ItemDescription the readable sentence. There is no duplicate check,
        /// so a second call adds seven more rows.
        /// </summary>
        private void AddGTLTET()
        {
            SelectionListItems.Add(new SelectionListItem()
            {
                ItemChecked = new bool?(false),
                ItemDescription = "Is equal to",
                ItemText = "IS = TO"
            });
            SelectionListItems.Add(new SelectionListItem()
            {
                ItemChecked = new bool?(false),
                ItemDescription = "Is greater than",
                ItemText = "IS > THAN"
            });
            SelectionListItems.Add(new SelectionListItem()
            {
                ItemChecked = new bool?(false),
                ItemDescription = "Is greater than or equal to",
                ItemText = "IS >= TO"
            });
            SelectionListItems.Add(new SelectionListItem()
            {
                ItemChecked = new bool?(false),
                ItemDescription = "Is less than",
                ItemText = "IS < THAN"
            });
            SelectionListItems.Add(new SelectionListItem()
            {
                ItemChecked = new bool?(false),
                ItemDescription = "Is less than or equal to",
                ItemText = "IS <= TO"
            });
            SelectionListItems.Add(new SelectionListItem()
            {
                ItemChecked = new bool?(false),
                ItemDescription = "Is greater than ? AND less than ?",
                ItemText = "> AND <"
            });
            SelectionListItems.Add(new SelectionListItem()
            {
                ItemChecked = new bool?(false),
                ItemDescription = "Is greater than or equal to ? AND less than or equal to ?",
                ItemText = ">= AND <="
            });
        }

        /// <summary>
        /// Adds a row unless one already matches. A match is the same text ignoring case, or, when
        /// both field names are non-empty, the same field name ignoring case. Description and text
        /// are the same string.
        /// </summary>
        private void AddListBoxFieldItem(bool Checked, string Text, string FieldName)
        {
            if (SelectionListItems.FirstOrDefault(
                x => x.ItemText.Equals(Text, StringComparison.OrdinalIgnoreCase) ||
                (!string.IsNullOrEmpty(FieldName) && !string.IsNullOrEmpty(x.FieldName) && x.FieldName.Equals(FieldName, StringComparison.OrdinalIgnoreCase))) == null)
                SelectionListItems.Add(new SelectionListItem()
                {
                    ItemChecked = new bool?(Checked),
                    ItemDescription = Text,
                    ItemText = Text,
                    FieldName = FieldName
                });
        }

        /// <summary>
        /// Adds the single Manual row once; its value box stays collapsed until
        /// SetSingleSelectedItem passes a specific value for it.
        /// </summary>
        private void AddManualItem()
        {
            if (SelectionListItems.Any(x => x.ItemText.Equals("Manual", StringComparison.OrdinalIgnoreCase)))
                return;
            SelectionListItems.Add(new SelectionListItem()
            {
                ItemChecked = new bool?(false),
                ItemDescription = "Enter a specific amount",
                ItemText = "Manual",
                FieldName = string.Empty,
                SpecialItemType = SpecialItemType.Manual,
        SpecificValueVisibility = Visibility.Collapsed
    });
        }

        /// <summary>
        /// Duplicate check on text alone, ignoring case; new rows get an empty field name, so
        /// AddListBoxFieldItem never matches them by field name.
        /// </summary>
        private void AddListBoxItem(bool Checked, string Text)
        {
            if (SelectionListItems.Where<SelectionListItem>(x => x.ItemText.Equals(Text, StringComparison.OrdinalIgnoreCase)).FirstOrDefault<SelectionListItem>() == null)
                SelectionListItems.Add(new SelectionListItem()
                {
                    ItemChecked = new bool?(Checked),
                    ItemDescription = Text,
                    ItemText = Text,
                    FieldName = string.Empty
                });
        }

        /// <summary>
        /// Builds rows for the current ListBoxType. It never clears existing rows, so each
        /// ListBoxType assignment adds to what is there; only the AddListBox* helpers and
        /// AddManualItem skip duplicates.
        /// </summary>
        private void SetupType()
        {
            // Assigning an empty collection through the setter stores it without inserting the ALL
            // row, because the setter stops on an empty list.
            if (SelectionListItems == null)
                SelectionListItems = new ObservableCollection<SelectionListItem>();
            switch (ListBoxType)
            {
                case MMListBoxType.Date:
                    // The numeric-style types put a checked "Any …" row at index 0, which is
                    // DefaultSelectedItem, then the seven operators, giving eight rows on a fresh
                    // box.
                    SelectionListItems.Insert(0, new SelectionListItem()
                    {
                        ItemChecked = new bool?(true),
                        ItemDescription = "Any Date",
                        ItemText = "Any Date"
                    });
                    AddGTLTET();
                    break;
                case MMListBoxType.Quantity:
                    SelectionListItems.Insert(0, new SelectionListItem()
                    {
                        ItemChecked = new bool?(true),
                        ItemDescription = "Any Number",
                        ItemText = "Any Number"
                    });
                    AddGTLTET();
                    break;
                case MMListBoxType.Number:
                    SelectionListItems.Insert(0, new SelectionListItem()
                    {
                        ItemChecked = new bool?(true),
                        ItemDescription = "Any Number",
                        ItemText = "Any Number"
                    });
                    AddGTLTET();
                    break;
                case MMListBoxType.Percent:
                    SelectionListItems.Insert(0, new SelectionListItem()
                    {
                        ItemChecked = new bool?(true),
                        ItemDescription = "Any Percent",
                        ItemText = "Any Percent"
                    });
                    AddGTLTET();
                    break;
                case MMListBoxType.StringSelection:
                    SelectionAllowExclude = true;
                    SelectionCanMultiple = true;
                    break;
                case MMListBoxType.Cost:
                    SelectionListItems.Insert(0, new SelectionListItem()
                    {
                        ItemChecked = new bool?(true),
                        ItemDescription = "Any Cost",
                        ItemText = "Any Cost"
                    });
                    AddGTLTET();
                    break;
                case MMListBoxType.Retail:
                    SelectionListItems.Insert(0, new SelectionListItem()
                    {
                        ItemChecked = new bool?(true),
                        ItemDescription = "Any Retail",
                        ItemText = "Any Retail"
                    });
                    AddGTLTET();
                    break;
                // Rows are added in order: comp levels, level and price fields, then the fixed
                // choices. Because comp levels come first, a comparison row with the same text or
                // field name is dropped.
                case MMListBoxType.ExtendedSalesDescription:
                    ListBoxTitle = "Set the Future Price to:";
                    AddCompLevels();
                    AddComparisonRetails();
                    AddListBoxItem(false, "Current Price");
                    AddListBoxItem(false, "Future Price");
                    // Uses the current culture's currency symbol, e.g. "$0.00 (Remove Change)"
                    // under en-US.
                    AddListBoxItem(false, NumberFormatInfo.CurrentInfo.CurrencySymbol + "0.00 (Remove Change)");
                    // Margin is added without a duplicate check and is the only row here whose
                    // value box starts visible.
                    SelectionListItems.Add(new SelectionListItem()
                    {
                        ItemChecked = new bool?(false),
                        ItemDescription = "Margin",
                        ItemText = "Margin",
                        SpecificValueVisibility = Visibility.Visible
                    });
                    break;
                case MMListBoxType.PlusMinus:
                    // Setting PlusMinusType replaces the whole row list with the 201 step rows, so
                    // rows built earlier are discarded.
                    PlusMinusType = MMPlusMinusType.Percent;
                    TitleVisibile = Visibility.Collapsed;
                    HeaderButtonVisible = Visibility.Visible;
                    break;
                case MMListBoxType.COSTToChange:
                    // COSTToChange and MIRToChange differ only in offering Future Price versus
                    // Current Price before the Manual row.
                    SelectionAllowExclude = false;
                    SelectionCanMultiple = false;
                    AddCompLevels();
                    AddComparisonRetails();
                    AddListBoxItem(false, "Future Price");
                    AddManualItem();
                    break;
                case MMListBoxType.MIRToChange:
                    SelectionAllowExclude = false;
                    SelectionCanMultiple = false;
                    AddCompLevels();
                    AddComparisonRetails();
                    AddListBoxItem(false, "Current Price");
                    AddManualItem();
                    break;
            }
        }

        private string _Amount { get; set; }

        /// <summary>
        /// Read only by AddComparisonRetails; the constructor sets it before ListBoxType triggers
        /// setup.
        /// </summary>
        private bool _IsVelleRex { get; set; }

        private string _levelListShortNames { get; set; }

        private MMListSelectionType _MMSelectionListType { get; set; }

        /// <summary>
        /// Read only when SelectionListItems is assigned, so ShowALLBox must be set before the list
        /// for it to affect the ALL row.
        /// </summary>
        private bool _ShowALLBox { get; set; }

        /// <summary>
        /// Clears checks, including exclusions (null), by setting them to false; rows already false
        /// are left alone. When the first row is ALL or an "Any …" row it is re-checked, returning
        /// the box to its default; otherwise every row ends unchecked.
        /// </summary>
        public void DeselectAll()
        {
            if (_SelectionListItems?.Count > 0)
            {
                SelectionListItem first = _SelectionListItems.FirstOrDefault<SelectionListItem>();
                if (first != null && (first.ItemText == "ALL" || first.ItemText.StartsWith("Any ")))
                {
                    first.ItemChecked = new bool?(true);
                    _SelectionListItems.Skip<SelectionListItem>(1).Where<SelectionListItem>(x =>
                    {
                        bool? itemChecked = x.ItemChecked;
                        if (itemChecked.GetValueOrDefault())
                            return true;
                        return !itemChecked.HasValue;
                    }).ToList<SelectionListItem>().ForEach(x => x.ItemChecked = new bool?(false));
                }
                else
                    _SelectionListItems.Where<SelectionListItem>(x =>
                    {
                        bool? itemChecked = x.ItemChecked;
                        if (itemChecked.GetValueOrDefault())
                            return true;
                        return !itemChecked.HasValue;
                    }).ToList<SelectionListItem>().ForEach(x => x.ItemChecked = new bool?(false));
            }
        }

        /// <summary>
        /// Applies saved selections by text. ItemsToLoadNotInList is reset first, then collects
        /// each text that matched no row.
        /// </summary>
        public void SelectItemsInList(
          List<string> itemsToSelect,
          MMListSelectionType includeExclude,
          bool deselectDefault = true)
        {
            ItemsToLoadNotInList = new List<string>();
            foreach (string text in itemsToSelect)
            {
                string theText = text;

                SelectionListItem found = null;

                // "Like:ABC" selects the *Wildcard* row with ABC as its value and stores ABC in
                // SpecificValue. If no wildcard row exists, SpecificValue is still set but nothing
                // is checked.
                if (theText.StartsWith("Like:"))
                {
                    theText = theText.Substring("Like:".Length);
                    SetSingleSelectedItem("*Wildcard*", includeExclude, theText);
                    SpecificValue = theText;
                }
                else
                {
                    // Lookup order is field name first, then ItemText or ItemValue; every
                    // comparison trims both sides and ignores case.
                    List<SelectionListItem> selectionListItemList = SelectionListItems.Where<SelectionListItem>(x => x.FieldName != null).ToList<SelectionListItem>();

                    if (selectionListItemList.Count > 0)
                        found = selectionListItemList.FirstOrDefault<SelectionListItem>(x => x.FieldName.Trim().Equals(theText.Trim(), StringComparison.OrdinalIgnoreCase));
                    if (found == null)
                        found = SelectionListItems.FirstOrDefault<SelectionListItem>(i => i.ItemText.Trim().Equals(theText.Trim(), StringComparison.OrdinalIgnoreCase) || (!string.IsNullOrEmpty(i.ItemValue)) && i.ItemValue.Trim().Equals(theText.Trim(), StringComparison.OrdinalIgnoreCase));

                    // A saved BLANK with no matching row creates one on the fly, described with
                    // ListBoxTitle; a title of Dept gives "Dept : BLANK".
                    if (found == null && theText.Trim().Equals("BLANK", StringComparison.OrdinalIgnoreCase))
                    {
                        found = new SelectionListItem()
                        {
                            ItemText = "BLANK",
                            ItemDescription = ListBoxTitle + " : BLANK"
                        };
                        SelectionListItems.Add(found);
                    }
                    if (found == null)
                    {
                        ItemsToLoadNotInList.Add(theText);
                    }
                    else
                    {
                        // Include checks the row; any other selection type sets it to null,
                        // marking it excluded.
                        if (includeExclude == MMListSelectionType.Include)
                            found.ItemChecked = new bool?(true);
                        else
                            found.ItemChecked = new bool?();
                        // Once a row matches, the default row (ALL or "Any …" when present) is
                        // unchecked, unless it was itself requested or deselectDefault is false.
                        // Contains here is exact and case-sensitive against the trimmed default
                        // text, so requesting "all" still unchecks "ALL".
                        bool? itemChecked = SelectionListItems[DefaultSelectedItem].ItemChecked;
                        if (itemChecked.GetValueOrDefault() && !itemsToSelect.Contains(SelectionListItems[DefaultSelectedItem].ItemText.Trim()) && deselectDefault)
                            SelectionListItems[DefaultSelectedItem].ItemChecked = new bool?(false);
                    }
                }
            }
        }

        /// <summary>
        /// Makes one row the only row checked true and records it in SingleSelectedItem and
        /// SelectedItemValue. When nothing matches it returns false and leaves the checks as they
        /// were.
        /// </summary>
        public bool SetSingleSelectedItem(
          string theText,
          MMListSelectionType includeExclude = MMListSelectionType.Include,
          string? specificValue = null)
        {
            SelectionListItem found = null;
            List<SelectionListItem> selectionListItemList = SelectionListItems.Where(x => x.FieldName != null).ToList();
            if (selectionListItemList.Count > 0)
                found = selectionListItemList.Where(x => x.FieldName.Trim().Equals(theText.Trim(), StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
            // Unlike SelectItemsInList, this fallback compares text and value case-sensitively
            // after trimming.
            if (found == null)
                found = SelectionListItems.Where(items => items.ItemText.Trim() == theText.Trim() || !string.IsNullOrEmpty(items.ItemValue) && items.ItemValue.Trim() == theText.Trim()).FirstOrDefault();
            if (found == null)
            {
                SingleSelectedItem = null;
                return false;
            }
            // Only rows checked true are cleared; rows excluded with null keep that state.
            foreach (SelectionListItem selectionListItem in SelectionListItems.Where<SelectionListItem>(x =>
            {
                bool? itemChecked = x.ItemChecked;
                if (!itemChecked.HasValue)
                    return false;
                return itemChecked.GetValueOrDefault();
            }))
                selectionListItem.ItemChecked = new bool?(false);
            if (includeExclude == MMListSelectionType.Include)
                found.ItemChecked = new bool?(true);
            else
                found.ItemChecked = new bool?();
            SingleSelectedItem = found;
            // Stores theText as passed, untrimmed, even when the row was found by field name or
            // value.
            SelectedItemValue = theText;
            // A specific value goes into the Manual row's own box when that row was chosen; for
            // any other row it goes into Amount and shows the shared amount box.
            if (!string.IsNullOrEmpty(specificValue))
            {
                if (found.SpecialItemType == SpecialItemType.Manual)
                {
                    found.SpecificValue = specificValue;
                    found.SpecificValueVisibility = Visibility.Visible;
                }
                else
                {
                    Amount = specificValue;
                    AmountVisibility = Visibility.Visible;
                }
            }
            return true;
        }

        public bool AllowLikeFilter { get; set; }

        public bool AllowRangeFilter { get; set; }

        public string Amount
        {
            get => this._Amount;
            set => _Amount = value;
        }

        public Visibility AmountVisibility { get; set; }

        /// <summary>
        /// First Manual row, or null when there is none or no list has been assigned.
        /// </summary>
        public SelectionListItem ManualItem => (_SelectionListItems != null) ? _SelectionListItems.FirstOrDefault(x => x.SpecialItemType == SpecialItemType.Manual) : null;

        public List<CompListItem> CompLevelList { get; set; }

        public int DefaultSelectedItem { get; set; }

        public string ErrorMessage { get; set; }

        public string EmptyTitle { get; set; }

        public string EmptySubtitle { get; set; }

        public Visibility HeaderButtonVisible { get; set; }

        public Visibility HeaderVisibility { get; set; }

        public int ListBoxTitleCount => SelectionListItems == null ? 0 : SelectionListItems.Count;

        /// <summary>
        /// True only for titles in visbleTitles and lists with more than three rows: with the
        /// ExtendedSalesDescription title, 4 rows gives true and 3 gives false.
        /// </summary>
        public bool ListBoxTitleVisible => !string.IsNullOrEmpty(ListBoxTitle) && visbleTitles.Contains(ListBoxTitle) && ListBoxTitleCount > 3;

        public bool TitleVisibility { get; set; }

        /// <summary>
        /// Reading MMSelectionListType refreshes the cache first, so this reflects the current
        /// checks. It returns null when nothing is excluded and the default row is checked
        /// (include_all). The setter discards its value.
        /// </summary>
        public List<string>? ItemsCurrentlySelected
        {
            get
            {
                switch (MMSelectionListType)
                {
                    case MMListSelectionType.Include:
                    case MMListSelectionType.CommaDelimitedIncludeDynamcSQLIn:
                        return _ItemsCurrentlySelected;
                    default:
                        return null;
                }
            }
            set
            {
            }
        }

        /// <summary>
        /// Same as ItemsCurrentlySelected but yields ItemValue, falling back to ItemText when the
        /// value is empty.
        /// </summary>
        public List<string>? ValuesCurrentlySelected
        {
            get
            {
                switch (MMSelectionListType)
                {
                    case MMListSelectionType.Include:
                    case MMListSelectionType.CommaDelimitedIncludeDynamcSQLIn:
                        return _ValuesCurrentlySelected;
                    default:

                        return null;
                }
            }
        }

        public List<string> ItemsToLoadNotInList { get; set; }

        public string LevelListShortNames
        {
            get => this._levelListShortNames;
            set => this._levelListShortNames = value;
        }

        public string ListBoxFieldName { get; set; }

        /// <summary>
        /// The main-table field this box lists, from ListBoxFieldName; Unknown when the name is no
        /// main-table field.
        /// </summary>
        public MainTableFieldTypeEnum SelectionBoxType =>
            Enum.TryParse(ListBoxFieldName, true, out MainTableFieldTypeEnum fieldType) ? fieldType : MainTableFieldTypeEnum.Unknown;

        /// <summary>True when the box lists one of the DRAVEZA taxonomy fields (a number or its description).</summary>
        public bool IsTaxonomyLevelBox => AlveTro.Common.Services.DravezaTaxonomy.DravezaTaxonomyIndex.TryGetField(ListBoxFieldName, out _);

        public string ListBoxTitle { get; set; }

        /// <summary>
        /// Every assignment runs SetupType, so setting the type also builds rows after
        /// construction.
        /// </summary>
        public MMListBoxType ListBoxType
        {
            get => this._ListBoxType;
            set
            {
                this._ListBoxType = value;
                this.SetupType();
            }
        }

        /// <summary>
        /// Recomputed from the rows on every read, so a value assigned through the setter is
        /// replaced at the next read. Any null (excluded) row wins: the caches hold only the
        /// excluded rows and the type is CommaDelimitedIncludeDynamcSQLIn. Otherwise the caches
        /// hold rows checked true, and the type is include_all when the default row is checked,
        /// else Include. Example: ALL at index 0 checked with no exclusions gives include_all.
        /// </summary>
        public MMListSelectionType MMSelectionListType
        {
            get
            {
                try
                {
                    if (SelectionListItems.Where<SelectionListItem>(x => !x.ItemChecked.HasValue).Count<SelectionListItem>() > 0)
                    {
                        _ItemsCurrentlySelected = SelectionListItems.Where<SelectionListItem>(x => !x.ItemChecked.HasValue).Select<SelectionListItem, string>(x => x.ItemText).ToList<string>();
                        _ValuesCurrentlySelected = SelectionListItems.Where<SelectionListItem>(x => !x.ItemChecked.HasValue).Select<SelectionListItem, string>(x => string.IsNullOrEmpty(x.ItemValue) ? x.ItemText : x.ItemValue).ToList<string>();
                        _MMSelectionListType = MMListSelectionType.CommaDelimitedIncludeDynamcSQLIn;
                    }
                    else
                    {
                        _ItemsCurrentlySelected = SelectionListItems.Where<SelectionListItem>(x =>
                        {
                            bool? itemChecked = x.ItemChecked;
                            return itemChecked.GetValueOrDefault() && itemChecked.HasValue;
                        }).Select<SelectionListItem, string>(x => x.ItemText).ToList<string>();
                        _ValuesCurrentlySelected = SelectionListItems.Where<SelectionListItem>(x =>
                        {
                            bool? itemChecked = x.ItemChecked;
                            return itemChecked.GetValueOrDefault() && itemChecked.HasValue;
                        }).Select<SelectionListItem, string>(x => string.IsNullOrEmpty(x.ItemValue) ? x.ItemText : x.ItemValue).ToList<string>();
                        // A DefaultSelectedItem outside the list counts as Include rather than
                        // being indexed.
                        if (DefaultSelectedItem >= 0 && DefaultSelectedItem < SelectionListItems.Count)
                        {
                            if (SelectionListItems[DefaultSelectedItem].ItemChecked.GetValueOrDefault())
                                _MMSelectionListType = MMListSelectionType.include_all;
                            else
                                _MMSelectionListType = MMListSelectionType.Include;
                        }
                        else
                            _MMSelectionListType = MMListSelectionType.Include;
                    }
                    return _MMSelectionListType;
                }
                catch (Exception ex)
                {
                    throw;
                }
            }
            set => _MMSelectionListType = value;
        }

        /// <summary>
        /// Each assignment replaces SelectionListItems with a fresh empty collection, so no ALL row
        /// is inserted, and then builds 201 rows for steps -100 to 100.
        /// </summary>
        public MMPlusMinusType PlusMinusType
        {
            get => this._PlusMinusType;
            set
            {
                this._PlusMinusType = value;
                this.SelectionListItems = new ObservableCollection<SelectionListItem>();
                string text = string.Empty;
                switch (this._PlusMinusType)
                {
                    case MMPlusMinusType.Percent:
                        text = "{0} {1}%";
                        // Only Percent turns AmountVisibility on; the other types leave it as it
                        // was.
                        AmountVisibility = Visibility.Visible;
                        break;
                    case MMPlusMinusType.Penny:
                        text = "{0} {1}¢";
                        break;
                    case MMPlusMinusType.Dollar:
                        // Dollar steps use the current culture's currency symbol and whole
                        // amounts: step 3 gives "Plus $3.00" under en-US.
                        text = "{0} " + NumberFormatInfo.CurrentInfo.CurrencySymbol + "{1}.00";
                        break;
                    case MMPlusMinusType.RoundingPoint:
                        text = "{0} {1} Rounding Points";
                        break;
                }
                // With the Percent format, -5 gives "Less -5%" (the sign is kept) and 5 gives
                // "Plus 5%". Step 0 gives the checked "+ or -" row, which lands at position 100
                // after the 100 negative rows.
                for (int index = -100; index <= 100; ++index)
                {
                    if (index < 0)
                        this.AddListBoxItem(false, string.Format(text, "Less", index));
                    else if (index == 0)
                        this.AddListBoxItem(true, "+ or -");
                    else if (index > 0)
                        this.AddListBoxItem(false, string.Format(text, "Plus", index));
                }
            }
        }

        public string? SelectedItemValue { get; set; }

        public bool SelectionAllowExclude { get; set; }

        public bool SelectionCanMultiple { get; set; }

        public SelectionListItem SelectionListItemSelected
        {
            get => this.selectionListItemSelected;
            // Selecting a disabled row in the StoreNumber box shows the license message, worded "1
            // Store" for a limit of 1 and "N Stores" otherwise.
            set
            {
                if (value != null && !value.ItemIsEnabled && this.ListBoxFieldName == "StoreNumber")
                    MessageBox.Show($"This store is loaded, but unavailable because the current AlveTro License includes {storeCountLimit} {(storeCountLimit == 1 ? "Store" : "Stores")}.\n\nPlease contact support to add additional licenses.", "Licensed Store Limit Exceeded", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }

        /// <summary>
        /// Inserts a *Wildcard* row directly after the ALL row, so ALL at 0 puts it at 1. It does
        /// nothing when there is no list or no ALL row, or when a wildcard row already exists.
        /// SelectItemsInList's Like: handling relies on this row.
        /// </summary>
        public void AddWildCard()
        {
            if (this._SelectionListItems == null)
                return;
            int index = this._SelectionListItems.ToList<SelectionListItem>().FindIndex(x => string.Equals(x.ItemText, "ALL", StringComparison.OrdinalIgnoreCase));
            if (index < 0)
                return;
            SelectionListItem selectionListItem = new SelectionListItem()
            {
                ItemChecked = new bool?(false),
                ItemDescription = "*Wildcard*",
                ItemText = "*Wildcard*",
                SpecialItemType = SpecialItemType.WildCard
            };
            if (this._SelectionListItems.Any<SelectionListItem>(x => x.ItemText == "*Wildcard*"))
                return;
            this._SelectionListItems.Insert(index + 1, selectionListItem);
        }

        /// <summary>
        /// Assigning a non-empty collection resets DefaultSelectedItem to 0 and inserts a checked
        /// ALL row at index 0 of that same collection. The row is visible and typed All only when
        /// ShowALLBox was set beforehand, otherwise it is hidden. Null is ignored and the old list
        /// kept; an empty collection is stored as is.
        /// </summary>
        public ObservableCollection<SelectionListItem> SelectionListItems
        {
            get => this._SelectionListItems;
            set
            {
                if (value == null)
                    return;
                this._SelectionListItems = value;
                if (value.Count <= 0)
                    return;
                this.DefaultSelectedItem = 0;
                if (this._ShowALLBox)
                    this._SelectionListItems.Insert(0, new SelectionListItem()
                    {
                        ItemChecked = new bool?(true),
                        ItemDescription = "ALL",
                        ItemText = "ALL",
                        SpecialItemType = SpecialItemType.All
                    });
                else
                    this._SelectionListItems.Insert(0, new SelectionListItem()
                    {
                        ItemChecked = new bool?(true),
                        ItemDescription = "ALL",
                        ItemText = "ALL",
                        ItemIsVisible = false
                    });
            }
        }

        public bool ShowALLBox
        {
            get => this._ShowALLBox;
            set => this._ShowALLBox = value;
        }

        public SelectionListItem? SingleSelectedItem { get; set; }

        public string SpecificValue { get; set; }

        public Visibility TitleVisibile { get; set; }
    }
}

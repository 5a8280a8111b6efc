/*
 * Describes a selection box configuration as a named set of tabs, each holding selection boxes,
 * tied to vendor ids and a GUID. DefaultSybefenView builds a fixed, non-editable configuration of
 * three tabs with 8, 5 and 5 boxes, all linked to one freshly generated GUID.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace AlveTro.Common.Models.DTO
{
    /// <summary>
    /// A plain data holder with public setters, and only the static factory below adds behavior.
    /// </summary>
    public class SelectionBoxConfigurationDTO
    {
        /// <summary>
        /// The string form of a GUID, which each tab repeats in its own
        /// SelectionBoxConfigurationGUID to point back at its configuration.
        /// </summary>
        public string SelectionBoxConfigurationGUID { get; set; }

        public string ConfigurationName { get; set; }

        public bool AllowEdit { get; set; }

        /// <summary>
        /// Vendor ids this configuration applies to, null unless assigned since there is no
        /// initializer.
        /// </summary>
        public List<int> Vendors { get; set; }

        /// <summary>
        /// Each tab carries its own box list, and no code here checks that a tab's GUID matches
        /// this configuration's.
        /// </summary>
        public List<SelectionBoxTabDTO> SelectionBoxTabs { get; set; }

        /// <summary>
        /// Defaults to 0, and DefaultSybefenView never sets it, nor the Sequence of any tab or box
        /// it builds.
        /// </summary>
        public int Sequence { get; set; }

        /// <summary>
        /// Both timestamps take local DateTime.Now at construction, so a new object carries its
        /// creation time until a setter or deserializer replaces the value.
        /// </summary>
        public DateTime CreateDate { get; set; } = DateTime.Now;

        public DateTime LastUpdate { get; set; } = DateTime.Now;

        /// <summary>
        /// Each call builds a new object graph with a new GUID, so two default views never share an
        /// id or list instances, and changes to one returned view do not reach another.
        /// </summary>
        public static SelectionBoxConfigurationDTO DefaultSybefenView()
        {
            // Generated once and reused for the configuration and all three tabs so their GUID
            // fields match.
            string guidValue = Guid.NewGuid().ToString();
            // Vendors holds only id 1, and AllowEdit is false on the configuration and on every
            // tab.
            return new SelectionBoxConfigurationDTO
            {
                AllowEdit = false,
                SelectionBoxConfigurationGUID = guidValue,
                ConfigurationName = "Contoso Default View",
                Vendors = new List<int>()
                {
                    1
                },
                SelectionBoxTabs = new List<SelectionBoxTabDTO>()
                {
                    new SelectionBoxTabDTO
                    {
                        // Boxes are told apart by field name and table name together, since "PG"
                        // appears twice, once under "Vendor" and once under "Store". The first tab
                        // uses only the Standard box type, while the other two mix Standard with
                        // price, cost, margin, on-hand and similar types. AlternateVendorNames
                        // stays null on every tab and box.
                        AllowEdit = false,
                        TabName = "Basic Selections",
                        SelectionBoxConfigurationGUID = guidValue,
                        SelectionBoxes = new List<SelectionBoxDTO>()
                        {
                            new SelectionBoxDTO { SelectionBoxType = SelectionBoxTypeEnum.Standard, SelectionBoxName = "Store Number", SelectionBoxFieldName = "Store", SelectionBoxTableName = "Store" },
                            new SelectionBoxDTO { SelectionBoxType = SelectionBoxTypeEnum.Standard, SelectionBoxName = "Department", SelectionBoxFieldName = "Store", SelectionBoxTableName = "Dept" },
                            new SelectionBoxDTO { SelectionBoxType = SelectionBoxTypeEnum.Standard, SelectionBoxName = "Class", SelectionBoxFieldName = "Store", SelectionBoxTableName = "Class" },
                            new SelectionBoxDTO { SelectionBoxType = SelectionBoxTypeEnum.Standard, SelectionBoxName = "Vendor Product Group", SelectionBoxFieldName = "Vendor", SelectionBoxTableName = "PG" },
                            new SelectionBoxDTO { SelectionBoxType = SelectionBoxTypeEnum.Standard, SelectionBoxName = "Vendor Number", SelectionBoxFieldName = "Vendor", SelectionBoxTableName = "VendorNumber" },
                            new SelectionBoxDTO { SelectionBoxType = SelectionBoxTypeEnum.Standard, SelectionBoxName = "Vendor Name", SelectionBoxFieldName = "Vendor", SelectionBoxTableName = "VendorName" },
                            new SelectionBoxDTO { SelectionBoxType = SelectionBoxTypeEnum.Standard, SelectionBoxName = "Store Velocity", SelectionBoxFieldName = "Store", SelectionBoxTableName = "VC" },
                            new SelectionBoxDTO { SelectionBoxType = SelectionBoxTypeEnum.Standard, SelectionBoxName = "Product Group", SelectionBoxFieldName = "Store", SelectionBoxTableName = "PG" }
                        }
                    },
                    new SelectionBoxTabDTO
                    {
                        AllowEdit = false,
                        TabName = "Price Selections",
                        SelectionBoxConfigurationGUID = guidValue,
                        SelectionBoxes = new List<SelectionBoxDTO>()
                        {
                            new SelectionBoxDTO { SelectionBoxType = SelectionBoxTypeEnum.CurrentPrice, SelectionBoxName = "Current Price", SelectionBoxFieldName = "Store", SelectionBoxTableName = "CurrentPrice" },
                            new SelectionBoxDTO { SelectionBoxType = SelectionBoxTypeEnum.FuturePrice, SelectionBoxName = "Future Price", SelectionBoxFieldName = "Store", SelectionBoxTableName = "FuturePrice" },
                            new SelectionBoxDTO { SelectionBoxType = SelectionBoxTypeEnum.StoreCost, SelectionBoxName = "Store Cost", SelectionBoxFieldName = "Store", SelectionBoxTableName = "Cost" },
                            new SelectionBoxDTO { SelectionBoxType = SelectionBoxTypeEnum.Standard, SelectionBoxName = "Pricing Strategy", SelectionBoxFieldName = "Store", SelectionBoxTableName = "Strategy" },
                            new SelectionBoxDTO { SelectionBoxType = SelectionBoxTypeEnum.CurrentMargin, SelectionBoxName = "Current Margin", SelectionBoxFieldName = "Store", SelectionBoxTableName = "CurrentMargin" }
                        }
                    },
                    new SelectionBoxTabDTO
                    {
                        AllowEdit = false,
                        TabName = "More Selections",
                        SelectionBoxConfigurationGUID = guidValue,
                        SelectionBoxes = new List<SelectionBoxDTO>()
                        {
                            new SelectionBoxDTO { SelectionBoxType = SelectionBoxTypeEnum.Standard, SelectionBoxName = "Location", SelectionBoxFieldName = "Store", SelectionBoxTableName = "LocationCode" },
                            new SelectionBoxDTO { SelectionBoxType = SelectionBoxTypeEnum.Last12, SelectionBoxName = "Last 12", SelectionBoxFieldName = "Store", SelectionBoxTableName = "Last12" },
                            new SelectionBoxDTO { SelectionBoxType = SelectionBoxTypeEnum.OnHand, SelectionBoxName = "Quantity On Hand", SelectionBoxFieldName = "Store", SelectionBoxTableName = "OnHand" },
                            new SelectionBoxDTO { SelectionBoxType = SelectionBoxTypeEnum.LastPriceChangeDate, SelectionBoxName = "Last Price Change", SelectionBoxFieldName = "Vendor", SelectionBoxTableName = "LastPriceChangeDate" },
                            new SelectionBoxDTO { SelectionBoxType = SelectionBoxTypeEnum.Impact, SelectionBoxName = "Impact", SelectionBoxFieldName = "Store", SelectionBoxTableName = "Impact" }
                        }
                    }
                }
            };
        }
    }
}

/*
 * Builds the built-in selection-box layouts, one per view type, each as a SelectionBoxView holding
 * named tabs of MainTableField entries. Load chooses a builder from a DefaultViewTypeEnum and
 * sends every unmatched type to MM. Each builder creates a new object graph on every call. A
 * caller can therefore add or remove fields on the result without changing what later calls
 * return. All four layouts are marked Visible and IsDefault and take their name from
 * SelectionBoxView.ViewNameFromType.
 */
using AlveTro.Common.Enums;


namespace AlveTro.Helper.Views
{
    /// <summary>
    /// Holds no state, so the builders can be called in any order and any number of times.
    /// </summary>
    public static class KnowSelectionBoxViews
    {
        /// <summary>
        /// Returns three tabs of 9, 7 and 7 fields, 23 in all. It is the only layout with
        /// Brand_Name, Item_Size and VAP_Margin.
        /// </summary>
        public static SelectionBoxView Sybefen()
        {
            // The name comes from SelectionBoxView.ViewNameFromType, giving "Sybefen Default
            // Selections", not the column view name.
            var ret = new SelectionBoxView
            {
                ViewName = SelectionBoxView.ViewNameFromType(DefaultViewTypeEnum.Sybefen),
                Visible = true,
                IsDefault = true,
                Tabs =
                [
                    new() {
                        // Each field is built from its enum, so its FieldName is the enum member
                        // name; for example, MainTableFieldTypeEnum.UPC is written out as "UPC".
                        // Neither tabs nor fields get a VisibleIndex here, so all keep 0, and list
                        // position is the only order these builders set.
                        TabName = "Basic Selections",
                        SelectionBoxTabFields =
                        [
                            new MainTableField(MainTableFieldTypeEnum.SYBEFEN_Cat22_Item_ID),
                            new MainTableField(MainTableFieldTypeEnum.SYBEFEN_Catalog_Item_ID),
                            new MainTableField(MainTableFieldTypeEnum.SYBEFEN_Catalog_Item_Number),
                            new MainTableField(MainTableFieldTypeEnum.UPC),
                            new MainTableField(MainTableFieldTypeEnum.Brand_Name),
                            new MainTableField(MainTableFieldTypeEnum.Item_Selling_Unit_Of_Measure),
                            new MainTableField(MainTableFieldTypeEnum.Item_Marketing_Title),
                            new MainTableField(MainTableFieldTypeEnum.Item_Description),
                            new MainTableField(MainTableFieldTypeEnum.Item_Size)
                        ]
                    },
                    new() {
                        TabName = "Price Selections",
                        SelectionBoxTabFields =
                        [
                            new MainTableField(MainTableFieldTypeEnum.Item_AMSRP),
                            new MainTableField(MainTableFieldTypeEnum.Item_EMSRP),
                            new MainTableField(MainTableFieldTypeEnum.Item_SRP),
                            new MainTableField(MainTableFieldTypeEnum.Profit_Pct_Pos),
                            new MainTableField(MainTableFieldTypeEnum.Acost_Profit_Pct),
                            new MainTableField(MainTableFieldTypeEnum.MM_Converted_Cost),
                            new MainTableField(MainTableFieldTypeEnum.Private_Label),
                        ]
                    },
                    new() {
                        TabName = "More Selections",
                        SelectionBoxTabFields =
                        [
                            new MainTableField(MainTableFieldTypeEnum.MM_Is_DC),
                            new MainTableField(MainTableFieldTypeEnum.Acost),
                            new MainTableField(MainTableFieldTypeEnum.MM_Net_Cost),
                            new MainTableField(MainTableFieldTypeEnum.MM_GIC_Category),
                            new MainTableField(MainTableFieldTypeEnum.MM_New_Cost),
                            new MainTableField(MainTableFieldTypeEnum.VAP_Margin),
                            new MainTableField(MainTableFieldTypeEnum.Item_Is_Unpriceable),
                        ]
                    },
                ]
            };
            return ret;
        }

        /// <summary>
        /// Returns four tabs of 7, 6, 6 and 4 fields, 23 in all. Private_Label sits in More
        /// Selections here, while Sybefen puts it in Price Selections. MM_MAP_Retail appears in no
        /// other layout.
        /// </summary>
        public static SelectionBoxView DRAVEZA()
        {
            var ret = new SelectionBoxView
            {
                ViewName = SelectionBoxView.ViewNameFromType(DefaultViewTypeEnum.DRAVEZA),
                Visible = true,
                IsDefault = true,
                Tabs =
                [
                    new() {
                        // DRAVEZA reuses the Sybefen item identifier fields and adds DIBS_MODEL_ID; it has
                        // four tabs where Sybefen has three, the fourth being taxonomy.
                        TabName = "Basic Selections",
                        SelectionBoxTabFields =
                        [
                            new MainTableField(MainTableFieldTypeEnum.SYBEFEN_Cat22_Item_ID),
                            new MainTableField(MainTableFieldTypeEnum.SYBEFEN_Catalog_Item_ID),
                            new MainTableField(MainTableFieldTypeEnum.SYBEFEN_Catalog_Item_Number),
                            new MainTableField(MainTableFieldTypeEnum.UPC),
                            new MainTableField(MainTableFieldTypeEnum.Item_Description),
                            new MainTableField(MainTableFieldTypeEnum.Item_Marketing_Title),
                            new MainTableField(MainTableFieldTypeEnum.DIBS_MODEL_ID)
                        ]
                    },
                    new() {
                        TabName = "Price Selections",
                        SelectionBoxTabFields =
                        [
                            new MainTableField(MainTableFieldTypeEnum.Item_AMSRP),
                            new MainTableField(MainTableFieldTypeEnum.Item_EMSRP),
                            new MainTableField(MainTableFieldTypeEnum.Item_SRP),
                            new MainTableField(MainTableFieldTypeEnum.MM_MAP_Retail),
                            new MainTableField(MainTableFieldTypeEnum.Profit_Pct_Pos),
                            new MainTableField(MainTableFieldTypeEnum.MM_Converted_Cost),
                        ]
                    },
                    new() {
                        TabName = "More Selections",
                        SelectionBoxTabFields =
                        [
                            new MainTableField(MainTableFieldTypeEnum.MM_Is_DC),
                            new MainTableField(MainTableFieldTypeEnum.Acost),
                            new MainTableField(MainTableFieldTypeEnum.MM_Net_Cost),
                            new MainTableField(MainTableFieldTypeEnum.MM_New_Cost),
                            new MainTableField(MainTableFieldTypeEnum.Item_Is_Unpriceable),
                            new MainTableField(MainTableFieldTypeEnum.Private_Label),
                        ]
                    },
                    new() {
                        TabName = "Taxonomy Selections",
                        SelectionBoxTabFields = [
                            new MainTableField(MainTableFieldTypeEnum.TOPLEVELTAXONOMY),
                            new MainTableField(MainTableFieldTypeEnum.PRODUCTTYPEMAINTAXONOMY),
                            new MainTableField(MainTableFieldTypeEnum.SUBTYPE1TAXONOMY),
                            new MainTableField(MainTableFieldTypeEnum.SUBTYPE2TAXONOMY),
                        ]
                    },
                ]
            };
            return ret;
        }

        /// <summary>
        /// Unlike DRAVEZA, this layout identifies items by DRAVEZA_Dataflex_Item_ID rather than the
        /// SYBEFEN identifiers. It places Taxonomy Selections second instead of last and moves
        /// Profit_Pct_Pos into Basic Selections. Its four tabs hold 5, 4, 6 and 5 fields, and
        /// MM_Specified_Retail appears only here.
        /// </summary>
        public static SelectionBoxView DRAVEZA_NoPos()
        {
            var ret = new SelectionBoxView
            {
                ViewName = SelectionBoxView.ViewNameFromType(DefaultViewTypeEnum.DRAVEZA_NoPos),
                Visible = true,
                IsDefault = true,
                Tabs =
                [
                    new() {
                        // The same tab names recur in every layout that has them, so a tab name
                        // alone does not tell which view the tab came from.
                        TabName = "Basic Selections",
                        SelectionBoxTabFields =
                        [
                            new MainTableField(MainTableFieldTypeEnum.DRAVEZA_Dataflex_Item_ID),
                            new MainTableField(MainTableFieldTypeEnum.Item_Marketing_Title),
                            new MainTableField(MainTableFieldTypeEnum.Item_Description),
                            new MainTableField(MainTableFieldTypeEnum.Profit_Pct_Pos),
                            new MainTableField(MainTableFieldTypeEnum.MM_GIC_Category)
                        ]
                    },
                    new() {
                        TabName = "Taxonomy Selections",
                        SelectionBoxTabFields =
                        [
                            new MainTableField(MainTableFieldTypeEnum.TOPLEVELTAXONOMY),
                            new MainTableField(MainTableFieldTypeEnum.PRODUCTTYPEMAINTAXONOMY),
                            new MainTableField(MainTableFieldTypeEnum.SUBTYPE1TAXONOMY),
                            new MainTableField(MainTableFieldTypeEnum.SUBTYPE2TAXONOMY),
                        ]
                    },
                    new() {
                        TabName = "Price Selections",
                        SelectionBoxTabFields =
                        [
                            new MainTableField(MainTableFieldTypeEnum.Item_AMSRP),
                            new MainTableField(MainTableFieldTypeEnum.Item_EMSRP),
                            new MainTableField(MainTableFieldTypeEnum.Item_SRP),
                            new MainTableField(MainTableFieldTypeEnum.Acost_Profit_Pct),
                            new MainTableField(MainTableFieldTypeEnum.MM_Converted_Cost),
                            new MainTableField(MainTableFieldTypeEnum.MM_New_Cost),
                        ]
                    },
                    new() {
                        TabName = "More Selections",
                        SelectionBoxTabFields =
                        [
                            new MainTableField(MainTableFieldTypeEnum.Acost),
                            new MainTableField(MainTableFieldTypeEnum.MM_Net_Cost),
                            new MainTableField(MainTableFieldTypeEnum.MM_Specified_Retail),
                            new MainTableField(MainTableFieldTypeEnum.Private_Label),
                            new MainTableField(MainTableFieldTypeEnum.Item_Is_Unpriceable),
                        ]
                    },
                ]
            };
            return ret;
        }

        /// <summary>
        /// Every view type other than Sybefen, DRAVEZA and DRAVEZA_NoPos falls back to the MM selections,
        /// SybefenBackAwayPriceRule and MileRio included.
        /// </summary>
        public static SelectionBoxView Load(DefaultViewTypeEnum viewTypeEnum)
        {
            // For example, Load(DefaultViewTypeEnum.MileRio) returns MM(), whose ViewName is "MM
            // Default Selections". The returned view is therefore named for MM, not for the
            // requested type, and a search for "MileRio Default Selections" will not find it.
            return viewTypeEnum switch
            {
                DefaultViewTypeEnum.Sybefen => Sybefen(),
                DefaultViewTypeEnum.DRAVEZA => DRAVEZA(),
                DefaultViewTypeEnum.DRAVEZA_NoPos => DRAVEZA_NoPos(),
                _ => MM()
            };
        }

        /// <summary>
        /// The smallest layout, with three tabs of 4, 3 and 4 fields. It is the only one with
        /// Item_Vendor_Number, and it has neither the Cat22 item id nor UPC.
        /// </summary>
        public static SelectionBoxView MM()
        {
            var ret = new SelectionBoxView
            {
                ViewName = SelectionBoxView.ViewNameFromType(DefaultViewTypeEnum.MM),
                Visible = true,
                IsDefault = true,
                Tabs =
                [
                    new() {
                        TabName = "Basic Selections",
                        SelectionBoxTabFields =
                        [
                            new MainTableField(MainTableFieldTypeEnum.SYBEFEN_Catalog_Item_ID),
                            new MainTableField(MainTableFieldTypeEnum.SYBEFEN_Catalog_Item_Number),
                            new MainTableField(MainTableFieldTypeEnum.Item_Vendor_Number),
                            new MainTableField(MainTableFieldTypeEnum.Item_Selling_Unit_Of_Measure)
                        ]
                    },
                    new() {
                        TabName = "Price Selections",
                        SelectionBoxTabFields =
                        [
                            new MainTableField(MainTableFieldTypeEnum.Item_AMSRP),
                            new MainTableField(MainTableFieldTypeEnum.Item_EMSRP),
                            new MainTableField(MainTableFieldTypeEnum.Item_SRP),
                        ]
                    },
                    new() {
                        TabName = "More Selections",
                        SelectionBoxTabFields =
                        [
                            new MainTableField(MainTableFieldTypeEnum.MM_Is_DC),
                            new MainTableField(MainTableFieldTypeEnum.Acost),
                            new MainTableField(MainTableFieldTypeEnum.MM_Net_Cost),
                            new MainTableField(MainTableFieldTypeEnum.MM_GIC_Category),
                        ]
                    },
                ]
            };
            return ret;
        }
    }
}

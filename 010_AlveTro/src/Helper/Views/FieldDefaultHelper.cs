/*
 * Supplies the default settings for each main-table column, keyed by MainTableFieldTypeEnum: a
 * starting width, whether and where the column appears in a default view, its long and short
 * header labels, a format string, and an SQL data type. Every method is static and keeps no state.
 * Each one is a switch over the column value, so the lookups are independent and may be called in
 * any order. Only the label lookup reads outside settings: it builds a standard label, then lets
 * the primary vendor type and the point-of-sale type overwrite it, in that order. View membership
 * and position come from ViewColumnService.
 */
using AlveTro.Common.Enums;
using AlveTro.Common.Models;
using AlveTro.Common.Services;
using AlveTro.Services;
using AlveTro.Services.ConfigurationServices;

namespace AlveTro.Helper.Views;

/// <summary>
/// Holds no fields, so every call depends only on its arguments and, for labels and views, on the
/// services it reads. A column with no case in a switch still gets a result: width 80, display
/// texts left as FieldNameMapping's construction leaves them, an empty format, and
/// SQlDataTypeEnum.Undefined. A new MainTableFieldTypeEnum member therefore needs no change here to
/// build, but it gets tailored defaults only where a case is added to each of the four switches.
/// </summary>
public static class FieldDefaultHelper
{
    /// <summary>
    /// Returns the starting width for a column by picking one case from the switch. Nothing is
    /// computed from content or settings, so a given column always gets the same number. Most cases
    /// use one of the named widths declared below, some use a literal, and a few add to or subtract
    /// from a named width. Example: Pg2 returns largeWidth + 20 = 95, Loc returns mediumWidth + 5 =
    /// 75, and a column with no case returns defaultWidth + 20 = 80. The unit is whatever the
    /// caller applies.
    /// </summary>
    public static double DefaultColumnDefaultWidth(MainTableFieldTypeEnum columnEnum)
    {
        // The named widths are locals, so they are shared values only inside this method. Changing
        // one moves every case that names it but not cases using a literal of equal value: raising
        // largeWidth from 75 to 85 would widen TD1 and the date columns and make Pg2 105, but TD2
        // to TD4 would stay at their literal 75. defaultWidth and smallWidth both start at 60 but
        // are separate, so a change to one does not move columns that use the other.
        double largeWidth = 75;
        double extraLargeWidth = 200;
        double mediumWidth = 70;
        double smallWidth = 60;
        double extraSmallWidth = 50;
        double defaultWidth = 60;
        // Every case, including default, assigns returnValue before break, which is what lets the
        // single return at the end compile; a case added without the assignment would leave the
        // local unassigned and the method would not build.
        double returnValue;
        switch (columnEnum)
        {
            // Id uses the literal 50 rather than extraSmallWidth. The two are equal now, but only
            // columns that name extraSmallWidth, such as Store, KVI and the Usr columns, follow a
            // change to it.
            case MainTableFieldTypeEnum.Id:
                returnValue = 50;
                break;
            case MainTableFieldTypeEnum.Store:
                returnValue = extraSmallWidth;
                break;
            case MainTableFieldTypeEnum.Sku:
                returnValue = mediumWidth;
                break;
            // Dpt through Vpg, six columns in a row, return the literal 65. That sits between
            // smallWidth and mediumWidth and follows neither if they change.
            case MainTableFieldTypeEnum.Dpt:
                returnValue = 65;
                break;
            case MainTableFieldTypeEnum.Vdpt:
                returnValue = 65;
                break;
            case MainTableFieldTypeEnum.Cls:
                returnValue = 65;
                break;
            case MainTableFieldTypeEnum.Vcls:
                returnValue = 65;
                break;
            case MainTableFieldTypeEnum.FLn:
                returnValue = 65;
                break;
            case MainTableFieldTypeEnum.Vpg:
                returnValue = 65;
                break;
            case MainTableFieldTypeEnum.Pg2:
                // Pg2 is derived: largeWidth + 20 gives 75 + 20 = 95 with the values above. Only
                // the 200 of extraLargeWidth (Des, ADs1, PSR) and the 100 of PSRH are wider.
                returnValue = largeWidth + 20;
                break;
            case MainTableFieldTypeEnum.VPrc:
                returnValue = smallWidth;
                break;
            // Aln returns the literal 70, which equals mediumWidth now but is not tied to it,
            // unlike Sku and V1st just around it.
            case MainTableFieldTypeEnum.Aln:
                returnValue = 70;
                break;
            case MainTableFieldTypeEnum.V1st:
                returnValue = mediumWidth;
                break;
            case MainTableFieldTypeEnum.ASku:
                returnValue = mediumWidth;
                break;
            case MainTableFieldTypeEnum.Des:
                returnValue = extraLargeWidth;
                break;
            case MainTableFieldTypeEnum.ADs1:
                returnValue = extraLargeWidth;
                break;
            case MainTableFieldTypeEnum.Loc:
                // Loc is derived as mediumWidth + 5, so 70 + 5 = 75. That is the same number as
                // largeWidth, but Loc moves with mediumWidth instead.
                returnValue = mediumWidth + 5;
                break;
            case MainTableFieldTypeEnum.Rtl:
                returnValue = mediumWidth;
                break;
            case MainTableFieldTypeEnum.Lv2:
                returnValue = mediumWidth;
                break;
            case MainTableFieldTypeEnum.Lv3:
                returnValue = mediumWidth;
                break;
            case MainTableFieldTypeEnum.Lv4:
                returnValue = mediumWidth;
                break;
            case MainTableFieldTypeEnum.Lv5:
                returnValue = mediumWidth;
                break;
            case MainTableFieldTypeEnum.Lv6:
                returnValue = mediumWidth;
                break;
            // Every column that DisplayFormat formats as a date ("d"), namely MSD, CDte, LUpd,
            // LPC, FDte, MAPU and Udt1 to Udt3, gets largeWidth here. Resizing the date columns
            // together therefore means changing largeWidth, which also moves TD1, LVC, LSC, CmpP
            // and the derived Pg2.
            case MainTableFieldTypeEnum.MSD:
                returnValue = largeWidth;
                break;
            case MainTableFieldTypeEnum.MSR:
                returnValue = mediumWidth;
                break;
            case MainTableFieldTypeEnum.MPR:
                returnValue = mediumWidth;
                break;
            case MainTableFieldTypeEnum.ARN:
                returnValue = mediumWidth;
                break;
            case MainTableFieldTypeEnum.KVI:
                returnValue = extraSmallWidth;
                break;
            case MainTableFieldTypeEnum.KVC:
                returnValue = extraSmallWidth;
                break;
            case MainTableFieldTypeEnum.ACon:
                returnValue = 50;
                break;
            case MainTableFieldTypeEnum.ANbr:
                returnValue = extraSmallWidth;
                break;
            case MainTableFieldTypeEnum.ASup:
                returnValue = extraSmallWidth;
                break;
            case MainTableFieldTypeEnum.AUlt:
                returnValue = extraSmallWidth;
                break;
            case MainTableFieldTypeEnum.MAP:
                returnValue = mediumWidth;
                break;
            case MainTableFieldTypeEnum.IMAP:
                returnValue = mediumWidth;
                break;
            case MainTableFieldTypeEnum.MAPU:
                returnValue = largeWidth;
                break;
            case MainTableFieldTypeEnum.VIC:
                returnValue = mediumWidth;
                break;
            case MainTableFieldTypeEnum.C3C:
                returnValue = mediumWidth;
                break;
            case MainTableFieldTypeEnum.P1C:
                returnValue = mediumWidth;
                break;
            case MainTableFieldTypeEnum.SR:
                returnValue = mediumWidth;
                break;
            case MainTableFieldTypeEnum.LP:
                returnValue = mediumWidth;
                break;
            case MainTableFieldTypeEnum.MC:
                returnValue = mediumWidth;
                break;
            case MainTableFieldTypeEnum.SCM:
                returnValue = smallWidth;
                break;
            case MainTableFieldTypeEnum.SVM:
                returnValue = smallWidth;
                break;
            case MainTableFieldTypeEnum.SPM:
                returnValue = smallWidth;
                break;
            // SI and SI2 return 6, the smallest width in this switch. Other very narrow results
            // are VendNo at 10, DBSC and AC at 15, AV at 20 and MfNm at 24. All are literals, so
            // none of them moves when the named widths change.
            case MainTableFieldTypeEnum.SI:
                returnValue = 6;
                break;
            case MainTableFieldTypeEnum.SI2:
                returnValue = 6;
                break;
            case MainTableFieldTypeEnum.DBSC:
                returnValue = 15;
                break;
            case MainTableFieldTypeEnum.Tx1:
                // Tx1 is derived as smallWidth - 10, which is 60 - 10 = 50, the same number Tx2 to
                // Tx4 get as a literal. Of the four, only Tx1 changes with smallWidth.
                returnValue = smallWidth-10;
                break;
            case MainTableFieldTypeEnum.Tx2:
                returnValue = 50;
                break;
            case MainTableFieldTypeEnum.Tx3:
                returnValue = 50;
                break;
            case MainTableFieldTypeEnum.Tx4:
                returnValue = 50;
                break;
            case MainTableFieldTypeEnum.TD1:
                returnValue = largeWidth;
                break;
            // TD2 to TD4 return the literal 75 while TD1 uses largeWidth, so the four match only
            // while largeWidth stays 75.
            case MainTableFieldTypeEnum.TD2:
                returnValue = 75;
                break;
            case MainTableFieldTypeEnum.TD3:
                returnValue = 75;
                break;
            case MainTableFieldTypeEnum.TD4:
                returnValue = 75;
                break;
            case MainTableFieldTypeEnum.CDte:
                returnValue = largeWidth;
                break;
            case MainTableFieldTypeEnum.LUpd:
                returnValue = largeWidth;
                break;
            case MainTableFieldTypeEnum.LPC:
                returnValue = largeWidth ;
                break;
            // CngCst returns 25. DisplayFormat gives it an empty format and SqlDataType marks it
            // Bool, like KVI and KVC, which are 50 here through extraSmallWidth.
            case MainTableFieldTypeEnum.CngCst:
                returnValue = 25;
                break;
            case MainTableFieldTypeEnum.FDte:
                returnValue = largeWidth;
                break;
            case MainTableFieldTypeEnum.SCst:
                returnValue = mediumWidth;
                break;
            case MainTableFieldTypeEnum.Cst:
                returnValue = mediumWidth;
                break;
            case MainTableFieldTypeEnum.VCst:
                returnValue = mediumWidth;
                break;
            case MainTableFieldTypeEnum.CPrc:
                returnValue = mediumWidth;
                break;
            case MainTableFieldTypeEnum.CMrg:
                returnValue = smallWidth;
                break;
            case MainTableFieldTypeEnum.FPrc:
                returnValue = mediumWidth;
                break;
            case MainTableFieldTypeEnum.FMrg:
                returnValue = smallWidth;
                break;
            // L12, IMP, OH and the H0 to H12 columns use defaultWidth, 60, directly. The default
            // branch below adds 20 to the same variable, so both groups move together if
            // defaultWidth changes.
            case MainTableFieldTypeEnum.L12:
                returnValue = defaultWidth;
                break;
            case MainTableFieldTypeEnum.IMP:
                returnValue = defaultWidth;
                break;
            case MainTableFieldTypeEnum.OH:
                returnValue = defaultWidth;
                break;
            case MainTableFieldTypeEnum.IChg:
                returnValue = 50;
                break;
            case MainTableFieldTypeEnum.sDSR:
                returnValue = 25;
                break;
            case MainTableFieldTypeEnum.VC:
                returnValue = 25;
                break;
            case MainTableFieldTypeEnum.AC:
                returnValue = 15;
                break;
            case MainTableFieldTypeEnum.DS1:
                returnValue = 50;
                break;
            case MainTableFieldTypeEnum.DS2:
                returnValue = 50;
                break;
            case MainTableFieldTypeEnum.DS3:
                returnValue = 50;
                break;
            case MainTableFieldTypeEnum.DS4:
                returnValue = 50;
                break;
            case MainTableFieldTypeEnum.PV:
                returnValue = 50;
                break;
            case MainTableFieldTypeEnum.VendNo:
                returnValue = 10;
                break;
            case MainTableFieldTypeEnum.VendNm:
                returnValue = 50;
                break;
            case MainTableFieldTypeEnum.MfNm:
                returnValue = 24;
                break;
            case MainTableFieldTypeEnum.HDLC:
                returnValue = 50;
                break;
            case MainTableFieldTypeEnum.PL:
                returnValue = 25;
                break;
            // Cmp1 to Cmp5 use mediumWidth. CmpA, which SqlDataType treats as String rather than
            // Money, gets the literal 50 instead.
            case MainTableFieldTypeEnum.Cmp1:
                returnValue = mediumWidth;
                break;
            case MainTableFieldTypeEnum.Cmp2:
                returnValue = mediumWidth;
                break;
            case MainTableFieldTypeEnum.Cmp3:
                returnValue = mediumWidth;
                break;
            case MainTableFieldTypeEnum.Cmp4:
                returnValue = mediumWidth;
                break;
            case MainTableFieldTypeEnum.Cmp5:
                returnValue = mediumWidth;
                break;
            case MainTableFieldTypeEnum.CmpA:
                returnValue = 50;
                break;
            case MainTableFieldTypeEnum.DOM:
                returnValue = 50;
                break;
            case MainTableFieldTypeEnum.RDOM:
                returnValue = 50;
                break;
            case MainTableFieldTypeEnum.PLV:
                returnValue = 50;
                break;
            case MainTableFieldTypeEnum.PLR:
                returnValue = 50;
                break;
            case MainTableFieldTypeEnum.TR:
                returnValue = mediumWidth;
                break;
            case MainTableFieldTypeEnum.CTR:
                returnValue = smallWidth;
                break;
            case MainTableFieldTypeEnum.FTR:
                returnValue = smallWidth;
                break;
            case MainTableFieldTypeEnum.H0:
                returnValue = defaultWidth;
                break;
            case MainTableFieldTypeEnum.H1:
                returnValue = defaultWidth;
                break;
            case MainTableFieldTypeEnum.H2:
                returnValue = defaultWidth;
                break;
            case MainTableFieldTypeEnum.H3:
                returnValue = defaultWidth;
                break;
            case MainTableFieldTypeEnum.H4:
                returnValue = defaultWidth;
                break;
            case MainTableFieldTypeEnum.H5:
                returnValue = defaultWidth;
                break;
            case MainTableFieldTypeEnum.H6:
                returnValue = defaultWidth;
                break;
            case MainTableFieldTypeEnum.H7:
                returnValue = defaultWidth;
                break;
            case MainTableFieldTypeEnum.H8:
                returnValue = defaultWidth;
                break;
            case MainTableFieldTypeEnum.H9:
                returnValue = defaultWidth;
                break;
            case MainTableFieldTypeEnum.H10:
                returnValue = defaultWidth;
                break;
            case MainTableFieldTypeEnum.H11:
                returnValue = defaultWidth;
                break;
            case MainTableFieldTypeEnum.H12:
                returnValue = defaultWidth;
                break;
            case MainTableFieldTypeEnum.CompMm:
                returnValue = 50;
                break;
            case MainTableFieldTypeEnum.LVC:
                returnValue = largeWidth;
                break;
            case MainTableFieldTypeEnum.LSC:
                returnValue = largeWidth;
                break;
            case MainTableFieldTypeEnum.AVnm:
                returnValue = 50;
                break;
            case MainTableFieldTypeEnum.OM:
                returnValue = 50;
                break;
            case MainTableFieldTypeEnum.Omsk:
                returnValue = 50;
                break;
            // PSR gets extraLargeWidth, 200, the same as Des and ADs1, while PSRH gets the literal
            // 100. A point-of-sale branch in DefaultFieldMapping can relabel PSR, but its width
            // here stays 200 because this method reads no settings.
            case MainTableFieldTypeEnum.PSR:
                returnValue = extraLargeWidth;
                break;
            case MainTableFieldTypeEnum.PSRH:
                returnValue = 100;
                break;
            // The seventeen ...Var columns and CPFPDif all use smallWidth, 60. The width is the
            // same for all of them even though DisplayFormat shows CPFPDif as currency ("c2") and
            // the others as percentages ("p1").
            case MainTableFieldTypeEnum.CPARVar:
                returnValue = smallWidth;
                break;
            case MainTableFieldTypeEnum.FPARVar:
                returnValue = smallWidth;
                break;
            case MainTableFieldTypeEnum.CPFPVar:
                returnValue = smallWidth;
                break;
            case MainTableFieldTypeEnum.CPFPDif:
                returnValue = smallWidth;
                break;
            case MainTableFieldTypeEnum.CPL1Var:
                returnValue = smallWidth;
                break;
            case MainTableFieldTypeEnum.FPL1Var:
                returnValue = smallWidth;
                break;
            case MainTableFieldTypeEnum.CPL2Var:
                returnValue = smallWidth;
                break;
            case MainTableFieldTypeEnum.FPL2Var:
                returnValue = smallWidth;
                break;
            case MainTableFieldTypeEnum.C1CPVar:
                returnValue = smallWidth;
                break;
            case MainTableFieldTypeEnum.C1FPVar:
                returnValue = smallWidth;
                break;
            case MainTableFieldTypeEnum.C2CPVar:
                returnValue = smallWidth;
                break;
            case MainTableFieldTypeEnum.C2FPVar:
                returnValue = smallWidth;
                break;
            case MainTableFieldTypeEnum.C3CPVar:
                returnValue = smallWidth;
                break;
            case MainTableFieldTypeEnum.C3FPVar:
                returnValue = smallWidth;
                break;
            case MainTableFieldTypeEnum.C4CPVar:
                returnValue = smallWidth;
                break;
            case MainTableFieldTypeEnum.C4FPVar:
                returnValue = smallWidth;
                break;
            case MainTableFieldTypeEnum.C5CPVar:
                returnValue = smallWidth;
                break;
            case MainTableFieldTypeEnum.C5FPVar:
                returnValue = smallWidth;
                break;
            case MainTableFieldTypeEnum.Usr1:
                returnValue = extraSmallWidth;
                break;
            case MainTableFieldTypeEnum.Usr2:
                returnValue = extraSmallWidth;
                break;
            case MainTableFieldTypeEnum.Usr3:
                returnValue = extraSmallWidth;
                break;
            case MainTableFieldTypeEnum.Usr4:
                returnValue = extraSmallWidth;
                break;
            case MainTableFieldTypeEnum.Usr5:
                returnValue = extraSmallWidth;
                break;
            case MainTableFieldTypeEnum.UsrM:
                returnValue = extraSmallWidth;
                break;
            case MainTableFieldTypeEnum.UsrS:
                returnValue = extraSmallWidth;
                break;
            case MainTableFieldTypeEnum.UsrO:
                returnValue = extraSmallWidth;
                break;
            case MainTableFieldTypeEnum.UsrP:
                returnValue = extraSmallWidth;
                break;
            // CM returns the literal 84. CM is a member of its own, separate from CompMm, which is
            // 50 here. DefaultFieldMapping gives CompMm the short label "CM" but has no label case
            // for CM, so CM carries only its FieldName "CM".
            case MainTableFieldTypeEnum.CM:
                returnValue = 84;
                break;
            case MainTableFieldTypeEnum.PI:
                returnValue = mediumWidth;
                break;
            case MainTableFieldTypeEnum.CmpP:
                returnValue = largeWidth;
                break;
            // CmpB returns 25 and CI returns 30. With CmpP at largeWidth, these three and Id are
            // the only columns SqlDataType marks Int.
            case MainTableFieldTypeEnum.CmpB:
                returnValue = 25;
                break;
            case MainTableFieldTypeEnum.CI:
                returnValue = 30;
                break;
            case MainTableFieldTypeEnum.AV:
                returnValue = 20;
                break;
            case MainTableFieldTypeEnum.UsrE1:
                returnValue = extraSmallWidth;
                break;
            case MainTableFieldTypeEnum.UsrE2:
                returnValue = extraSmallWidth;
                break;
            case MainTableFieldTypeEnum.UsrE3:
                returnValue = extraSmallWidth;
                break;
            case MainTableFieldTypeEnum.UsrE4:
                returnValue = extraSmallWidth;
                break;
            case MainTableFieldTypeEnum.UsrE5:
                returnValue = extraSmallWidth;
                break;
            case MainTableFieldTypeEnum.ZRtl:
                returnValue = mediumWidth;
                break;
            case MainTableFieldTypeEnum.ZLv2:
                returnValue = mediumWidth;
                break;
            case MainTableFieldTypeEnum.ZLv3:
                returnValue = mediumWidth;
                break;
            case MainTableFieldTypeEnum.ZLv4:
                returnValue = mediumWidth;
                break;
            case MainTableFieldTypeEnum.ZLv5:
                returnValue = mediumWidth;
                break;
            case MainTableFieldTypeEnum.ZLv6:
                returnValue = mediumWidth;
                break;
            // Cm1 gets 50 and Cm2 gets 25. Both are String in SqlDataType, and neither has a label
            // case in DefaultFieldMapping.
            case MainTableFieldTypeEnum.Cm1:
                returnValue = 50;
                break;
            case MainTableFieldTypeEnum.Cm2:
                returnValue = 25;
                break;
            case MainTableFieldTypeEnum.HDL:
                returnValue = 25;
                break;
            case MainTableFieldTypeEnum.SG:
                returnValue = 25;
                break;
            case MainTableFieldTypeEnum.Udt1:
                returnValue = largeWidth;
                break;
            case MainTableFieldTypeEnum.Udt2:
                returnValue = largeWidth;
                break;
            case MainTableFieldTypeEnum.Udt3:
                returnValue = largeWidth;
                break;
            
            // Any member not named above lands here and gets defaultWidth + 20, that is 60 + 20 =
            // 80. Among the members this class names elsewhere, that covers UPC, AvgCost, GMROI,
            // InvValue and Weight. They have labels and, except UPC, display formats, but no width
            // case.
            default:
                returnValue = defaultWidth + 20;
                break;
        }

        return returnValue;
    }

    /// <summary>
    /// Reports whether a column belongs to a default view by asking ViewColumnService for that
    /// view's column list and testing membership. The method keeps no copy of the list, so each
    /// call asks the service again. The answer depends only on that list, not on the widths or
    /// labels in this class. For the same list it agrees with DefaultColumnVisibleIndex: this is
    /// true exactly when that method returns a position of zero or more.
    /// </summary>
    public static bool DefaultColumnViewIsVisible(MainTableFieldTypeEnum columnEnum,
        DefaultViewTypeEnum columnViewType)
    {
        return ViewColumnService.GetColumnsForView(columnViewType).Contains(columnEnum);
    }

    /// <summary>
    /// Returns the column's position in the view's list from ViewColumnService, counted from zero,
    /// so the first listed column gives 0. Under the usual IndexOf contract, a column absent from
    /// the view gives -1, which callers must treat as hidden rather than as a position. If the list
    /// held the same column twice, only the first position is returned.
    /// </summary>
    public static int DefaultColumnVisibleIndex(MainTableFieldTypeEnum columnEnum,
        DefaultViewTypeEnum columnViewType)
    {
        return ViewColumnService.GetColumnsForView(columnViewType).IndexOf(columnEnum);
    }

    /// <summary>
    /// Builds the header labels for one column in three layers, each able to overwrite the one
    /// before: a standard label chosen by column, then a vendor label chosen by PrimaryVendorType,
    /// then a point-of-sale label chosen by PointOfSaleSystem. The last layer that names the column
    /// wins. The settings service must not be null, since the vendor switch reads PrimaryVendorType
    /// on every call. Example: Usr1 first becomes "User Code 1"/"Usr1". No vendor block names Usr1,
    /// so it stays that way unless a point-of-sale branch renames it.
    /// </summary>
    public static FieldNameMapping DefaultFieldMapping(MainTableFieldTypeEnum columnEnum, ApplicationSettingsService applicationSettingsService) 
    {
        // FieldName is the member name as ToString gives it, for example "Lv2" for
        // MainTableFieldTypeEnum.Lv2, and no later step changes it; only the two display texts
        // vary with settings. A numeric value matching no named member would give its number as
        // text.
        FieldNameMapping returnFieldMapping = new FieldNameMapping()
        {
            FieldName = columnEnum.ToString(),
        };

        //Standard Fields
        switch (columnEnum)
        {
            // Standard labels apply for every vendor type. Id, Pg2, VPrc, Aln, V1st, CngCst, FDte,
            // CM, PI, CmpP, CmpB, CI, AV, Cm1 and Cm2 have no case here, and no later branch names
            // them either. Their DisplayText and DisplayTextShort stay as FieldNameMapping's
            // construction leaves them, since only FieldName is set above. Case order has no
            // effect; Dpt, for instance, appears far below Vdpt.
            case MainTableFieldTypeEnum.Vdpt:
                returnFieldMapping.DisplayText = "Vendor Department";
                returnFieldMapping.DisplayTextShort = "Dept2";
                break;
            case MainTableFieldTypeEnum.Cls:
                returnFieldMapping.DisplayText = "Class";
                returnFieldMapping.DisplayTextShort = "Cls";
                break;
            case MainTableFieldTypeEnum.Vcls:
                returnFieldMapping.DisplayText = "Vendor Class";
                returnFieldMapping.DisplayTextShort = "Cls2";
                break;
            case MainTableFieldTypeEnum.FLn:
                returnFieldMapping.DisplayText = "Fineline";
                returnFieldMapping.DisplayTextShort = "FnLn";
                break;

            case MainTableFieldTypeEnum.ASku:
                returnFieldMapping.DisplayText = "Alternate SKU";
                returnFieldMapping.DisplayTextShort = "ASKU";
                break;
            case MainTableFieldTypeEnum.ADs1:
                returnFieldMapping.DisplayText = "Alternate Description";
                returnFieldMapping.DisplayTextShort = "ADsc";
                break;
            case MainTableFieldTypeEnum.Rtl:
                returnFieldMapping.DisplayText = "Retail";
                returnFieldMapping.DisplayTextShort = "Retl";
                break;
            // Lv2 to Lv6 are labelled one lower than their names: Lv2 shows "Level 1"/"Lvl1" and
            // Lv6 shows "Level 5"/"Lvl5". ZLv2 to ZLv6 further down follow the same shift, and the
            // vendor blocks keep it when they rename these columns.
            case MainTableFieldTypeEnum.Lv2:
                returnFieldMapping.DisplayText = "Level 1";
                returnFieldMapping.DisplayTextShort = "Lvl1";
                break;
            case MainTableFieldTypeEnum.Lv3:
                returnFieldMapping.DisplayText = "Level 2";
                returnFieldMapping.DisplayTextShort = "Lvl2";
                break;

            case MainTableFieldTypeEnum.Lv4:
                returnFieldMapping.DisplayText = "Level 3";
                returnFieldMapping.DisplayTextShort = "Lvl3";
                break;
            case MainTableFieldTypeEnum.Lv5:
                returnFieldMapping.DisplayText = "Level 4";
                returnFieldMapping.DisplayTextShort = "Lvl4";
                break;
            case MainTableFieldTypeEnum.Lv6:
                returnFieldMapping.DisplayText = "Level 5";
                returnFieldMapping.DisplayTextShort = "Lvl5";
                break;
            // The three MSU columns pair a date, MSD, with two other values, MSR and MPR.
            // DisplayFormat and SqlDataType follow the same split: "d" and Date for MSD, "c2" and
            // Money for the other two.
            case MainTableFieldTypeEnum.MSD:
                returnFieldMapping.DisplayText = "MSU Change Date";
                returnFieldMapping.DisplayTextShort = "MSCD";
                break;
            case MainTableFieldTypeEnum.MSR:
                returnFieldMapping.DisplayText = "MSU Retail";
                returnFieldMapping.DisplayTextShort = "MSUR";
                break;
            case MainTableFieldTypeEnum.MPR:
                returnFieldMapping.DisplayText = "MSU Retail Prior";
                returnFieldMapping.DisplayTextShort = "MSRP";
                break;
            // ARN, ACon, ANbr, ASup and AUlt get fixed vendor-named labels in this standard
            // switch, so they read the same whatever PrimaryVendorType is. None of the vendor
            // blocks below names them.
            case MainTableFieldTypeEnum.ARN:
                returnFieldMapping.DisplayText = "Sybefen Retail New";
                returnFieldMapping.DisplayTextShort = "AcRN";
                break;
            case MainTableFieldTypeEnum.KVI:
                returnFieldMapping.DisplayText = "KVI Sku";
                returnFieldMapping.DisplayTextShort = "KVI";
                break;
            case MainTableFieldTypeEnum.KVC:
                returnFieldMapping.DisplayText = "KVC Sku";
                returnFieldMapping.DisplayTextShort = "KVC";
                break;
            case MainTableFieldTypeEnum.ACon:
                returnFieldMapping.DisplayText = "Sybefen Conv";
                returnFieldMapping.DisplayTextShort = "ACnv";
                break;
            case MainTableFieldTypeEnum.ANbr:
                returnFieldMapping.DisplayText = "Sybefen Nbr";
                returnFieldMapping.DisplayTextShort = "ANbr";
                break;
            case MainTableFieldTypeEnum.ASup:
                returnFieldMapping.DisplayText = "Sybefen Sup";
                returnFieldMapping.DisplayTextShort = "ASup";
                break;
            case MainTableFieldTypeEnum.AUlt:
                returnFieldMapping.DisplayText = "Sybefen Ult";
                returnFieldMapping.DisplayTextShort = "AUlt";
                break;
            
            case MainTableFieldTypeEnum.MAP:
                returnFieldMapping.DisplayText = "MAP Price";
                returnFieldMapping.DisplayTextShort = "MAP";
                break;
            case MainTableFieldTypeEnum.IMAP:
                returnFieldMapping.DisplayText = "IMAP Price";
                returnFieldMapping.DisplayTextShort = "IMAP";
                break;
            case MainTableFieldTypeEnum.MAPU:
                returnFieldMapping.DisplayText = "MAP Last Update";
                returnFieldMapping.DisplayTextShort = "MAPU";
                break;
            case MainTableFieldTypeEnum.C3C:
                returnFieldMapping.DisplayText = "Classic Cost";
                returnFieldMapping.DisplayTextShort = "C3C";
                break;
            // VIC's short label is "V1C", which differs from its member name, while C3C and P1C
            // use their names. All three are Money and shown with "c2".
            case MainTableFieldTypeEnum.VIC:
                returnFieldMapping.DisplayText = "Vision Cost";
                returnFieldMapping.DisplayTextShort = "V1C";
                break;
            case MainTableFieldTypeEnum.P1C:
                returnFieldMapping.DisplayText = "PAR Cost";
                returnFieldMapping.DisplayTextShort = "P1C";
                break;
            case MainTableFieldTypeEnum.SR:
                returnFieldMapping.DisplayText = "Suggested Retail";
                returnFieldMapping.DisplayTextShort = "SR";
                break;
            case MainTableFieldTypeEnum.LP:
                returnFieldMapping.DisplayText = "List Price";
                returnFieldMapping.DisplayTextShort = "LP";
                break;
            case MainTableFieldTypeEnum.MC:
                returnFieldMapping.DisplayText = "MFG Cost";
                returnFieldMapping.DisplayTextShort = "MC";
                break;
            // The suggested margin columns SCM, SVM and SPM are formatted as currency ("c2") in
            // DisplayFormat. CMrg and FMrg are formatted as percentages ("p1"), so the word Margin
            // in a label is not what picks the format.
            case MainTableFieldTypeEnum.SCM:
                returnFieldMapping.DisplayText = "Suggested Classic Margin";
                returnFieldMapping.DisplayTextShort = "SCM";
                break;
            case MainTableFieldTypeEnum.SVM:
                returnFieldMapping.DisplayText = "Suggested Vision Margin";
                returnFieldMapping.DisplayTextShort = "SVM";
                break;
            case MainTableFieldTypeEnum.SPM:
                returnFieldMapping.DisplayText = "Suggested PAR Margin";
                returnFieldMapping.DisplayTextShort = "SPM";
                break;
            case MainTableFieldTypeEnum.SI:
                returnFieldMapping.DisplayText = "Substitute Item";
                returnFieldMapping.DisplayTextShort = "SI";
                break;
            case MainTableFieldTypeEnum.SI2:
                returnFieldMapping.DisplayText = "Substitute Item 2";
                returnFieldMapping.DisplayTextShort = "SI2";
                break;
            case MainTableFieldTypeEnum.DBSC:
                returnFieldMapping.DisplayText = "Status Code";
                returnFieldMapping.DisplayTextShort = "DBSC";
                break;
            case MainTableFieldTypeEnum.Tx1:
                returnFieldMapping.DisplayText = "Taxonomy 1";
                returnFieldMapping.DisplayTextShort = "Tx1";
                break;
            case MainTableFieldTypeEnum.Tx2:
                returnFieldMapping.DisplayText = "Taxonomy 2";
                returnFieldMapping.DisplayTextShort = "Tx2";
                break;
            case MainTableFieldTypeEnum.Tx3:
                returnFieldMapping.DisplayText = "Taxonomy 3";
                returnFieldMapping.DisplayTextShort = "Tx3";
                break;
            case MainTableFieldTypeEnum.Tx4:
                returnFieldMapping.DisplayText = "Taxonomy 4";
                returnFieldMapping.DisplayTextShort = "Tx4";
                break;
            case MainTableFieldTypeEnum.TD1:
                returnFieldMapping.DisplayText = "Taxonomy Description 1";
                returnFieldMapping.DisplayTextShort = "TD1";
                break;
            case MainTableFieldTypeEnum.TD2:
                returnFieldMapping.DisplayText = "Taxonomy Description 2";
                returnFieldMapping.DisplayTextShort = "TD2";
                break;
            case MainTableFieldTypeEnum.TD3:
                returnFieldMapping.DisplayText = "Taxonomy Description 3";
                returnFieldMapping.DisplayTextShort = "TD3";
                break;
            case MainTableFieldTypeEnum.TD4:
                returnFieldMapping.DisplayText = "Taxonomy Description 4";
                returnFieldMapping.DisplayTextShort = "TD4";
                break;
            // CDte, LUpd and LPC are the date columns labelled in this stretch. FDte, a date
            // column in the format and SQL switches, has no label case, so only its FieldName
            // "FDte" is set.
            case MainTableFieldTypeEnum.CDte:
                returnFieldMapping.DisplayText = "Create Date";
                returnFieldMapping.DisplayTextShort = "CDte";
                break;
            case MainTableFieldTypeEnum.LUpd:
                returnFieldMapping.DisplayText = "Last Update";
                returnFieldMapping.DisplayTextShort = "LUpd";
                break;
            case MainTableFieldTypeEnum.LPC:
                returnFieldMapping.DisplayText = "Last Price Change";
                returnFieldMapping.DisplayTextShort = "LPC";
                break;
            case MainTableFieldTypeEnum.SCst:
                returnFieldMapping.DisplayText = "Store Cost";
                returnFieldMapping.DisplayTextShort = "SCst";
                break;
            case MainTableFieldTypeEnum.VCst:
                returnFieldMapping.DisplayText = "Vendor Cost";
                returnFieldMapping.DisplayTextShort = "VCst";
                break;
            case MainTableFieldTypeEnum.CPrc:
                returnFieldMapping.DisplayText = "Current Price";
                returnFieldMapping.DisplayTextShort = "CPrc";
                break;
            // CMrg and FMrg are labelled as margins. DisplayFormat shows both as percentages with
            // one decimal, and SqlDataType stores both as Money.
            case MainTableFieldTypeEnum.CMrg:
                returnFieldMapping.DisplayText = "Current Margin";
                returnFieldMapping.DisplayTextShort = "CMrg";
                break;
            case MainTableFieldTypeEnum.FPrc:
                returnFieldMapping.DisplayText = "Future Price";
                returnFieldMapping.DisplayTextShort = "FPrc";
                break;
            case MainTableFieldTypeEnum.FMrg:
                returnFieldMapping.DisplayText = "Future Margin";
                returnFieldMapping.DisplayTextShort = "FMrg";
                break;
            case MainTableFieldTypeEnum.L12:
                returnFieldMapping.DisplayText = "Last 12";
                returnFieldMapping.DisplayTextShort = "L12";
                break;
            case MainTableFieldTypeEnum.IMP:
                returnFieldMapping.DisplayText = "Impact";
                returnFieldMapping.DisplayTextShort = "Imp";
                break;
            case MainTableFieldTypeEnum.OH:
                returnFieldMapping.DisplayText = "On Hand";
                returnFieldMapping.DisplayTextShort = "OH";
                break;
            case MainTableFieldTypeEnum.IChg:
                returnFieldMapping.DisplayText = "Inventory Change";
                returnFieldMapping.DisplayTextShort = "IChg";
                break;
            // sDSR is labelled "Store Velocity" with the short text "sVC", which does not repeat
            // its member name. VC below is "Velocity Code"; the first three vendor blocks give it
            // the short label "VelCde" in place of "VC".
            case MainTableFieldTypeEnum.sDSR:
                returnFieldMapping.DisplayText = "Store Velocity";
                returnFieldMapping.DisplayTextShort = "sVC";
                break;
            case MainTableFieldTypeEnum.VC:
                returnFieldMapping.DisplayText = "Velocity Code";
                returnFieldMapping.DisplayTextShort = "VC";
                break;

            case MainTableFieldTypeEnum.AC:
                // The AC label depends on the primary vendor's catalog rather than on the column
                // alone. The same stored column shows as "Awareness Code" / "AC" for catalogs that
                // use the Draveza catalog, and as "Pricing Strategy" / "PS" for all others. The vendor
                // switch below does not override AC, so this choice is final unless a
                // point-of-sale branch later names AC.
                if (applicationSettingsService.PrimaryVendorType.UsesDravezaCatalog())
                {
                    returnFieldMapping.DisplayText = "Awareness Code";
                    returnFieldMapping.DisplayTextShort = "AC";
                }
                else
                {
                    returnFieldMapping.DisplayText = "Pricing Strategy";
                    returnFieldMapping.DisplayTextShort = "PS";
                }

                break;
            case MainTableFieldTypeEnum.DS1:
                returnFieldMapping.DisplayText = "Discovery C";
                returnFieldMapping.DisplayTextShort = "DscC";
                break;
            case MainTableFieldTypeEnum.DS2:
                returnFieldMapping.DisplayText = "Discovery N";
                returnFieldMapping.DisplayTextShort = "DscN";
                break;
            case MainTableFieldTypeEnum.DS3:
                returnFieldMapping.DisplayText = "Discovery S";
                returnFieldMapping.DisplayTextShort = "DscS";
                break;
            case MainTableFieldTypeEnum.DS4:
                returnFieldMapping.DisplayText = "Discovery U";
                returnFieldMapping.DisplayTextShort = "DscU";
                break;
            case MainTableFieldTypeEnum.PV:
                returnFieldMapping.DisplayText = "Prime Vendor";
                returnFieldMapping.DisplayTextShort = "PV";
                break;
            // VendNo and VendNm are both String. VendNo is labelled "Vendor Number"/"VNum", and
            // DefaultColumnDefaultWidth gives it the narrow literal width 10.
            case MainTableFieldTypeEnum.VendNo:
                returnFieldMapping.DisplayText = "Vendor Number";
                returnFieldMapping.DisplayTextShort = "VNum";
                break;
            case MainTableFieldTypeEnum.VendNm:
                returnFieldMapping.DisplayText = "Vendor Name";
                returnFieldMapping.DisplayTextShort = "VNam";
                break;
            case MainTableFieldTypeEnum.MfNm:
                returnFieldMapping.DisplayText = "Manufacturer Number";
                returnFieldMapping.DisplayTextShort = "MfNm";
                break;
            case MainTableFieldTypeEnum.HDLC:
                returnFieldMapping.DisplayText = "HDL Change";
                returnFieldMapping.DisplayTextShort = "HDLC";
                break;
            case MainTableFieldTypeEnum.PL:
                returnFieldMapping.DisplayText = "Private Label";
                returnFieldMapping.DisplayTextShort = "PL";
                break;
            // Cmp1 to Cmp5 and CmpA follow one "Competitor N" pattern. CmpP and CmpB have no label
            // case and keep only their FieldName.
            case MainTableFieldTypeEnum.Cmp1:
                returnFieldMapping.DisplayText = "Competitor 1";
                returnFieldMapping.DisplayTextShort = "Cmp1";
                break;
            case MainTableFieldTypeEnum.Cmp2:
                returnFieldMapping.DisplayText = "Competitor 2";
                returnFieldMapping.DisplayTextShort = "Cmp2";
                break;
            case MainTableFieldTypeEnum.Cmp3:
                returnFieldMapping.DisplayText = "Competitor 3";
                returnFieldMapping.DisplayTextShort = "Cmp3";
                break;
            case MainTableFieldTypeEnum.Cmp4:
                returnFieldMapping.DisplayText = "Competitor 4";
                returnFieldMapping.DisplayTextShort = "Cmp4";
                break;
            case MainTableFieldTypeEnum.Cmp5:
                returnFieldMapping.DisplayText = "Competitor 5";
                returnFieldMapping.DisplayTextShort = "Cmp5";
                break;
            case MainTableFieldTypeEnum.CmpA:
                returnFieldMapping.DisplayText = "Competitor A";
                returnFieldMapping.DisplayTextShort = "CmpA";
                break;
            case MainTableFieldTypeEnum.TR:
                returnFieldMapping.DisplayText = "Tax Rate";
                returnFieldMapping.DisplayTextShort = "TR";
                break;
            case MainTableFieldTypeEnum.CTR:
                returnFieldMapping.DisplayText = "Something Tax Rate";
                returnFieldMapping.DisplayTextShort = "CTR";
                break;
            case MainTableFieldTypeEnum.FTR:
                returnFieldMapping.DisplayText = "Something Tax Rate";
                returnFieldMapping.DisplayTextShort = "FTR";
                break;
            // History labels run from "History 0" to "History 12", thirteen columns, each keeping
            // its own number with no shift like the Lv columns. All are stored as Money and shown
            // with "n2".
            case MainTableFieldTypeEnum.H0:
                returnFieldMapping.DisplayText = "History 0";
                returnFieldMapping.DisplayTextShort = "H0";
                break;
            case MainTableFieldTypeEnum.H1:
                returnFieldMapping.DisplayText = "History 1";
                returnFieldMapping.DisplayTextShort = "H1";
                break;
            case MainTableFieldTypeEnum.H2:
                returnFieldMapping.DisplayText = "History 2";
                returnFieldMapping.DisplayTextShort = "H2";
                break;
            case MainTableFieldTypeEnum.H3:
                returnFieldMapping.DisplayText = "History 3";
                returnFieldMapping.DisplayTextShort = "H3";
                break;
            case MainTableFieldTypeEnum.H4:
                returnFieldMapping.DisplayText = "History 4";
                returnFieldMapping.DisplayTextShort = "H4";
                break;
            case MainTableFieldTypeEnum.H5:
                returnFieldMapping.DisplayText = "History 5";
                returnFieldMapping.DisplayTextShort = "H5";
                break;
            case MainTableFieldTypeEnum.H6:
                returnFieldMapping.DisplayText = "History 6";
                returnFieldMapping.DisplayTextShort = "H6";
                break;
            case MainTableFieldTypeEnum.H7:
                returnFieldMapping.DisplayText = "History 7";
                returnFieldMapping.DisplayTextShort = "H7";
                break;
            case MainTableFieldTypeEnum.H8:
                returnFieldMapping.DisplayText = "History 8";
                returnFieldMapping.DisplayTextShort = "H8";
                break;
            case MainTableFieldTypeEnum.H9:
                returnFieldMapping.DisplayText = "History 9";
                returnFieldMapping.DisplayTextShort = "H9";
                break;
            case MainTableFieldTypeEnum.H10:
                returnFieldMapping.DisplayText = "History 10";
                returnFieldMapping.DisplayTextShort = "H10";
                break;
            case MainTableFieldTypeEnum.H11:
                returnFieldMapping.DisplayText = "History 11";
                returnFieldMapping.DisplayTextShort = "H11";
                break;
            case MainTableFieldTypeEnum.H12:
                returnFieldMapping.DisplayText = "History 12";
                returnFieldMapping.DisplayTextShort = "H12";
                break;
            // CompMm's short label is "CM", which is also the name of the separate CM member. CM
            // has no case in this switch, so the text "CM" can appear both as CompMm's short label
            // and as CM's FieldName.
            case MainTableFieldTypeEnum.CompMm:
                returnFieldMapping.DisplayText = "CompMemo";
                returnFieldMapping.DisplayTextShort = "CM";
                break;

            case MainTableFieldTypeEnum.LVC:
                returnFieldMapping.DisplayText = "Last V Change";
                returnFieldMapping.DisplayTextShort = "LVC";
                break;
            case MainTableFieldTypeEnum.LSC:
                returnFieldMapping.DisplayText = "Last S Change";
                returnFieldMapping.DisplayTextShort = "LSC";
                break;
                
            case MainTableFieldTypeEnum.AVnm:
                returnFieldMapping.DisplayText = "AVendor";
                returnFieldMapping.DisplayTextShort = "AV";
                break;
            case MainTableFieldTypeEnum.Omsk:
                returnFieldMapping.DisplayText = "Order Multiple SKU";
                returnFieldMapping.DisplayTextShort = "OMSK";
                break;

            // PSR and PSRH are labelled here for every setup. The first point-of-sale branch below
            // replaces PSR's label with "Location 2"/"L2" but leaves PSRH alone.
            case MainTableFieldTypeEnum.PSR:
                returnFieldMapping.DisplayText = "PSRule";
                returnFieldMapping.DisplayTextShort = "PSR";
                break;
            case MainTableFieldTypeEnum.PSRH:
                returnFieldMapping.DisplayText = "PS Rule History";
                returnFieldMapping.DisplayTextShort = "PSRH";
                break;

            // The Usr1 to Usr5 labels here are the generic ones. Three point-of-sale branches
            // below rename some of Usr1 to Usr4. Usr5, UsrM, UsrS, UsrO, UsrP and UsrE1 to UsrE5
            // always keep these labels.
            case MainTableFieldTypeEnum.Usr1:
                returnFieldMapping.DisplayText = "User Code 1";
                returnFieldMapping.DisplayTextShort = "Usr1";
                break;
            case MainTableFieldTypeEnum.Usr2:
                returnFieldMapping.DisplayText = "User Code 2";
                returnFieldMapping.DisplayTextShort = "Usr2";
                break;
            case MainTableFieldTypeEnum.Usr3:
                returnFieldMapping.DisplayText = "User Code 3";
                returnFieldMapping.DisplayTextShort = "Usr3";
                break;
            case MainTableFieldTypeEnum.Usr4:
                returnFieldMapping.DisplayText = "User Code 4";
                returnFieldMapping.DisplayTextShort = "Usr4";
                break;
            case MainTableFieldTypeEnum.Usr5:
                returnFieldMapping.DisplayText = "User Code 5";
                returnFieldMapping.DisplayTextShort = "Usr5";
                break;
            case MainTableFieldTypeEnum.UsrM:
                returnFieldMapping.DisplayText = "User Code M";
                returnFieldMapping.DisplayTextShort = "UsrM";
                break;
            case MainTableFieldTypeEnum.UsrS:
                returnFieldMapping.DisplayText = "User Code S";
                returnFieldMapping.DisplayTextShort = "UsrS";
                break;
            case MainTableFieldTypeEnum.UsrO:
                returnFieldMapping.DisplayText = "User Code O";
                returnFieldMapping.DisplayTextShort = "UsrO";
                break;
            case MainTableFieldTypeEnum.UsrP:
                returnFieldMapping.DisplayText = "User Code P";
                returnFieldMapping.DisplayTextShort = "UsrP";
                break;

            case MainTableFieldTypeEnum.UsrE1:
                returnFieldMapping.DisplayText = "User Code E1";
                returnFieldMapping.DisplayTextShort = "UsrE1";
                break;
            case MainTableFieldTypeEnum.UsrE2:
                returnFieldMapping.DisplayText = "User Code E2";
                returnFieldMapping.DisplayTextShort = "UsrE2";
                break;
            case MainTableFieldTypeEnum.UsrE3:
                returnFieldMapping.DisplayText = "User Code E3";
                returnFieldMapping.DisplayTextShort = "UsrE3";
                break;
            case MainTableFieldTypeEnum.UsrE4:
                returnFieldMapping.DisplayText = "User Code E4";
                returnFieldMapping.DisplayTextShort = "UsrE4";
                break;
            case MainTableFieldTypeEnum.UsrE5:
                returnFieldMapping.DisplayText = "User Code E5";
                returnFieldMapping.DisplayTextShort = "UsrE5";
                break;

            // UPC is labelled here but has no case in the width, format or SQL type switches. It
            // therefore gets width 80, an empty format and SQlDataTypeEnum.Undefined.
            case MainTableFieldTypeEnum.UPC:
                returnFieldMapping.DisplayText = "UPC";
                returnFieldMapping.DisplayTextShort = "UPC";
                break;
            // Store, Dpt, Vpg and Sku are placed here instead of near the top; in a C# switch the
            // order of cases does not matter. Vpg's short label is "PG2", while the member Pg2 has
            // no label case.
            case MainTableFieldTypeEnum.Store:
                returnFieldMapping.DisplayText = "Store Number";
                returnFieldMapping.DisplayTextShort = "SN";
                break;
            case MainTableFieldTypeEnum.Dpt:
                returnFieldMapping.DisplayText = "Department";
                returnFieldMapping.DisplayTextShort = "Dept";
                break;
            case MainTableFieldTypeEnum.Vpg:
                returnFieldMapping.DisplayText = "Vendor Product Group";
                returnFieldMapping.DisplayTextShort = "PG2";
                break;
            case MainTableFieldTypeEnum.Sku:
                returnFieldMapping.DisplayText = "SKU";
                returnFieldMapping.DisplayTextShort = "SKU";
                break;
            case MainTableFieldTypeEnum.Des:
                returnFieldMapping.DisplayText = "Description";
                returnFieldMapping.DisplayTextShort = "Desc";
                break;
            case MainTableFieldTypeEnum.Loc:
                returnFieldMapping.DisplayText = "Location";
                returnFieldMapping.DisplayTextShort = "Loc";
                break;
            // ZRtl's standard label is "Zone Retail". The first three vendor blocks below replace
            // its DisplayText but set DisplayTextShort back to the same "ZRtl".
            case MainTableFieldTypeEnum.ZRtl:
                returnFieldMapping.DisplayText = "Zone Retail";
                returnFieldMapping.DisplayTextShort = "ZRtl";
                break;
            case MainTableFieldTypeEnum.ZLv2:
                returnFieldMapping.DisplayText = "Zone Level 1";
                returnFieldMapping.DisplayTextShort = "ZLv1";
                break;
            case MainTableFieldTypeEnum.ZLv3:
                returnFieldMapping.DisplayText = "Zone Level 2";
                returnFieldMapping.DisplayTextShort = "ZLv2";
                break;
            case MainTableFieldTypeEnum.ZLv4:
                returnFieldMapping.DisplayText = "Zone Level 3";
                returnFieldMapping.DisplayTextShort = "ZLv3";
                break;
            case MainTableFieldTypeEnum.ZLv5:
                returnFieldMapping.DisplayText = "Zone Level 4";
                returnFieldMapping.DisplayTextShort = "ZLv4";
                break;
            case MainTableFieldTypeEnum.ZLv6:
                returnFieldMapping.DisplayText = "Zone Level 5";
                returnFieldMapping.DisplayTextShort = "ZLv5";
                break;
                
            case MainTableFieldTypeEnum.Cst:
                returnFieldMapping.DisplayText = "Cost";
                returnFieldMapping.DisplayTextShort = "Cost";
                break;
            case MainTableFieldTypeEnum.DOM:
                returnFieldMapping.DisplayText = "DOM";
                returnFieldMapping.DisplayTextShort = "DOM";
                break;
            case MainTableFieldTypeEnum.RDOM:
                returnFieldMapping.DisplayText = "RDOM";
                returnFieldMapping.DisplayTextShort = "RDOM";
                break;
            // PLV is one of the two columns the first point-of-sale branch below relabels; there
            // it becomes "Location 1"/"L1".
            case MainTableFieldTypeEnum.PLV:
                returnFieldMapping.DisplayText = "PL";
                returnFieldMapping.DisplayTextShort = "PL";
                break;
            case MainTableFieldTypeEnum.PLR:
                returnFieldMapping.DisplayText = "PLV";
                returnFieldMapping.DisplayTextShort = "PLV";
                break;
            case MainTableFieldTypeEnum.OM:
                returnFieldMapping.DisplayText = "Order Multiple";
                returnFieldMapping.DisplayTextShort = "OM";
                break;

            // The variance columns use their member names as both long and short labels, so each
            // header text equals FieldName. No vendor or point-of-sale branch names them, so any
            // rename has to happen here.
            case MainTableFieldTypeEnum.CPARVar:
                returnFieldMapping.DisplayText = "CPARVar";
                returnFieldMapping.DisplayTextShort = "CPARVar";
                break;
            case MainTableFieldTypeEnum.FPARVar:
                returnFieldMapping.DisplayText = "FPARVar";
                returnFieldMapping.DisplayTextShort = "FPARVar";
                break;
            case MainTableFieldTypeEnum.CPFPVar:
                returnFieldMapping.DisplayText = "CPFPVar";
                returnFieldMapping.DisplayTextShort = "CPFPVar";
                break;
            case MainTableFieldTypeEnum.CPL1Var:
                returnFieldMapping.DisplayText = "CPL1Var";
                returnFieldMapping.DisplayTextShort = "CPL1Var";
                break;
            case MainTableFieldTypeEnum.FPL1Var:
                returnFieldMapping.DisplayText = "FPL1Var";
                returnFieldMapping.DisplayTextShort = "FPL1Var";
                break;
            case MainTableFieldTypeEnum.CPL2Var:
                returnFieldMapping.DisplayText = "CPL2Var";
                returnFieldMapping.DisplayTextShort = "CPL2Var";
                break;
            case MainTableFieldTypeEnum.FPL2Var:
                returnFieldMapping.DisplayText = "FPL2Var";
                returnFieldMapping.DisplayTextShort = "FPL2Var";
                break;
            case MainTableFieldTypeEnum.C1CPVar:
                returnFieldMapping.DisplayText = "C1CPVar";
                returnFieldMapping.DisplayTextShort = "C1CPVar";
                break;
            case MainTableFieldTypeEnum.C1FPVar:
                returnFieldMapping.DisplayText = "C1FPVar";
                returnFieldMapping.DisplayTextShort = "C1FPVar";
                break;
            case MainTableFieldTypeEnum.C2CPVar:
                returnFieldMapping.DisplayText = "C2CPVar";
                returnFieldMapping.DisplayTextShort = "C2CPVar";
                break;
            case MainTableFieldTypeEnum.C2FPVar:
                returnFieldMapping.DisplayText = "C2FPVar";
                returnFieldMapping.DisplayTextShort = "C2FPVar";
                break;
            case MainTableFieldTypeEnum.C3CPVar:
                returnFieldMapping.DisplayText = "C3CPVar";
                returnFieldMapping.DisplayTextShort = "C3CPVar";
                break;
            case MainTableFieldTypeEnum.C3FPVar:
                returnFieldMapping.DisplayText = "C3FPVar";
                returnFieldMapping.DisplayTextShort = "C3FPVar";
                break;
            case MainTableFieldTypeEnum.C4CPVar:
                returnFieldMapping.DisplayText = "C4CPVar";
                returnFieldMapping.DisplayTextShort = "C4CPVar";
                break;
            case MainTableFieldTypeEnum.C4FPVar:
                returnFieldMapping.DisplayText = "C4FPVar";
                returnFieldMapping.DisplayTextShort = "C4FPVar";
                break;
            case MainTableFieldTypeEnum.C5CPVar:
                returnFieldMapping.DisplayText = "C5CPVar";
                returnFieldMapping.DisplayTextShort = "C5CPVar";
                break;
            case MainTableFieldTypeEnum.C5FPVar:
                returnFieldMapping.DisplayText = "C5FPVar";
                returnFieldMapping.DisplayTextShort = "C5FPVar";
                break;
            case MainTableFieldTypeEnum.CPFPDif:
                returnFieldMapping.DisplayText = "CPFPDif";
                returnFieldMapping.DisplayTextShort = "CPFPDif";
                break;
            
            case MainTableFieldTypeEnum.SG:
                returnFieldMapping.DisplayText = "Store Group";
                returnFieldMapping.DisplayTextShort = "SG";
                break;
            
            // HDL's label "Has Zone Pricing"/"HasZone" does not echo its member name. HDLC above
            // is labelled separately, as "HDL Change".
            case MainTableFieldTypeEnum.HDL:
                returnFieldMapping.DisplayText = "Has Zone Pricing";
                returnFieldMapping.DisplayTextShort = "HasZone";
                break;

            // AvgCost, GMROI, InvValue and Weight use their names as labels and have display
            // formats ("c2", "n2", "c2" and "n1"). They have no width or SQL type case, so they
            // get width 80 and SQlDataTypeEnum.Undefined.
            case MainTableFieldTypeEnum.AvgCost:
                returnFieldMapping.DisplayText = "AvgCost";
                returnFieldMapping.DisplayTextShort = "AvgCost";
                break;
            case MainTableFieldTypeEnum.GMROI:
                returnFieldMapping.DisplayText = "GMROI";
                returnFieldMapping.DisplayTextShort = "GMROI";
                break;
            case MainTableFieldTypeEnum.InvValue:
                returnFieldMapping.DisplayText = "InvValue";
                returnFieldMapping.DisplayTextShort = "InvValue";
                break;
            case MainTableFieldTypeEnum.Weight:
                returnFieldMapping.DisplayText = "Weight";
                returnFieldMapping.DisplayTextShort = "Weight";
                break;
            
            // The short labels "UDt1" to "UDt3" capitalise the D, so they differ from the member
            // names Udt1 to Udt3 that FieldName carries.
            case MainTableFieldTypeEnum.Udt1:
                returnFieldMapping.DisplayText = "User Datetime 1";
                returnFieldMapping.DisplayTextShort = "UDt1";
                break;
            case MainTableFieldTypeEnum.Udt2:
                returnFieldMapping.DisplayText = "User Datetime 2";
                returnFieldMapping.DisplayTextShort = "UDt2";
                break;
            case MainTableFieldTypeEnum.Udt3:
                returnFieldMapping.DisplayText = "User Datetime 3";
                returnFieldMapping.DisplayTextShort = "UDt3";
                break;
        }

        // Vendor overrides run after the standard switch, so any column a block names takes that
        // block's text. Columns a block does not name keep the standard text, and a vendor type
        // value with no case here changes nothing. Example for Cls: the standard label is
        // "Class"/"Cls", and under any of the four blocks below it becomes "Class"/"Class".
        switch (applicationSettingsService.PrimaryVendorType)
        {
            case VendorTypeEnum.VelleRex:
                // Besides the cases the comment inside names, this block lengthens four short
                // labels: VC "VC" to "VelCde", FLn "FnLn" to "FneLne", Cls "Cls" to "Class", and
                // Vcls "Cls2" to "Class2". Their DisplayText stays as in the standard switch. The
                // next two blocks repeat these four cases unchanged.
                switch (columnEnum)
                {
                    // For Sybefen, Rtl and ZRtl carry the vendor name, and the level short labels
                    // become "Level1" and "Level2" instead of "Lvl1" and "Lvl2".
                    case MainTableFieldTypeEnum.Rtl:
                        returnFieldMapping.DisplayText = "Sybefen Retail";
                        returnFieldMapping.DisplayTextShort = "SybefenRtl";
                        break;
                    case MainTableFieldTypeEnum.Lv2:
                        returnFieldMapping.DisplayText = "Level 1";
                        returnFieldMapping.DisplayTextShort = "Level1";
                        break;
                    case MainTableFieldTypeEnum.Lv3:
                        returnFieldMapping.DisplayText = "Level 2";
                        returnFieldMapping.DisplayTextShort = "Level2";
                        break;
                    case MainTableFieldTypeEnum.ZRtl:
                        returnFieldMapping.DisplayText = "Sybefen Zone Retail";
                        returnFieldMapping.DisplayTextShort = "ZRtl";
                        break;
                    case MainTableFieldTypeEnum.VC:
                        returnFieldMapping.DisplayText = "Velocity Code";
                        returnFieldMapping.DisplayTextShort = "VelCde";
                        break;
                    case MainTableFieldTypeEnum.FLn:
                        returnFieldMapping.DisplayText = "Fineline";
                        returnFieldMapping.DisplayTextShort = "FneLne";
                        break;
                    case MainTableFieldTypeEnum.Cls:
                        returnFieldMapping.DisplayText = "Class";
                        returnFieldMapping.DisplayTextShort = "Class";
                        break;
                    case MainTableFieldTypeEnum.Vcls:
                        returnFieldMapping.DisplayText = "Vendor Class";
                        returnFieldMapping.DisplayTextShort = "Class2";
                        break;
                    // Store Group is set here to the same text as the standard label, so this case
                    // changes nothing for Sybefen. Emery has no SG case and reaches the same text
                    // through the standard switch.
                    case MainTableFieldTypeEnum.SG:
                        returnFieldMapping.DisplayText = "Store Group";
                        returnFieldMapping.DisplayTextShort = "SG";
                        break;
                }

                break;
            //Emery
            case VendorTypeEnum.Emery:
                // This block matches the one above except that Rtl gets its own fixed long and
                // short text and ZRtl's long text is built from PrimaryVendorNameShort. It also
                // has no SG case, which changes nothing, because the block above sets SG to the
                // standard text anyway.
                switch (columnEnum)
                {
                    case MainTableFieldTypeEnum.Rtl:
                        returnFieldMapping.DisplayText = "Emery Retail";
                        returnFieldMapping.DisplayTextShort = "EmRtl";
                        break;
                    case MainTableFieldTypeEnum.Lv2:
                        returnFieldMapping.DisplayText = "Level 1";
                        returnFieldMapping.DisplayTextShort = "Level1";
                        break;
                    case MainTableFieldTypeEnum.Lv3:
                        returnFieldMapping.DisplayText = "Level 2";
                        returnFieldMapping.DisplayTextShort = "Level2";
                        break;
                    case MainTableFieldTypeEnum.ZRtl:
                        // The long text is PrimaryVendorNameShort followed by " Zone Retail", so a
                        // short name "AB" gives "AB Zone Retail". C# string concatenation treats
                        // null as empty, so a null short name gives " Zone Retail" with a leading
                        // space.
                        returnFieldMapping.DisplayText = applicationSettingsService.PrimaryVendorNameShort + " Zone Retail";
                        returnFieldMapping.DisplayTextShort = "ZRtl";
                        break;
                    case MainTableFieldTypeEnum.VC:
                        returnFieldMapping.DisplayText = "Velocity Code";
                        returnFieldMapping.DisplayTextShort = "VelCde";
                        break;
                    case MainTableFieldTypeEnum.FLn:
                        returnFieldMapping.DisplayText = "Fineline";
                        returnFieldMapping.DisplayTextShort = "FneLne";
                        break;
                    case MainTableFieldTypeEnum.Cls:
                        returnFieldMapping.DisplayText = "Class";
                        returnFieldMapping.DisplayTextShort = "Class";
                        break;
                    case MainTableFieldTypeEnum.Vcls:
                        returnFieldMapping.DisplayText = "Vendor Class";
                        returnFieldMapping.DisplayTextShort = "Class2";
                        break;
                }

                break;
            // DravezaU7 and DravezaObriTo fall through to one shared block, so both vendor types get
            // identical Do it Best labels. The ObriTo level check below then decides between
            // the two label sets.
            case VendorTypeEnum.DravezaU7:
            case VendorTypeEnum.DravezaObriTo:
                switch (columnEnum)
                {
                    // For Do it Best vendor types, Lv4 to Lv6 are renamed as DRAVEZA price columns.
                    // These labels apply even when ObriTo levels are on, except for Lv5.
                    case MainTableFieldTypeEnum.Rtl:
                        returnFieldMapping.DisplayText = "Do It Best Retail";
                        returnFieldMapping.DisplayTextShort = "DravezaRtl";
                        break;
                    case MainTableFieldTypeEnum.Lv2:
                        returnFieldMapping.DisplayText = "Level 1";
                        returnFieldMapping.DisplayTextShort = "Level1";
                        break;
                    case MainTableFieldTypeEnum.Lv3:
                        returnFieldMapping.DisplayText = "Level 2";
                        returnFieldMapping.DisplayTextShort = "Level2";
                        break;
                    case MainTableFieldTypeEnum.ZRtl:
                        returnFieldMapping.DisplayText = "DRAVEZA Zone Retail";
                        returnFieldMapping.DisplayTextShort = "ZRtl";
                        break;
                    case MainTableFieldTypeEnum.VC:
                        returnFieldMapping.DisplayText = "Velocity Code";
                        returnFieldMapping.DisplayTextShort = "VelCde";
                        break;
                    case MainTableFieldTypeEnum.FLn:
                        returnFieldMapping.DisplayText = "Fineline";
                        returnFieldMapping.DisplayTextShort = "FneLne";
                        break;
                    case MainTableFieldTypeEnum.Cls:
                        returnFieldMapping.DisplayText = "Class";
                        returnFieldMapping.DisplayTextShort = "Class";
                        break;

                    case MainTableFieldTypeEnum.Vcls:
                        returnFieldMapping.DisplayText = "Vendor Class";
                        returnFieldMapping.DisplayTextShort = "Class2";
                        break;
                    case MainTableFieldTypeEnum.Lv4:
                        returnFieldMapping.DisplayText = "DRAVEZA Aux Retail";
                        returnFieldMapping.DisplayTextShort = "AuxRtl";
                        break;
                    // Trace for the Lv5 short label in this block: "Lvl4" from the standard
                    // switch, "SugRtl" here, and "TVL2" if UsesObriToLevels is true. The text set
                    // here therefore survives only when that check is false.
                    case MainTableFieldTypeEnum.Lv5:
                        returnFieldMapping.DisplayText = "DRAVEZA Sug Retail";
                        returnFieldMapping.DisplayTextShort = "SugRtl";
                        break;
                    case MainTableFieldTypeEnum.Lv6:
                        returnFieldMapping.DisplayText = "DRAVEZA EDLP";
                        returnFieldMapping.DisplayTextShort = "EDLP";
                        break;
                    case MainTableFieldTypeEnum.SG:
                        returnFieldMapping.DisplayText = "Store Group";
                        returnFieldMapping.DisplayTextShort = "SG";
                        break;
                }

                // This runs after the shared Do it Best switch, so for stores using ObriTo
                // levels it replaces the labels just set for Lv2, Lv3 and Lv5. Lv4 and Lv6 keep
                // the "DRAVEZA Aux Retail" and "DRAVEZA EDLP" labels because this switch does not name
                // them.
                if (applicationSettingsService.UsesObriToLevels())
                {
                    switch (columnEnum)
                    {
                        // Trace for Lv3 when UsesObriToLevels is true: standard "Level 2"/"Lvl2",
                        // then "Level 2"/"Level2" from the shared block, then "TV Level
                        // 1.5"/"TVL1.5" here. Within this method, UsesObriToLevels is consulted
                        // only for the two vendor types of this block, so other vendor types never
                        // get these labels.
                        case MainTableFieldTypeEnum.Lv2:
                            returnFieldMapping.DisplayText = "TV Level 1";
                            returnFieldMapping.DisplayTextShort = "TVL1";
                            break;
                        case MainTableFieldTypeEnum.Lv3:
                            returnFieldMapping.DisplayText = "TV Level 1.5";
                            returnFieldMapping.DisplayTextShort = "TVL1.5";
                            break;
                        case MainTableFieldTypeEnum.Lv5:
                            returnFieldMapping.DisplayText = "TV Level 2";
                            returnFieldMapping.DisplayTextShort = "TVL2";
                            break;
                            
                    }
                }
                
                break;
            // This last vendor block shortens rather than lengthens some labels. Lv2 and Lv3
            // become "Level1"/"LVL1" and "Level2"/"LVL2", dropping the space from the long text.
            // CPrc keeps "Current Price" but gets the short label "CP". It has no Rtl, ZRtl, VC,
            // FLn or Vcls case, so those keep their standard labels, while Cls still becomes
            // "Class"/"Class".
            case VendorTypeEnum.Ferguson:
                switch (columnEnum)
                {
                    case MainTableFieldTypeEnum.Lv2:
                        returnFieldMapping.DisplayText = "Level1";
                        returnFieldMapping.DisplayTextShort = "LVL1";
                        break;
                    case MainTableFieldTypeEnum.Lv3:
                        returnFieldMapping.DisplayText = "Level2";
                        returnFieldMapping.DisplayTextShort = "LVL2";
                        break;
                    case MainTableFieldTypeEnum.Cls:
                        returnFieldMapping.DisplayText = "Class";
                        returnFieldMapping.DisplayTextShort = "Class";
                        break;
                    case MainTableFieldTypeEnum.CPrc:
                        returnFieldMapping.DisplayText = "Current Price";
                        returnFieldMapping.DisplayTextShort = "CP";
                        break;
                }

                break;
        }

        // Point-of-sale overrides run last, after the vendor block, so they win over both earlier
        // layers. The tests form an else-if chain, so at most one branch runs. If
        // PointOfSaleSystem is null, the ?. chain yields null, every test fails, and the
        // vendor-layer labels stand. Each "is not null and X" pattern matches only that one type.
        // Example: under the second branch, Usr1 goes from "User Code 1"/"Usr1" to
        // "RedLabel"/"RedLabel".
        if (applicationSettingsService?.PointOfSaleSystem?.PointOfSaleSystemType is not null and PointOfSaleSystemTypeEnum.MasterParagon)
        {
            switch (columnEnum)
            {
                // Relabelling changes only text. PSR keeps width 200, String type and an empty
                // format, and PLV keeps width 50 and String type, whatever header they show.
                case MainTableFieldTypeEnum.PLV:
                    returnFieldMapping.DisplayText = "Location 1";
                    returnFieldMapping.DisplayTextShort = "L1";
                    break;
                case MainTableFieldTypeEnum.PSR:
                    returnFieldMapping.DisplayText = "Location 2";
                    returnFieldMapping.DisplayTextShort = "L2";
                    break;
            }
        }
        else if (applicationSettingsService?.PointOfSaleSystem?.PointOfSaleSystemType is not null and PointOfSaleSystemTypeEnum.CoreData)
        {
            // This branch renames Usr1 to Usr3 with the same text for long and short labels, so
            // the short label is no shorter here. The width of these columns stays 50 from
            // extraSmallWidth.
            switch (columnEnum)
            {
                case MainTableFieldTypeEnum.Usr1:
                    returnFieldMapping.DisplayText = "RedLabel";
                    returnFieldMapping.DisplayTextShort = "RedLabel";
                    break;
                case MainTableFieldTypeEnum.Usr2:
                    returnFieldMapping.DisplayText = "District";
                    returnFieldMapping.DisplayTextShort = "District";
                    break;
                case MainTableFieldTypeEnum.Usr3:
                    returnFieldMapping.DisplayText = "SybefenStoreNumber";
                    returnFieldMapping.DisplayTextShort = "SybefenStoreNumber";
                    break;
            }
        }
        else if (applicationSettingsService?.PointOfSaleSystem?.PointOfSaleSystemType is not null and PointOfSaleSystemTypeEnum.Vision)
        {
            // This branch renames only Usr1 and Usr2. Usr3 and Usr4 keep "User Code 3" and "User
            // Code 4", unlike under the neighbouring branches.
            switch (columnEnum)
            {
                case MainTableFieldTypeEnum.Usr1:
                    returnFieldMapping.DisplayText = "PO Number";
                    returnFieldMapping.DisplayTextShort = "PO#";
                    break;
                case MainTableFieldTypeEnum.Usr2:
                    returnFieldMapping.DisplayText = "Import File";
                    returnFieldMapping.DisplayTextShort = "Import";
                    break;
            }
        }
        else if (applicationSettingsService?.PointOfSaleSystem?.PointOfSaleSystemType is not null and PointOfSaleSystemTypeEnum.CounterPoint)
        {
            // This branch renames Usr1 to Usr4. A label such as "POS Margin %" changes only the
            // header: DisplayFormat has no case for Usr3, so its format stays empty and
            // IsPercentDisplayField returns false, and SqlDataType still reports String.
            switch (columnEnum)
            {
                case MainTableFieldTypeEnum.Usr1:
                    returnFieldMapping.DisplayText = "Disc";
                    returnFieldMapping.DisplayTextShort = "Disc";
                    break;
                case MainTableFieldTypeEnum.Usr2:
                    returnFieldMapping.DisplayText = "Last Sale";
                    returnFieldMapping.DisplayTextShort = "Last Sale";
                    break;
                case MainTableFieldTypeEnum.Usr3:
                    returnFieldMapping.DisplayText = "POS Margin %";
                    returnFieldMapping.DisplayTextShort = "POS Mgn%";
                    break;
                case MainTableFieldTypeEnum.Usr4:
                    returnFieldMapping.DisplayText = "Seq";
                    returnFieldMapping.DisplayTextShort = "Seq";
                    break;
            }
        }

        // Each call builds and returns a new FieldNameMapping, so a caller may change the result
        // without affecting what later calls return.
        return returnFieldMapping;
    }
    
    /// <summary>
    /// Returns true if the field should be displayed as a percentage (starts with "p").
    /// </summary>
    public static bool IsPercentDisplayField(MainTableFieldTypeEnum columnEnum)
    {
        // The test is case-insensitive. Only columns in DisplayFormat's "p1" group, CMrg, FMrg and
        // the seventeen ...Var columns, return true. Columns with an empty format return false,
        // since an empty string does not start with "p". Example: CMrg gives "p1" and true;
        // CPFPDif gives "c2" and false.
        return DisplayFormat(columnEnum).StartsWith("p", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns a format string per column, grouping columns through fall-through cases. The
    /// non-empty values are .NET standard format strings: "d" short date, "p1" percent with one
    /// decimal, "n2" and "n1" numbers with group separators and two or one decimals, and "c2"
    /// currency with two decimals. Read that way, 12.5 with "c2" shows as $12.50 under en-US, and
    /// symbols and spacing follow the current culture. Columns with no assigned format get an empty
    /// string.
    /// </summary>
    public static string DisplayFormat(MainTableFieldTypeEnum columnEnum)
    {
        string returnString;
        
        switch (columnEnum)
        {
            // KVI, KVC and CngCst are the Bool columns in SqlDataType, and they get no format
            // string.
            case MainTableFieldTypeEnum.KVI:
            case MainTableFieldTypeEnum.KVC:
            case MainTableFieldTypeEnum.CngCst:
                returnString = string.Empty;
                break;
            // The nine members here are exactly the ones SqlDataType marks Date. All of them also
            // get largeWidth in DefaultColumnDefaultWidth.
            case MainTableFieldTypeEnum.MSD:
            case MainTableFieldTypeEnum.CDte:
            case MainTableFieldTypeEnum.LUpd:
            case MainTableFieldTypeEnum.LPC:
            case MainTableFieldTypeEnum.FDte:
            case MainTableFieldTypeEnum.MAPU:
            case MainTableFieldTypeEnum.Udt1:
            case MainTableFieldTypeEnum.Udt2:
            case MainTableFieldTypeEnum.Udt3:
                returnString = "d";
                break;
            // This is the percent group: CMrg, FMrg and the seventeen ...Var columns. The "p"
            // format multiplies by 100, so a stored 0.25 shows as 25.0 % and a stored 25 as
            // 2,500.0 %. CPFPDif is left out and formatted as currency further down, although it
            // shares the variance columns' width and SQL type.
            case MainTableFieldTypeEnum.CMrg:
            case MainTableFieldTypeEnum.FMrg:
            case MainTableFieldTypeEnum.CPARVar:
            case MainTableFieldTypeEnum.FPARVar:
            case MainTableFieldTypeEnum.CPFPVar:
            case MainTableFieldTypeEnum.CPL1Var:
            case MainTableFieldTypeEnum.FPL1Var:
            case MainTableFieldTypeEnum.CPL2Var:
            case MainTableFieldTypeEnum.FPL2Var:
            case MainTableFieldTypeEnum.C1CPVar:
            case MainTableFieldTypeEnum.C1FPVar:
            case MainTableFieldTypeEnum.C2CPVar:
            case MainTableFieldTypeEnum.C2FPVar:
            case MainTableFieldTypeEnum.C3CPVar:
            case MainTableFieldTypeEnum.C3FPVar:
            case MainTableFieldTypeEnum.C4CPVar:
            case MainTableFieldTypeEnum.C4FPVar:
            case MainTableFieldTypeEnum.C5CPVar:
            case MainTableFieldTypeEnum.C5FPVar:
                returnString = "p1";
                break;
            // L12, OH, TR, GMROI and H0 to H12 show as plain numbers with two decimals, so 1234.5
            // displays as 1,234.50 under en-US. All but GMROI are Money in SqlDataType, but that
            // storage type adds no currency symbol here.
            case MainTableFieldTypeEnum.L12:
            case MainTableFieldTypeEnum.OH:
            case MainTableFieldTypeEnum.TR:
            case MainTableFieldTypeEnum.H0:
            case MainTableFieldTypeEnum.H1:
            case MainTableFieldTypeEnum.H2:
            case MainTableFieldTypeEnum.H3:
            case MainTableFieldTypeEnum.H4:
            case MainTableFieldTypeEnum.H5:
            case MainTableFieldTypeEnum.H6:
            case MainTableFieldTypeEnum.H7:
            case MainTableFieldTypeEnum.H8:
            case MainTableFieldTypeEnum.H9:
            case MainTableFieldTypeEnum.H10:
            case MainTableFieldTypeEnum.H11:
            case MainTableFieldTypeEnum.H12:
            case MainTableFieldTypeEnum.GMROI:
                returnString = "n2";
                break;
            // This is the currency group, shown with two decimals and the culture's currency
            // symbol. Every member listed here is Money in SqlDataType except AvgCost and
            // InvValue, which it leaves Undefined.
            case MainTableFieldTypeEnum.VPrc:
            case MainTableFieldTypeEnum.V1st:
            case MainTableFieldTypeEnum.Rtl:
            case MainTableFieldTypeEnum.Lv2:
            case MainTableFieldTypeEnum.Lv3:
            case MainTableFieldTypeEnum.Lv4:
            case MainTableFieldTypeEnum.Lv5:
            case MainTableFieldTypeEnum.Lv6:
            case MainTableFieldTypeEnum.MSR:
            case MainTableFieldTypeEnum.MPR:
            case MainTableFieldTypeEnum.ARN:
            case MainTableFieldTypeEnum.VIC:
            case MainTableFieldTypeEnum.C3C:
            case MainTableFieldTypeEnum.P1C:
            case MainTableFieldTypeEnum.SR:
            case MainTableFieldTypeEnum.LP:
            case MainTableFieldTypeEnum.SCM:
            case MainTableFieldTypeEnum.SVM:
            case MainTableFieldTypeEnum.SPM:
            case MainTableFieldTypeEnum.CPrc:
            case MainTableFieldTypeEnum.FPrc:
            case MainTableFieldTypeEnum.IMP:
            case MainTableFieldTypeEnum.Cmp1:
            case MainTableFieldTypeEnum.Cmp2:
            case MainTableFieldTypeEnum.Cmp3:
            case MainTableFieldTypeEnum.Cmp4:
            case MainTableFieldTypeEnum.Cmp5:
            case MainTableFieldTypeEnum.PLR:
            case MainTableFieldTypeEnum.CTR:
            case MainTableFieldTypeEnum.FTR:
            case MainTableFieldTypeEnum.CPFPDif:
            case MainTableFieldTypeEnum.ZRtl:
            case MainTableFieldTypeEnum.ZLv2:
            case MainTableFieldTypeEnum.ZLv3:
            case MainTableFieldTypeEnum.ZLv4:
            case MainTableFieldTypeEnum.ZLv5:
            case MainTableFieldTypeEnum.ZLv6:
            case MainTableFieldTypeEnum.AvgCost:
            case MainTableFieldTypeEnum.InvValue:
            case MainTableFieldTypeEnum.MAP:
            case MainTableFieldTypeEnum.IMAP:
            case MainTableFieldTypeEnum.MC:
                returnString = "c2";
                break;
            // SCst, Cst, VCst, DOM, RDOM and PI also get "n2", the same string as the earlier
            // group; they are separate only by placement. All six are Double in SqlDataType.
            case MainTableFieldTypeEnum.SCst:
            case MainTableFieldTypeEnum.Cst:
            case MainTableFieldTypeEnum.VCst:
            case MainTableFieldTypeEnum.DOM:
            case MainTableFieldTypeEnum.RDOM:
            case MainTableFieldTypeEnum.PI:
                returnString = "n2";
                break;
            // Weight is the only column with one decimal, so 12.34 shows as 12.3.
            case MainTableFieldTypeEnum.Weight:
                returnString = "n1";
                break;
            // These four return the same empty string as the default branch, so listing members
            // here or not changes no result. Id, CmpP, CmpB and CI are also exactly the Int
            // columns in SqlDataType.
            case MainTableFieldTypeEnum.Id:
            case MainTableFieldTypeEnum.CmpP:
            case MainTableFieldTypeEnum.CmpB:
            case MainTableFieldTypeEnum.CI:
                returnString = string.Empty;
                break;
            
            // Every column not listed above, including Sku, Des and the Usr columns, returns an
            // empty string.
            default:
                returnString = string.Empty;
                break;
        }
        
        return returnString;
    }

    /// <summary>
    /// Maps each column to its SQL storage category. The types are chosen per column, apart from
    /// DisplayFormat: CMrg is Money yet shown as a percentage, and SCst is Double yet shown as a
    /// plain number. Members without a case fall to Undefined; among those this class names, that
    /// is UPC, AvgCost, GMROI, InvValue and Weight, even though each has labels.
    /// </summary>
    public static SQlDataTypeEnum SqlDataType(MainTableFieldTypeEnum columnEnum)
    {
        SQlDataTypeEnum returnValue;
        switch (columnEnum)
        {
            // Id, CmpP, CmpB and CI are the only Int columns in this switch.
            case MainTableFieldTypeEnum.Id:
                returnValue = SQlDataTypeEnum.Int;
                break;
            case MainTableFieldTypeEnum.Store:
                returnValue = SQlDataTypeEnum.String;
                break;
            case MainTableFieldTypeEnum.Sku:
                returnValue = SQlDataTypeEnum.String;
                break;
            case MainTableFieldTypeEnum.Dpt:
                returnValue = SQlDataTypeEnum.String;
                break;
            case MainTableFieldTypeEnum.Vdpt:
                returnValue = SQlDataTypeEnum.String;
                break;
            case MainTableFieldTypeEnum.Cls:
                returnValue = SQlDataTypeEnum.String;
                break;
            case MainTableFieldTypeEnum.Vcls:
                returnValue = SQlDataTypeEnum.String;
                break;
            case MainTableFieldTypeEnum.FLn:
                returnValue = SQlDataTypeEnum.String;
                break;
            case MainTableFieldTypeEnum.Vpg:
                returnValue = SQlDataTypeEnum.String;
                break;
            case MainTableFieldTypeEnum.Pg2:
                returnValue = SQlDataTypeEnum.String;
                break;
            case MainTableFieldTypeEnum.VPrc:
                returnValue = SQlDataTypeEnum.Money;
                break;
            case MainTableFieldTypeEnum.Aln:
                returnValue = SQlDataTypeEnum.String;
                break;
            case MainTableFieldTypeEnum.V1st:
                returnValue = SQlDataTypeEnum.Money;
                break;
            case MainTableFieldTypeEnum.ASku:
                returnValue = SQlDataTypeEnum.String;
                break;
            case MainTableFieldTypeEnum.Des:
                returnValue = SQlDataTypeEnum.String;
                break;
            case MainTableFieldTypeEnum.ADs1:
                returnValue = SQlDataTypeEnum.String;
                break;
            case MainTableFieldTypeEnum.Loc:
                returnValue = SQlDataTypeEnum.String;
                break;
            case MainTableFieldTypeEnum.Rtl:
                returnValue = SQlDataTypeEnum.Money;
                break;
            // Lv2 to Lv6 are Money. Their labels vary by vendor type and by UsesObriToLevels, but
            // their SQL type and their "c2" format do not.
            case MainTableFieldTypeEnum.Lv2:
                returnValue = SQlDataTypeEnum.Money;
                break;
            case MainTableFieldTypeEnum.Lv3:
                returnValue = SQlDataTypeEnum.Money;
                break;
            case MainTableFieldTypeEnum.Lv4:
                returnValue = SQlDataTypeEnum.Money;
                break;
            case MainTableFieldTypeEnum.Lv5:
                returnValue = SQlDataTypeEnum.Money;
                break;
            case MainTableFieldTypeEnum.Lv6:
                returnValue = SQlDataTypeEnum.Money;
                break;
            case MainTableFieldTypeEnum.MSD:
                returnValue = SQlDataTypeEnum.Date;
                break;
            case MainTableFieldTypeEnum.MSR:
                returnValue = SQlDataTypeEnum.Money;
                break;
            case MainTableFieldTypeEnum.MPR:
                returnValue = SQlDataTypeEnum.Money;
                break;
            case MainTableFieldTypeEnum.ARN:
                returnValue = SQlDataTypeEnum.Money;
                break;
            // KVI, KVC and CngCst are the only Bool columns, and DisplayFormat gives all three an
            // empty format.
            case MainTableFieldTypeEnum.KVI:
                returnValue = SQlDataTypeEnum.Bool;
                break;
            case MainTableFieldTypeEnum.KVC:
                returnValue = SQlDataTypeEnum.Bool;
                break;
            case MainTableFieldTypeEnum.ACon:
                returnValue = SQlDataTypeEnum.String;
                break;
            case MainTableFieldTypeEnum.ANbr:
                returnValue = SQlDataTypeEnum.String;
                break;
            case MainTableFieldTypeEnum.ASup:
                returnValue = SQlDataTypeEnum.String;
                break;
            case MainTableFieldTypeEnum.AUlt:
                returnValue = SQlDataTypeEnum.String;
                break;
            case MainTableFieldTypeEnum.MAP:
                returnValue = SQlDataTypeEnum.Money;
                break;
            case MainTableFieldTypeEnum.IMAP:
                returnValue = SQlDataTypeEnum.Money;
                break;
            case MainTableFieldTypeEnum.MAPU:
                returnValue = SQlDataTypeEnum.Date;
                break;
            case MainTableFieldTypeEnum.VIC:
                returnValue = SQlDataTypeEnum.Money;
                break;
            case MainTableFieldTypeEnum.C3C:
                returnValue = SQlDataTypeEnum.Money;
                break;
            case MainTableFieldTypeEnum.P1C:
                returnValue = SQlDataTypeEnum.Money;
                break;
            case MainTableFieldTypeEnum.SR:
                returnValue = SQlDataTypeEnum.Money;
                break;
            case MainTableFieldTypeEnum.LP:
                returnValue = SQlDataTypeEnum.Money;
                break;
            case MainTableFieldTypeEnum.MC:
                returnValue = SQlDataTypeEnum.Money;
                break;
            case MainTableFieldTypeEnum.SCM:
                returnValue = SQlDataTypeEnum.Money;
                break;
            case MainTableFieldTypeEnum.SVM:
                returnValue = SQlDataTypeEnum.Money;
                break;
            case MainTableFieldTypeEnum.SPM:
                returnValue = SQlDataTypeEnum.Money;
                break;
            case MainTableFieldTypeEnum.SI:
                returnValue = SQlDataTypeEnum.String;
                break;
            case MainTableFieldTypeEnum.SI2:
                returnValue = SQlDataTypeEnum.String;
                break;
            case MainTableFieldTypeEnum.DBSC:
                returnValue = SQlDataTypeEnum.String;
                break;
            case MainTableFieldTypeEnum.Tx1:
                returnValue = SQlDataTypeEnum.String;
                break;
            case MainTableFieldTypeEnum.Tx2:
                returnValue = SQlDataTypeEnum.String;
                break;
            case MainTableFieldTypeEnum.Tx3:
                returnValue = SQlDataTypeEnum.String;
                break;
            case MainTableFieldTypeEnum.Tx4:
                returnValue = SQlDataTypeEnum.String;
                break;
            case MainTableFieldTypeEnum.TD1:
                returnValue = SQlDataTypeEnum.String;
                break;
            case MainTableFieldTypeEnum.TD2:
                returnValue = SQlDataTypeEnum.String;
                break;
            case MainTableFieldTypeEnum.TD3:
                returnValue = SQlDataTypeEnum.String;
                break;
            case MainTableFieldTypeEnum.TD4:
                returnValue = SQlDataTypeEnum.String;
                break;
            case MainTableFieldTypeEnum.CDte:
                returnValue = SQlDataTypeEnum.Date;
                break;
            case MainTableFieldTypeEnum.LUpd:
                returnValue = SQlDataTypeEnum.Date;
                break;
            case MainTableFieldTypeEnum.LPC:
                returnValue = SQlDataTypeEnum.Date;
                break;
            case MainTableFieldTypeEnum.CngCst:
                returnValue = SQlDataTypeEnum.Bool;
                break;
            case MainTableFieldTypeEnum.FDte:
                returnValue = SQlDataTypeEnum.Date;
                break;
            // SCst, Cst and VCst are Double, while VPrc, Rtl and the Lv columns are Money.
            // DisplayFormat matches the split: these three use "n2", and those Money columns use
            // "c2".
            case MainTableFieldTypeEnum.SCst:
                returnValue = SQlDataTypeEnum.Double;
                break;
            case MainTableFieldTypeEnum.Cst:
                returnValue = SQlDataTypeEnum.Double;
                break;
            case MainTableFieldTypeEnum.VCst:
                returnValue = SQlDataTypeEnum.Double;
                break;
            case MainTableFieldTypeEnum.CPrc:
                returnValue = SQlDataTypeEnum.Money;
                break;
            // CMrg and FMrg are Money here, although DisplayFormat shows them as percentages with
            // "p1".
            case MainTableFieldTypeEnum.CMrg:
                returnValue = SQlDataTypeEnum.Money;
                break;
            case MainTableFieldTypeEnum.FPrc:
                returnValue = SQlDataTypeEnum.Money;
                break;
            case MainTableFieldTypeEnum.FMrg:
                returnValue = SQlDataTypeEnum.Money;
                break;
            // L12, IMP and OH are all Money. DisplayFormat shows IMP as currency ("c2") and L12
            // and OH as plain two-decimal numbers ("n2").
            case MainTableFieldTypeEnum.L12:
                returnValue = SQlDataTypeEnum.Money;
                break;
            case MainTableFieldTypeEnum.IMP:
                returnValue = SQlDataTypeEnum.Money;
                break;
            case MainTableFieldTypeEnum.OH:
                returnValue = SQlDataTypeEnum.Money;
                break;
            case MainTableFieldTypeEnum.IChg:
                returnValue = SQlDataTypeEnum.String;
                break;
            case MainTableFieldTypeEnum.sDSR:
                returnValue = SQlDataTypeEnum.String;
                break;
            case MainTableFieldTypeEnum.VC:
                returnValue = SQlDataTypeEnum.String;
                break;
            // AC is String whichever label DefaultFieldMapping picks for it from the vendor
            // catalog, since this method reads no settings.
            case MainTableFieldTypeEnum.AC:
                returnValue = SQlDataTypeEnum.String;
                break;
            case MainTableFieldTypeEnum.DS1:
                returnValue = SQlDataTypeEnum.String;
                break;
            case MainTableFieldTypeEnum.DS2:
                returnValue = SQlDataTypeEnum.String;
                break;
            case MainTableFieldTypeEnum.DS3:
                returnValue = SQlDataTypeEnum.String;
                break;
            case MainTableFieldTypeEnum.DS4:
                returnValue = SQlDataTypeEnum.String;
                break;
            case MainTableFieldTypeEnum.PV:
                returnValue = SQlDataTypeEnum.String;
                break;
            case MainTableFieldTypeEnum.VendNo:
                returnValue = SQlDataTypeEnum.String;
                break;
            case MainTableFieldTypeEnum.VendNm:
                returnValue = SQlDataTypeEnum.String;
                break;
            case MainTableFieldTypeEnum.MfNm:
                returnValue = SQlDataTypeEnum.String;
                break;
            case MainTableFieldTypeEnum.HDLC:
                returnValue = SQlDataTypeEnum.String;
                break;
            case MainTableFieldTypeEnum.PL:
                returnValue = SQlDataTypeEnum.String;
                break;
            case MainTableFieldTypeEnum.Cmp1:
                returnValue = SQlDataTypeEnum.Money;
                break;
            case MainTableFieldTypeEnum.Cmp2:
                returnValue = SQlDataTypeEnum.Money;
                break;
            case MainTableFieldTypeEnum.Cmp3:
                returnValue = SQlDataTypeEnum.Money;
                break;
            case MainTableFieldTypeEnum.Cmp4:
                returnValue = SQlDataTypeEnum.Money;
                break;
            case MainTableFieldTypeEnum.Cmp5:
                returnValue = SQlDataTypeEnum.Money;
                break;
            case MainTableFieldTypeEnum.CmpA:
                returnValue = SQlDataTypeEnum.String;
                break;
            // DOM and RDOM are Double, like SCst, Cst, VCst and PI; these six are the only Double
            // columns.
            case MainTableFieldTypeEnum.DOM:
                returnValue = SQlDataTypeEnum.Double;
                break;
            case MainTableFieldTypeEnum.RDOM:
                returnValue = SQlDataTypeEnum.Double;
                break;
            // PLV is String, while PLR just below is Money and is formatted as currency.
            case MainTableFieldTypeEnum.PLV:
                returnValue = SQlDataTypeEnum.String;
                break;
            case MainTableFieldTypeEnum.PLR:
                returnValue = SQlDataTypeEnum.Money;
                break;
            case MainTableFieldTypeEnum.TR:
                returnValue = SQlDataTypeEnum.Money;
                break;
            case MainTableFieldTypeEnum.CTR:
                returnValue = SQlDataTypeEnum.Money;
                break;
            case MainTableFieldTypeEnum.FTR:
                returnValue = SQlDataTypeEnum.Money;
                break;
            case MainTableFieldTypeEnum.H0:
                returnValue = SQlDataTypeEnum.Money;
                break;
            case MainTableFieldTypeEnum.H1:
                returnValue = SQlDataTypeEnum.Money;
                break;
            case MainTableFieldTypeEnum.H2:
                returnValue = SQlDataTypeEnum.Money;
                break;
            case MainTableFieldTypeEnum.H3:
                returnValue = SQlDataTypeEnum.Money;
                break;
            case MainTableFieldTypeEnum.H4:
                returnValue = SQlDataTypeEnum.Money;
                break;
            case MainTableFieldTypeEnum.H5:
                returnValue = SQlDataTypeEnum.Money;
                break;
            case MainTableFieldTypeEnum.H6:
                returnValue = SQlDataTypeEnum.Money;
                break;
            case MainTableFieldTypeEnum.H7:
                returnValue = SQlDataTypeEnum.Money;
                break;
            case MainTableFieldTypeEnum.H8:
                returnValue = SQlDataTypeEnum.Money;
                break;
            case MainTableFieldTypeEnum.H9:
                returnValue = SQlDataTypeEnum.Money;
                break;
            case MainTableFieldTypeEnum.H10:
                returnValue = SQlDataTypeEnum.Money;
                break;
            case MainTableFieldTypeEnum.H11:
                returnValue = SQlDataTypeEnum.Money;
                break;
            case MainTableFieldTypeEnum.H12:
                returnValue = SQlDataTypeEnum.Money;
                break;
            case MainTableFieldTypeEnum.CompMm:
                returnValue = SQlDataTypeEnum.String;
                break;
            case MainTableFieldTypeEnum.LVC:
                returnValue = SQlDataTypeEnum.String;
                break;
            case MainTableFieldTypeEnum.LSC:
                returnValue = SQlDataTypeEnum.String;
                break;
            case MainTableFieldTypeEnum.AVnm:
                returnValue = SQlDataTypeEnum.String;
                break;
            case MainTableFieldTypeEnum.OM:
                returnValue = SQlDataTypeEnum.String;
                break;
            case MainTableFieldTypeEnum.Omsk:
                returnValue = SQlDataTypeEnum.String;
                break;
            case MainTableFieldTypeEnum.PSR:
                returnValue = SQlDataTypeEnum.String;
                break;
            case MainTableFieldTypeEnum.PSRH:
                returnValue = SQlDataTypeEnum.String;
                break;
            // All seventeen ...Var columns and CPFPDif share Money through fall-through.
            // DisplayFormat splits them: CPFPDif is shown as currency and the rest as percentages.
            case MainTableFieldTypeEnum.CPARVar:
            case MainTableFieldTypeEnum.FPARVar:
            case MainTableFieldTypeEnum.CPFPVar:
            case MainTableFieldTypeEnum.CPFPDif:
            case MainTableFieldTypeEnum.CPL1Var:
            case MainTableFieldTypeEnum.FPL1Var:
            case MainTableFieldTypeEnum.CPL2Var:
            case MainTableFieldTypeEnum.FPL2Var:
            case MainTableFieldTypeEnum.C1CPVar:
            case MainTableFieldTypeEnum.C1FPVar:
            case MainTableFieldTypeEnum.C2CPVar:
            case MainTableFieldTypeEnum.C2FPVar:
            case MainTableFieldTypeEnum.C3CPVar:
            case MainTableFieldTypeEnum.C3FPVar:
            case MainTableFieldTypeEnum.C4CPVar:
            case MainTableFieldTypeEnum.C4FPVar:
            case MainTableFieldTypeEnum.C5CPVar:
            case MainTableFieldTypeEnum.C5FPVar:
                returnValue = SQlDataTypeEnum.Money;
                break;
            // The Usr columns stay String even when a point-of-sale branch relabels them, as with
            // Usr3's margin-percent label.
            case MainTableFieldTypeEnum.Usr1:
                returnValue = SQlDataTypeEnum.String;
                break;
            case MainTableFieldTypeEnum.Usr2:
                returnValue = SQlDataTypeEnum.String;
                break;
            case MainTableFieldTypeEnum.Usr3:
                returnValue = SQlDataTypeEnum.String;
                break;
            case MainTableFieldTypeEnum.Usr4:
                returnValue = SQlDataTypeEnum.String;
                break;
            case MainTableFieldTypeEnum.Usr5:
                returnValue = SQlDataTypeEnum.String;
                break;
            case MainTableFieldTypeEnum.UsrM:
                returnValue = SQlDataTypeEnum.String;
                break;
            case MainTableFieldTypeEnum.UsrS:
                returnValue = SQlDataTypeEnum.String;
                break;
            case MainTableFieldTypeEnum.UsrO:
                returnValue = SQlDataTypeEnum.String;
                break;
            case MainTableFieldTypeEnum.UsrP:
                returnValue = SQlDataTypeEnum.String;
                break;
            case MainTableFieldTypeEnum.CM:
                returnValue = SQlDataTypeEnum.String;
                break;
            case MainTableFieldTypeEnum.PI:
                returnValue = SQlDataTypeEnum.Double;
                break;
            case MainTableFieldTypeEnum.CmpP:
                returnValue = SQlDataTypeEnum.Int;
                break;
            case MainTableFieldTypeEnum.CmpB:
                returnValue = SQlDataTypeEnum.Int;
                break;
            case MainTableFieldTypeEnum.CI:
                returnValue = SQlDataTypeEnum.Int;
                break;
            case MainTableFieldTypeEnum.AV:
                returnValue = SQlDataTypeEnum.String;
                break;
            case MainTableFieldTypeEnum.UsrE1:
                returnValue = SQlDataTypeEnum.String;
                break;
            case MainTableFieldTypeEnum.UsrE2:
                returnValue = SQlDataTypeEnum.String;
                break;
            case MainTableFieldTypeEnum.UsrE3:
                returnValue = SQlDataTypeEnum.String;
                break;
            case MainTableFieldTypeEnum.UsrE4:
                returnValue = SQlDataTypeEnum.String;
                break;
            case MainTableFieldTypeEnum.UsrE5:
                returnValue = SQlDataTypeEnum.String;
                break;
            // The zone columns ZRtl to ZLv6 mirror Rtl and Lv2 to Lv6: Money here, "c2" in
            // DisplayFormat, mediumWidth in the width switch, and labels shifted down by one.
            case MainTableFieldTypeEnum.ZRtl:
                returnValue = SQlDataTypeEnum.Money;
                break;
            case MainTableFieldTypeEnum.ZLv2:
                returnValue = SQlDataTypeEnum.Money;
                break;
            case MainTableFieldTypeEnum.ZLv3:
                returnValue = SQlDataTypeEnum.Money;
                break;
            case MainTableFieldTypeEnum.ZLv4:
                returnValue = SQlDataTypeEnum.Money;
                break;
            case MainTableFieldTypeEnum.ZLv5:
                returnValue = SQlDataTypeEnum.Money;
                break;
            case MainTableFieldTypeEnum.ZLv6:
                returnValue = SQlDataTypeEnum.Money;
                break;
            case MainTableFieldTypeEnum.Cm1:
                returnValue = SQlDataTypeEnum.String;
                break;
            case MainTableFieldTypeEnum.Cm2:
                returnValue = SQlDataTypeEnum.String;
                break;
            case MainTableFieldTypeEnum.HDL:
                returnValue = SQlDataTypeEnum.String;
                break;
            case MainTableFieldTypeEnum.SG:
                returnValue = SQlDataTypeEnum.String;
                break;
            // Udt1 to Udt3 are Date, matching their "d" format and their largeWidth width.
            case MainTableFieldTypeEnum.Udt1:
                returnValue = SQlDataTypeEnum.Date;
                break;
            case MainTableFieldTypeEnum.Udt2:
                returnValue = SQlDataTypeEnum.Date;
                break;
            case MainTableFieldTypeEnum.Udt3:
                returnValue = SQlDataTypeEnum.Date;
                break;

            // Undefined is returned for any member not named above, so this result alone does not
            // tell a known column without a case apart from any other value. It is the answer for
            // UPC, AvgCost, GMROI, InvValue and Weight.
            default:
                returnValue = SQlDataTypeEnum.Undefined;
                break;
        }

        return returnValue;
    }
}

/*
 * Wraps one mainTable entity in a bindable view model. Each data property reads straight from the
 * wrapped entity, and each setter writes the value back to it and then raises a change
 * notification through the DevExpress ViewModelBase helpers. The view model keeps no copy of the
 * data, so the entity held in AsmainTable is the single store and an edit through the view model
 * is an edit to that entity. Two values are computed rather than stored:
 * FuturePriceChangeDirection compares FuturePrice with CurrentPrice, and IsFuturePriceEditable
 * inspects whatever object sits in Static1ViewModel. The instance must be built with a non-null
 * entity, through the constructor or Create, and the entity cannot be replaced afterwards.
 */
using System;
using AlveTro.Common.Models.EntitiesOld;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;

namespace AlveTro.ViewModels {
    /// <summary>
    /// Derives from ViewModelBase to get RaisePropertyChanged and RaisePropertiesChanged, which
    /// raise the standard PropertyChanged event that bindings listen to. Nearly every member
    /// follows one pattern, so a new column is added by copying a pair of accessors and keeping the
    /// type, the entity member and the name string in agreement.
    /// </summary>
    public class MainTableViewModel : ViewModelBase {
        /// <summary>
        /// Stores the caller's entity reference as is, so the caller and this view model share one
        /// instance and changes from either side appear in the other. Changes made directly on the
        /// entity raise no notification here.
        /// </summary>
        public MainTableViewModel(mainTable mainTable) {
            // Rejects null up front so that no accessor needs its own check on AsmainTable;
            // without this the failure would surface later as a NullReferenceException on the
            // first binding read.
            if(mainTable == null)
                throw new ArgumentNullException("mainTable");
            // This is the only assignment of the get-only AsmainTable, which fixes the wrapped
            // entity for the lifetime of the view model.
            AsmainTable = mainTable;
        }
        /// <summary>
        /// Forwards straight to the constructor, so it applies the same null check and returns an
        /// instance of exactly this class rather than a generated subclass.
        /// </summary>
        public static MainTableViewModel Create(mainTable mainTable) {
            return new MainTableViewModel(mainTable);
        }
        /// <summary>
        /// Id is the only non-nullable int among the forwarded members. Setting it overwrites the
        /// entity's Id directly and notifies under the name Id, with no check on the value.
        /// </summary>
        public virtual int Id {
            get { return AsmainTable.Id; }
            // Like every plain setter in this class, this one writes first and notifies second. It
            // does both even when the new value equals the old one, so listeners can get a
            // notification with no real change.
            set { AsmainTable.Id = value; RaisePropertyChanged("Id"); }
        }
        /// <summary>
        /// String members pass null and empty strings through untouched. No trimming or validation
        /// happens at this layer, so the entity receives exactly what a binding hands in.
        /// </summary>
        public virtual string StoreNumber {
            get { return AsmainTable.StoreNumber; }
            set { AsmainTable.StoreNumber = value; RaisePropertyChanged("StoreNumber"); }
        }
        public virtual string SKU {
            get { return AsmainTable.SKU; }
            set { AsmainTable.SKU = value; RaisePropertyChanged("SKU"); }
        }
        public virtual string Dept {
            get { return AsmainTable.Dept; }
            set { AsmainTable.Dept = value; RaisePropertyChanged("Dept"); }
        }
        public virtual string Dept2 {
            get { return AsmainTable.Dept2; }
            set { AsmainTable.Dept2 = value; RaisePropertyChanged("Dept2"); }
        }
        public virtual string Class {
            get { return AsmainTable.Class; }
            set { AsmainTable.Class = value; RaisePropertyChanged("Class"); }
        }
        public virtual string Class2 {
            get { return AsmainTable.Class2; }
            set { AsmainTable.Class2 = value; RaisePropertyChanged("Class2"); }
        }
        public virtual string ProductGroup {
            get { return AsmainTable.ProductGroup; }
            set { AsmainTable.ProductGroup = value; RaisePropertyChanged("ProductGroup"); }
        }
        public virtual string ProductGroup2 {
            get { return AsmainTable.ProductGroup2; }
            set { AsmainTable.ProductGroup2 = value; RaisePropertyChanged("ProductGroup2"); }
        }
        public virtual string Vendor {
            get { return AsmainTable.Vendor; }
            set { AsmainTable.Vendor = value; RaisePropertyChanged("Vendor"); }
        }
        /// <summary>
        /// Money-like columns such as this one are nullable decimal, so a null from the entity
        /// reaches bindings as null rather than zero, and a binding that clears the cell can store
        /// null back.
        /// </summary>
        public virtual decimal? MemberMargin {
            get { return AsmainTable.MemberMargin; }
            set { AsmainTable.MemberMargin = value; RaisePropertyChanged("MemberMargin"); }
        }
        public virtual string PersonalSKU {
            get { return AsmainTable.PersonalSKU; }
            set { AsmainTable.PersonalSKU = value; RaisePropertyChanged("PersonalSKU"); }
        }
        public virtual decimal? MemberRetail {
            get { return AsmainTable.MemberRetail; }
            set { AsmainTable.MemberRetail = value; RaisePropertyChanged("MemberRetail"); }
        }
        public virtual string AltSKU {
            get { return AsmainTable.AltSKU; }
            set { AsmainTable.AltSKU = value; RaisePropertyChanged("AltSKU"); }
        }
        public virtual string Description {
            get { return AsmainTable.Description; }
            set { AsmainTable.Description = value; RaisePropertyChanged("Description"); }
        }
        public virtual string Description2 {
            get { return AsmainTable.Description2; }
            set { AsmainTable.Description2 = value; RaisePropertyChanged("Description2"); }
        }
        public virtual string Location {
            get { return AsmainTable.Location; }
            set { AsmainTable.Location = value; RaisePropertyChanged("Location"); }
        }
        public virtual decimal? Retail {
            get { return AsmainTable.Retail; }
            set { AsmainTable.Retail = value; RaisePropertyChanged("Retail"); }
        }
        /// <summary>
        /// Level1 to Level5 are five fixed columns, each forwarded on its own; nothing here orders
        /// them or checks one against another.
        /// </summary>
        public virtual decimal? Level1 {
            get { return AsmainTable.Level1; }
            set { AsmainTable.Level1 = value; RaisePropertyChanged("Level1"); }
        }
        public virtual decimal? Level2 {
            get { return AsmainTable.Level2; }
            set { AsmainTable.Level2 = value; RaisePropertyChanged("Level2"); }
        }
        public virtual decimal? Level3 {
            get { return AsmainTable.Level3; }
            set { AsmainTable.Level3 = value; RaisePropertyChanged("Level3"); }
        }
        public virtual decimal? Level4 {
            get { return AsmainTable.Level4; }
            set { AsmainTable.Level4 = value; RaisePropertyChanged("Level4"); }
        }
        public virtual decimal? Level5 {
            get { return AsmainTable.Level5; }
            set { AsmainTable.Level5 = value; RaisePropertyChanged("Level5"); }
        }
        /// <summary>
        /// Date columns are nullable DateTime and are forwarded without conversion, so the value's
        /// Kind and time part stay exactly as the entity holds them.
        /// </summary>
        public virtual DateTime? CreateDate {
            get { return AsmainTable.CreateDate; }
            set { AsmainTable.CreateDate = value; RaisePropertyChanged("CreateDate"); }
        }
        public virtual DateTime? LastUpdate {
            get { return AsmainTable.LastUpdate; }
            set { AsmainTable.LastUpdate = value; RaisePropertyChanged("LastUpdate"); }
        }
        public virtual DateTime? LastPriceChange {
            get { return AsmainTable.LastPriceChange; }
            set { AsmainTable.LastPriceChange = value; RaisePropertyChanged("LastPriceChange"); }
        }
        /// <summary>
        /// A nullable bool has three states, true, false and null, and all three round-trip through
        /// this property unchanged.
        /// </summary>
        public virtual bool? Discontinued {
            get { return AsmainTable.Discontinued; }
            set { AsmainTable.Discontinued = value; RaisePropertyChanged("Discontinued"); }
        }
        public virtual DateTime? DiscontinuedDate {
            get { return AsmainTable.DiscontinuedDate; }
            set { AsmainTable.DiscontinuedDate = value; RaisePropertyChanged("DiscontinuedDate"); }
        }
        /// <summary>
        /// StoreCost, Cost and Cost2 are nullable double while the price columns are nullable
        /// decimal. C# has no implicit conversion between double and decimal, so any arithmetic
        /// that mixes them needs an explicit cast.
        /// </summary>
        public virtual double? StoreCost {
            get { return AsmainTable.StoreCost; }
            set { AsmainTable.StoreCost = value; RaisePropertyChanged("StoreCost"); }
        }
        public virtual double? Cost {
            get { return AsmainTable.Cost; }
            set { AsmainTable.Cost = value; RaisePropertyChanged("Cost"); }
        }
        public virtual double? Cost2 {
            get { return AsmainTable.Cost2; }
            set { AsmainTable.Cost2 = value; RaisePropertyChanged("Cost2"); }
        }
        /// <summary>
        /// Read-only and derived, so it has no setter and no change notification of its own. The
        /// FuturePrice and CurrentPrice setters raise it by name instead, and that name string must
        /// stay in step with this property's name.
        /// </summary>
        public string FuturePriceChangeDirection {
            // The result is recomputed on every read from the two live entity values, so it cannot
            // drift out of step with them.
            get {
                // A FuturePrice of exactly zero yields no direction, even when CurrentPrice is
                // higher or lower. A null FuturePrice does not match here, because the lifted
                // comparison of null with 0M is false, so null falls through to the comparisons
                // below.
                if(FuturePrice == 0M)
                    return string.Empty;
                // The comparison is lifted, so if either price is null the result is false rather
                // than an exception. Example: FuturePrice 12.50 and CurrentPrice 10.00 give true,
                // and the getter returns Up.
                bool flag = (FuturePrice > CurrentPrice);
                if(flag)
                    return "Up";
                // Example: FuturePrice 8.00 and CurrentPrice 10.00 give Down. Equal prices, or a
                // null on either side such as FuturePrice 5.00 with CurrentPrice null, make both
                // comparisons false and yield the empty string.
                return (FuturePrice < CurrentPrice) ? "Down" : string.Empty;
            }
        }
        /// <summary>
        /// One of the two inputs to FuturePriceChangeDirection, which is why its setter differs
        /// from the plain forwarders.
        /// </summary>
        public virtual decimal? CurrentPrice {
            get { return AsmainTable.CurrentPrice; }
            // Both names go out in one call, so a bound direction indicator is re-read whenever
            // the current price changes. A change made directly on AsmainTable.CurrentPrice skips
            // this and leaves the indicator stale until something else notifies.
            set { AsmainTable.CurrentPrice = value; RaisePropertiesChanged(new string[] { "CurrentPrice", "FuturePriceChangeDirection" }); }
        }
        /// <summary>
        /// CMargin is stored on its own. Changing CurrentPrice neither recomputes nor notifies it,
        /// and setting it does not touch FuturePriceChangeDirection.
        /// </summary>
        public virtual decimal? CMargin {
            get { return AsmainTable.CMargin; }
            set { AsmainTable.CMargin = value; RaisePropertyChanged("CMargin"); }
        }
        /// <summary>
        /// The setter is public whatever IsFuturePriceEditable returns. That flag is only there to
        /// be read, and nothing in this class checks it before a write.
        /// </summary>
        public virtual decimal? FuturePrice {
            get { return AsmainTable.FuturePrice; }
            // Mirrors the CurrentPrice setter, so changing either price refreshes the direction.
            // Setting FuturePrice to 0 makes the direction empty at once, whatever CurrentPrice
            // holds.
            set { AsmainTable.FuturePrice = value; RaisePropertiesChanged(new string[] { "FuturePrice", "FuturePriceChangeDirection" }); }
        }
        /// <summary>
        /// Like CMargin, FMargin has no link to FuturePrice in this class and raises only its own
        /// name.
        /// </summary>
        public virtual decimal? FMargin {
            get { return AsmainTable.FMargin; }
            set { AsmainTable.FMargin = value; RaisePropertyChanged("FMargin"); }
        }
        public virtual decimal? Last12 {
            get { return AsmainTable.Last12; }
            set { AsmainTable.Last12 = value; RaisePropertyChanged("Last12"); }
        }
        public virtual decimal? Impact {
            get { return AsmainTable.Impact; }
            set { AsmainTable.Impact = value; RaisePropertyChanged("Impact"); }
        }
        /// <summary>
        /// OnHand is nullable decimal, so fractional quantities pass through unchanged and null
        /// stays null rather than becoming zero.
        /// </summary>
        public virtual decimal? OnHand {
            get { return AsmainTable.OnHand; }
            set { AsmainTable.OnHand = value; RaisePropertyChanged("OnHand"); }
        }
        public virtual string InvChg {
            get { return AsmainTable.InvChg; }
            set { AsmainTable.InvChg = value; RaisePropertyChanged("InvChg"); }
        }
        /// <summary>
        /// Members whose names differ only by case or prefix, such as sVelocity and VelocityCode,
        /// read different entity members. Each notification string must match the C# property name
        /// exactly, including a lower-case first letter, or bindings never hear of the change.
        /// </summary>
        public virtual string sVelocity {
            get { return AsmainTable.sVelocity; }
            set { AsmainTable.sVelocity = value; RaisePropertyChanged("sVelocity"); }
        }
        public virtual string VelocityCode {
            get { return AsmainTable.VelocityCode; }
            set { AsmainTable.VelocityCode = value; RaisePropertyChanged("VelocityCode"); }
        }
        public virtual string PricingStrategy {
            get { return AsmainTable.PricingStrategy; }
            set { AsmainTable.PricingStrategy = value; RaisePropertyChanged("PricingStrategy"); }
        }
        public virtual string DiscoveryC {
            get { return AsmainTable.DiscoveryC; }
            set { AsmainTable.DiscoveryC = value; RaisePropertyChanged("DiscoveryC"); }
        }
        public virtual string DiscoveryN {
            get { return AsmainTable.DiscoveryN; }
            set { AsmainTable.DiscoveryN = value; RaisePropertyChanged("DiscoveryN"); }
        }
        public virtual string DiscoveryS {
            get { return AsmainTable.DiscoveryS; }
            set { AsmainTable.DiscoveryS = value; RaisePropertyChanged("DiscoveryS"); }
        }
        public virtual string DiscoveryU {
            get { return AsmainTable.DiscoveryU; }
            set { AsmainTable.DiscoveryU = value; RaisePropertyChanged("DiscoveryU"); }
        }
        public virtual string PrimeVendor {
            get { return AsmainTable.PrimeVendor; }
            set { AsmainTable.PrimeVendor = value; RaisePropertyChanged("PrimeVendor"); }
        }
        public virtual string VendorNumber {
            get { return AsmainTable.VendorNumber; }
            set { AsmainTable.VendorNumber = value; RaisePropertyChanged("VendorNumber"); }
        }
        public virtual string VendorName {
            get { return AsmainTable.VendorName; }
            set { AsmainTable.VendorName = value; RaisePropertyChanged("VendorName"); }
        }
        public virtual string MfgNumber {
            get { return AsmainTable.MfgNumber; }
            set { AsmainTable.MfgNumber = value; RaisePropertyChanged("MfgNumber"); }
        }
        public virtual string HDLChg {
            get { return AsmainTable.HDLChg; }
            set { AsmainTable.HDLChg = value; RaisePropertyChanged("HDLChg"); }
        }
        public virtual string PrivateLabel {
            get { return AsmainTable.PrivateLabel; }
            set { AsmainTable.PrivateLabel = value; RaisePropertyChanged("PrivateLabel"); }
        }
        /// <summary>
        /// Comp1 to Comp5, and the later C1CPVar to C5FPVar pairs, are independent stored values.
        /// No member here computes one from another, so keeping them consistent rests with the code
        /// that fills the entity.
        /// </summary>
        public virtual decimal? Comp1 {
            get { return AsmainTable.Comp1; }
            set { AsmainTable.Comp1 = value; RaisePropertyChanged("Comp1"); }
        }
        public virtual decimal? Comp2 {
            get { return AsmainTable.Comp2; }
            set { AsmainTable.Comp2 = value; RaisePropertyChanged("Comp2"); }
        }
        public virtual decimal? Comp3 {
            get { return AsmainTable.Comp3; }
            set { AsmainTable.Comp3 = value; RaisePropertyChanged("Comp3"); }
        }
        public virtual decimal? Comp4 {
            get { return AsmainTable.Comp4; }
            set { AsmainTable.Comp4 = value; RaisePropertyChanged("Comp4"); }
        }
        public virtual decimal? Comp5 {
            get { return AsmainTable.Comp5; }
            set { AsmainTable.Comp5 = value; RaisePropertyChanged("Comp5"); }
        }
        public virtual string CompA {
            get { return AsmainTable.CompA; }
            set { AsmainTable.CompA = value; RaisePropertyChanged("CompA"); }
        }
        /// <summary>
        /// DOM and RDOM are nullable double like the cost columns, not decimal, so values such as
        /// 0.1 are held as binary approximations rather than exact decimals.
        /// </summary>
        public virtual double? DOM {
            get { return AsmainTable.DOM; }
            set { AsmainTable.DOM = value; RaisePropertyChanged("DOM"); }
        }
        public virtual double? RDOM {
            get { return AsmainTable.RDOM; }
            set { AsmainTable.RDOM = value; RaisePropertyChanged("RDOM"); }
        }
        public virtual string PL {
            get { return AsmainTable.PL; }
            set { AsmainTable.PL = value; RaisePropertyChanged("PL"); }
        }
        public virtual decimal? PLV {
            get { return AsmainTable.PLV; }
            set { AsmainTable.PLV = value; RaisePropertyChanged("PLV"); }
        }
        public virtual decimal? TaxRate {
            get { return AsmainTable.TaxRate; }
            set { AsmainTable.TaxRate = value; RaisePropertyChanged("TaxRate"); }
        }
        public virtual decimal? CExTaxRate {
            get { return AsmainTable.CExTaxRate; }
            set { AsmainTable.CExTaxRate = value; RaisePropertyChanged("CExTaxRate"); }
        }
        public virtual decimal? FExTaxRate {
            get { return AsmainTable.FExTaxRate; }
            set { AsmainTable.FExTaxRate = value; RaisePropertyChanged("FExTaxRate"); }
        }
        /// <summary>
        /// History0 to History12 are thirteen separate properties, not a collection. Code that
        /// walks them has to name each one, and a fourteenth needs both a new entity member and
        /// another forwarder here.
        /// </summary>
        public virtual decimal? History0 {
            get { return AsmainTable.History0; }
            set { AsmainTable.History0 = value; RaisePropertyChanged("History0"); }
        }
        public virtual decimal? History1 {
            get { return AsmainTable.History1; }
            set { AsmainTable.History1 = value; RaisePropertyChanged("History1"); }
        }
        public virtual decimal? History2 {
            get { return AsmainTable.History2; }
            set { AsmainTable.History2 = value; RaisePropertyChanged("History2"); }
        }
        public virtual decimal? History3 {
            get { return AsmainTable.History3; }
            set { AsmainTable.History3 = value; RaisePropertyChanged("History3"); }
        }
        public virtual decimal? History4 {
            get { return AsmainTable.History4; }
            set { AsmainTable.History4 = value; RaisePropertyChanged("History4"); }
        }
        public virtual decimal? History5 {
            get { return AsmainTable.History5; }
            set { AsmainTable.History5 = value; RaisePropertyChanged("History5"); }
        }
        public virtual decimal? History6 {
            get { return AsmainTable.History6; }
            set { AsmainTable.History6 = value; RaisePropertyChanged("History6"); }
        }
        public virtual decimal? History7 {
            get { return AsmainTable.History7; }
            set { AsmainTable.History7 = value; RaisePropertyChanged("History7"); }
        }
        public virtual decimal? History8 {
            get { return AsmainTable.History8; }
            set { AsmainTable.History8 = value; RaisePropertyChanged("History8"); }
        }
        public virtual decimal? History9 {
            get { return AsmainTable.History9; }
            set { AsmainTable.History9 = value; RaisePropertyChanged("History9"); }
        }
        public virtual decimal? History10 {
            get { return AsmainTable.History10; }
            set { AsmainTable.History10 = value; RaisePropertyChanged("History10"); }
        }
        public virtual decimal? History11 {
            get { return AsmainTable.History11; }
            set { AsmainTable.History11 = value; RaisePropertyChanged("History11"); }
        }
        public virtual decimal? History12 {
            get { return AsmainTable.History12; }
            set { AsmainTable.History12 = value; RaisePropertyChanged("History12"); }
        }
        public virtual string CompMemo {
            get { return AsmainTable.CompMemo; }
            set { AsmainTable.CompMemo = value; RaisePropertyChanged("CompMemo"); }
        }
        public virtual string LastVChange {
            get { return AsmainTable.LastVChange; }
            set { AsmainTable.LastVChange = value; RaisePropertyChanged("LastVChange"); }
        }
        public virtual string LastSChange {
            get { return AsmainTable.LastSChange; }
            set { AsmainTable.LastSChange = value; RaisePropertyChanged("LastSChange"); }
        }
        public virtual string AVendor {
            get { return AsmainTable.AVendor; }
            set { AsmainTable.AVendor = value; RaisePropertyChanged("AVendor"); }
        }
        public virtual string OrderMultiple {
            get { return AsmainTable.OrderMultiple; }
            set { AsmainTable.OrderMultiple = value; RaisePropertyChanged("OrderMultiple"); }
        }
        public virtual string OrderMultipleSKU {
            get { return AsmainTable.OrderMultipleSKU; }
            set { AsmainTable.OrderMultipleSKU = value; RaisePropertyChanged("OrderMultipleSKU"); }
        }
        public virtual string PSRule {
            get { return AsmainTable.PSRule; }
            set { AsmainTable.PSRule = value; RaisePropertyChanged("PSRule"); }
        }
        public virtual string PSRuleHistory {
            get { return AsmainTable.PSRuleHistory; }
            set { AsmainTable.PSRuleHistory = value; RaisePropertyChanged("PSRuleHistory"); }
        }
        /// <summary>
        /// The variance and difference columns are stored, not derived. Setting CurrentPrice or
        /// FuturePrice leaves them unchanged and raises nothing for them.
        /// </summary>
        public virtual decimal? CPSybefenRetailVar {
            get { return AsmainTable.CPSybefenRetailVar; }
            set { AsmainTable.CPSybefenRetailVar = value; RaisePropertyChanged("CPSybefenRetailVar"); }
        }
        public virtual decimal? FPSybefenRetailVar {
            get { return AsmainTable.FPSybefenRetailVar; }
            set { AsmainTable.FPSybefenRetailVar = value; RaisePropertyChanged("FPSybefenRetailVar"); }
        }
        public virtual decimal? CPFPVar {
            get { return AsmainTable.CPFPVar; }
            set { AsmainTable.CPFPVar = value; RaisePropertyChanged("CPFPVar"); }
        }
        public virtual decimal? CPFPDif {
            get { return AsmainTable.CPFPDif; }
            set { AsmainTable.CPFPDif = value; RaisePropertyChanged("CPFPDif"); }
        }
        public virtual decimal? CPL1Var {
            get { return AsmainTable.CPL1Var; }
            set { AsmainTable.CPL1Var = value; RaisePropertyChanged("CPL1Var"); }
        }
        public virtual decimal? FPL1Var {
            get { return AsmainTable.FPL1Var; }
            set { AsmainTable.FPL1Var = value; RaisePropertyChanged("FPL1Var"); }
        }
        public virtual decimal? CPL2Var {
            get { return AsmainTable.CPL2Var; }
            set { AsmainTable.CPL2Var = value; RaisePropertyChanged("CPL2Var"); }
        }
        public virtual decimal? FPL2Var {
            get { return AsmainTable.FPL2Var; }
            set { AsmainTable.FPL2Var = value; RaisePropertyChanged("FPL2Var"); }
        }
        public virtual decimal? C1CPVar {
            get { return AsmainTable.C1CPVar; }
            set { AsmainTable.C1CPVar = value; RaisePropertyChanged("C1CPVar"); }
        }
        public virtual decimal? C1FPVar {
            get { return AsmainTable.C1FPVar; }
            set { AsmainTable.C1FPVar = value; RaisePropertyChanged("C1FPVar"); }
        }
        public virtual decimal? C2CPVar {
            get { return AsmainTable.C2CPVar; }
            set { AsmainTable.C2CPVar = value; RaisePropertyChanged("C2CPVar"); }
        }
        public virtual decimal? C2FPVar {
            get { return AsmainTable.C2FPVar; }
            set { AsmainTable.C2FPVar = value; RaisePropertyChanged("C2FPVar"); }
        }
        public virtual decimal? C3CPVar {
            get { return AsmainTable.C3CPVar; }
            set { AsmainTable.C3CPVar = value; RaisePropertyChanged("C3CPVar"); }
        }
        public virtual decimal? C3FPVar {
            get { return AsmainTable.C3FPVar; }
            set { AsmainTable.C3FPVar = value; RaisePropertyChanged("C3FPVar"); }
        }
        public virtual decimal? C4CPVar {
            get { return AsmainTable.C4CPVar; }
            set { AsmainTable.C4CPVar = value; RaisePropertyChanged("C4CPVar"); }
        }
        public virtual decimal? C4FPVar {
            get { return AsmainTable.C4FPVar; }
            set { AsmainTable.C4FPVar = value; RaisePropertyChanged("C4FPVar"); }
        }
        public virtual decimal? C5CPVar {
            get { return AsmainTable.C5CPVar; }
            set { AsmainTable.C5CPVar = value; RaisePropertyChanged("C5CPVar"); }
        }
        public virtual decimal? C5FPVar {
            get { return AsmainTable.C5FPVar; }
            set { AsmainTable.C5FPVar = value; RaisePropertyChanged("C5FPVar"); }
        }
        /// <summary>
        /// User1 to User5, UserM, UserS, UserO and UserP are plain string columns with no special
        /// handling; this class gives them no meaning.
        /// </summary>
        public virtual string User1 {
            get { return AsmainTable.User1; }
            set { AsmainTable.User1 = value; RaisePropertyChanged("User1"); }
        }
        public virtual string User2 {
            get { return AsmainTable.User2; }
            set { AsmainTable.User2 = value; RaisePropertyChanged("User2"); }
        }
        public virtual string User3 {
            get { return AsmainTable.User3; }
            set { AsmainTable.User3 = value; RaisePropertyChanged("User3"); }
        }
        public virtual string User4 {
            get { return AsmainTable.User4; }
            set { AsmainTable.User4 = value; RaisePropertyChanged("User4"); }
        }
        public virtual string User5 {
            get { return AsmainTable.User5; }
            set { AsmainTable.User5 = value; RaisePropertyChanged("User5"); }
        }
        public virtual string UserM {
            get { return AsmainTable.UserM; }
            set { AsmainTable.UserM = value; RaisePropertyChanged("UserM"); }
        }
        public virtual string UserS {
            get { return AsmainTable.UserS; }
            set { AsmainTable.UserS = value; RaisePropertyChanged("UserS"); }
        }
        public virtual string UserO {
            get { return AsmainTable.UserO; }
            set { AsmainTable.UserO = value; RaisePropertyChanged("UserO"); }
        }
        public virtual string UserP {
            get { return AsmainTable.UserP; }
            set { AsmainTable.UserP = value; RaisePropertyChanged("UserP"); }
        }
        /// <summary>
        /// ReplacementCost is nullable double while AverageCost and the related values below are
        /// nullable decimal, so any comparison between them needs an explicit conversion.
        /// </summary>
        public virtual double? ReplacementCost {
            get { return AsmainTable.ReplacementCost; }
            set { AsmainTable.ReplacementCost = value; RaisePropertyChanged("ReplacementCost"); }
        }
        public virtual decimal? AverageCost {
            get { return AsmainTable.AverageCost; }
            set { AsmainTable.AverageCost = value; RaisePropertyChanged("AverageCost"); }
        }
        public virtual decimal? AverageCostInventoryValue {
            get { return AsmainTable.AverageCostInventoryValue; }
            set { AsmainTable.AverageCostInventoryValue = value; RaisePropertyChanged("AverageCostInventoryValue"); }
        }
        public virtual decimal? AverageCostGmroi {
            get { return AsmainTable.AverageCostGmroi; }
            set { AsmainTable.AverageCostGmroi = value; RaisePropertyChanged("AverageCostGmroi"); }
        }
        public virtual decimal? ItemWeight {
            get { return AsmainTable.ItemWeight; }
            set { AsmainTable.ItemWeight = value; RaisePropertyChanged("ItemWeight"); }
        }
        public virtual string WeightUnit {
            get { return AsmainTable.WeightUnit; }
            set { AsmainTable.WeightUnit = value; RaisePropertyChanged("WeightUnit"); }
        }
        public virtual string UserE1 {
            get { return AsmainTable.UserE1; }
            set { AsmainTable.UserE1 = value; RaisePropertyChanged("UserE1"); }
        }
        public virtual string UserE2 {
            get { return AsmainTable.UserE2; }
            set { AsmainTable.UserE2 = value; RaisePropertyChanged("UserE2"); }
        }
        public virtual string UserE3 {
            get { return AsmainTable.UserE3; }
            set { AsmainTable.UserE3 = value; RaisePropertyChanged("UserE3"); }
        }
        public virtual string UserE4 {
            get { return AsmainTable.UserE4; }
            set { AsmainTable.UserE4 = value; RaisePropertyChanged("UserE4"); }
        }
        public virtual string UserE5 {
            get { return AsmainTable.UserE5; }
            set { AsmainTable.UserE5 = value; RaisePropertyChanged("UserE5"); }
        }
        /// <summary>
        /// UserDatetime1 to UserDatetime3 forward nullable DateTime values unchanged, in the same
        /// way as CreateDate and LastUpdate.
        /// </summary>
        public virtual DateTime? UserDatetime1 {
            get { return AsmainTable.UserDatetime1; }
            set { AsmainTable.UserDatetime1 = value; RaisePropertyChanged("UserDatetime1"); }
        }
        public virtual DateTime? UserDatetime2 {
            get { return AsmainTable.UserDatetime2; }
            set { AsmainTable.UserDatetime2 = value; RaisePropertyChanged("UserDatetime2"); }
        }
        public virtual DateTime? UserDatetime3 {
            get { return AsmainTable.UserDatetime3; }
            set { AsmainTable.UserDatetime3 = value; RaisePropertyChanged("UserDatetime3"); }
        }
        /// <summary>
        /// Members with an underscore keep the entity's own member names. Their notification
        /// strings repeat those names with the underscore, and bindings must use them as written.
        /// </summary>
        public virtual DateTime? Sybefen_MSUChangeDate {
            get { return AsmainTable.Sybefen_MSUChangeDate; }
            set { AsmainTable.Sybefen_MSUChangeDate = value; RaisePropertyChanged("Sybefen_MSUChangeDate"); }
        }
        public virtual decimal? Sybefen_MSURetail {
            get { return AsmainTable.Sybefen_MSURetail; }
            set { AsmainTable.Sybefen_MSURetail = value; RaisePropertyChanged("Sybefen_MSURetail"); }
        }
        public virtual decimal? Sybefen_MSURetailPrior {
            get { return AsmainTable.Sybefen_MSURetailPrior; }
            set { AsmainTable.Sybefen_MSURetailPrior = value; RaisePropertyChanged("Sybefen_MSURetailPrior"); }
        }
        public virtual decimal? Sybefen_SybefenRetailNew {
            get { return AsmainTable.Sybefen_SybefenRetailNew; }
            set { AsmainTable.Sybefen_SybefenRetailNew = value; RaisePropertyChanged("Sybefen_SybefenRetailNew"); }
        }
        /// <summary>
        /// Two more nullable bool flags, forwarded with all three states intact.
        /// </summary>
        public virtual bool? Sybefen_KVISku {
            get { return AsmainTable.Sybefen_KVISku; }
            set { AsmainTable.Sybefen_KVISku = value; RaisePropertyChanged("Sybefen_KVISku"); }
        }
        public virtual bool? Sybefen_KVCSku {
            get { return AsmainTable.Sybefen_KVCSku; }
            set { AsmainTable.Sybefen_KVCSku = value; RaisePropertyChanged("Sybefen_KVCSku"); }
        }
        public virtual string Sybefen_Conv {
            get { return AsmainTable.Sybefen_Conv; }
            set { AsmainTable.Sybefen_Conv = value; RaisePropertyChanged("Sybefen_Conv"); }
        }
        public virtual string Sybefen_Nbr {
            get { return AsmainTable.Sybefen_Nbr; }
            set { AsmainTable.Sybefen_Nbr = value; RaisePropertyChanged("Sybefen_Nbr"); }
        }
        public virtual string Sybefen_Sup {
            get { return AsmainTable.Sybefen_Sup; }
            set { AsmainTable.Sybefen_Sup = value; RaisePropertyChanged("Sybefen_Sup"); }
        }
        public virtual string Sybefen_Ult {
            get { return AsmainTable.Sybefen_Ult; }
            set { AsmainTable.Sybefen_Ult = value; RaisePropertyChanged("Sybefen_Ult"); }
        }
        public virtual decimal? Sybefen_MapPriceAmt {
            get { return AsmainTable.Sybefen_MapPriceAmt; }
            set { AsmainTable.Sybefen_MapPriceAmt = value; RaisePropertyChanged("Sybefen_MapPriceAmt"); }
        }
        public virtual decimal? Sybefen_ImapPriceAmt {
            get { return AsmainTable.Sybefen_ImapPriceAmt; }
            set { AsmainTable.Sybefen_ImapPriceAmt = value; RaisePropertyChanged("Sybefen_ImapPriceAmt"); }
        }
        /// <summary>
        /// The cost, margin and suggested retail columns in this group are stored values; none is
        /// recomputed here when another one changes.
        /// </summary>
        public virtual decimal? DRAVEZA_Vision1Cost {
            get { return AsmainTable.DRAVEZA_Vision1Cost; }
            set { AsmainTable.DRAVEZA_Vision1Cost = value; RaisePropertyChanged("DRAVEZA_Vision1Cost"); }
        }
        public virtual decimal? DRAVEZA_Classic3Cost {
            get { return AsmainTable.DRAVEZA_Classic3Cost; }
            set { AsmainTable.DRAVEZA_Classic3Cost = value; RaisePropertyChanged("DRAVEZA_Classic3Cost"); }
        }
        public virtual decimal? DRAVEZA_PAR1Cost {
            get { return AsmainTable.DRAVEZA_PAR1Cost; }
            set { AsmainTable.DRAVEZA_PAR1Cost = value; RaisePropertyChanged("DRAVEZA_PAR1Cost"); }
        }
        public virtual decimal? DRAVEZA_SuggestedRetail {
            get { return AsmainTable.DRAVEZA_SuggestedRetail; }
            set { AsmainTable.DRAVEZA_SuggestedRetail = value; RaisePropertyChanged("DRAVEZA_SuggestedRetail"); }
        }
        public virtual decimal? ListPrice {
            get { return AsmainTable.ListPrice; }
            set { AsmainTable.ListPrice = value; RaisePropertyChanged("ListPrice"); }
        }
        public virtual decimal? MfgCost {
            get { return AsmainTable.MfgCost; }
            set { AsmainTable.MfgCost = value; RaisePropertyChanged("MfgCost"); }
        }
        public virtual decimal? DRAVEZA_SuggClassicMargin {
            get { return AsmainTable.DRAVEZA_SuggClassicMargin; }
            set { AsmainTable.DRAVEZA_SuggClassicMargin = value; RaisePropertyChanged("DRAVEZA_SuggClassicMargin"); }
        }
        public virtual decimal? DRAVEZA_SuggVisionMargin {
            get { return AsmainTable.DRAVEZA_SuggVisionMargin; }
            set { AsmainTable.DRAVEZA_SuggVisionMargin = value; RaisePropertyChanged("DRAVEZA_SuggVisionMargin"); }
        }
        public virtual decimal? DRAVEZA_SuggPARMargin {
            get { return AsmainTable.DRAVEZA_SuggPARMargin; }
            set { AsmainTable.DRAVEZA_SuggPARMargin = value; RaisePropertyChanged("DRAVEZA_SuggPARMargin"); }
        }
        public virtual string DRAVEZA_SubstituteItem {
            get { return AsmainTable.DRAVEZA_SubstituteItem; }
            set { AsmainTable.DRAVEZA_SubstituteItem = value; RaisePropertyChanged("DRAVEZA_SubstituteItem"); }
        }
        public virtual string DRAVEZA_SubstituteItem2 {
            get { return AsmainTable.DRAVEZA_SubstituteItem2; }
            set { AsmainTable.DRAVEZA_SubstituteItem2 = value; RaisePropertyChanged("DRAVEZA_SubstituteItem2"); }
        }
        public virtual string DRAVEZA_StatusCode {
            get { return AsmainTable.DRAVEZA_StatusCode; }
            set { AsmainTable.DRAVEZA_StatusCode = value; RaisePropertyChanged("DRAVEZA_StatusCode"); }
        }
        public virtual string DRAVEZA_Taxonomy1 {
            get { return AsmainTable.DRAVEZA_Taxonomy1; }
            set { AsmainTable.DRAVEZA_Taxonomy1 = value; RaisePropertyChanged("DRAVEZA_Taxonomy1"); }
        }
        public virtual string DRAVEZA_Taxonomy2 {
            get { return AsmainTable.DRAVEZA_Taxonomy2; }
            set { AsmainTable.DRAVEZA_Taxonomy2 = value; RaisePropertyChanged("DRAVEZA_Taxonomy2"); }
        }
        public virtual string DRAVEZA_Taxonomy3 {
            get { return AsmainTable.DRAVEZA_Taxonomy3; }
            set { AsmainTable.DRAVEZA_Taxonomy3 = value; RaisePropertyChanged("DRAVEZA_Taxonomy3"); }
        }
        public virtual string DRAVEZA_Taxonomy4 {
            get { return AsmainTable.DRAVEZA_Taxonomy4; }
            set { AsmainTable.DRAVEZA_Taxonomy4 = value; RaisePropertyChanged("DRAVEZA_Taxonomy4"); }
        }
        public virtual string DRAVEZA_Taxonomy1Desc {
            get { return AsmainTable.DRAVEZA_Taxonomy1Desc; }
            set { AsmainTable.DRAVEZA_Taxonomy1Desc = value; RaisePropertyChanged("DRAVEZA_Taxonomy1Desc"); }
        }
        public virtual string DRAVEZA_Taxonomy2Desc {
            get { return AsmainTable.DRAVEZA_Taxonomy2Desc; }
            set { AsmainTable.DRAVEZA_Taxonomy2Desc = value; RaisePropertyChanged("DRAVEZA_Taxonomy2Desc"); }
        }
        public virtual string DRAVEZA_Taxonomy3Desc {
            get { return AsmainTable.DRAVEZA_Taxonomy3Desc; }
            set { AsmainTable.DRAVEZA_Taxonomy3Desc = value; RaisePropertyChanged("DRAVEZA_Taxonomy3Desc"); }
        }
        public virtual string DRAVEZA_Taxonomy4Desc {
            get { return AsmainTable.DRAVEZA_Taxonomy4Desc; }
            set { AsmainTable.DRAVEZA_Taxonomy4Desc = value; RaisePropertyChanged("DRAVEZA_Taxonomy4Desc"); }
        }
        /// <summary>
        /// Nullable int members such as this one and the two below reach bindings as null, not
        /// zero, when the entity has no value.
        /// </summary>
        public virtual int? lineitemkeyPH {
            get { return AsmainTable.lineitemkeyPH; }
            set { AsmainTable.lineitemkeyPH = value; RaisePropertyChanged("lineitemkeyPH"); }
        }
        public virtual int? ExceptionIcon {
            get { return AsmainTable.ExceptionIcon; }
            set { AsmainTable.ExceptionIcon = value; RaisePropertyChanged("ExceptionIcon"); }
        }
        public virtual int? filekey {
            get { return AsmainTable.filekey; }
            set { AsmainTable.filekey = value; RaisePropertyChanged("filekey"); }
        }
        public virtual string tablememberpurchases {
            get { return AsmainTable.tablememberpurchases; }
            set { AsmainTable.tablememberpurchases = value; RaisePropertyChanged("tablememberpurchases"); }
        }
        public virtual string costCode {
            get { return AsmainTable.costCode; }
            set { AsmainTable.costCode = value; RaisePropertyChanged("costCode"); }
        }
        /// <summary>
        /// The Zone price columns are separate from Retail and Level1 to Level5. Setting one does
        /// not update or notify its counterpart.
        /// </summary>
        public virtual decimal? RetailZone {
            get { return AsmainTable.RetailZone; }
            set { AsmainTable.RetailZone = value; RaisePropertyChanged("RetailZone"); }
        }
        public virtual decimal? Level1Zone {
            get { return AsmainTable.Level1Zone; }
            set { AsmainTable.Level1Zone = value; RaisePropertyChanged("Level1Zone"); }
        }
        public virtual decimal? Level2Zone {
            get { return AsmainTable.Level2Zone; }
            set { AsmainTable.Level2Zone = value; RaisePropertyChanged("Level2Zone"); }
        }
        public virtual decimal? Level3Zone {
            get { return AsmainTable.Level3Zone; }
            set { AsmainTable.Level3Zone = value; RaisePropertyChanged("Level3Zone"); }
        }
        public virtual decimal? Level4Zone {
            get { return AsmainTable.Level4Zone; }
            set { AsmainTable.Level4Zone = value; RaisePropertyChanged("Level4Zone"); }
        }
        public virtual decimal? Level5Zone {
            get { return AsmainTable.Level5Zone; }
            set { AsmainTable.Level5Zone = value; RaisePropertyChanged("Level5Zone"); }
        }
        /// <summary>
        /// Lock is a string forwarded like any other. No setter in this class reads it, so it does
        /// not block edits made through this view model.
        /// </summary>
        public virtual string VendorOwned {
            get { return AsmainTable.VendorOwned; }
            set { AsmainTable.VendorOwned = value; RaisePropertyChanged("VendorOwned"); }
        }
        public virtual string Lock {
            get { return AsmainTable.Lock; }
            set { AsmainTable.Lock = value; RaisePropertyChanged("Lock"); }
        }
        /// <summary>
        /// HasZonePricing is a string, not a bool, and nothing in this class reads it to switch
        /// between the zone and non-zone columns.
        /// </summary>
        public virtual string HasZonePricing {
            get { return AsmainTable.HasZonePricing; }
            set { AsmainTable.HasZonePricing = value; RaisePropertyChanged("HasZonePricing"); }
        }
        public virtual string StoreGroup {
            get { return AsmainTable.StoreGroup; }
            set { AsmainTable.StoreGroup = value; RaisePropertyChanged("StoreGroup"); }
        }
        public virtual string UPC {
            get { return AsmainTable.UPC; }
            set { AsmainTable.UPC = value; RaisePropertyChanged("UPC"); }
        }
        public virtual string ProductCode {
            get { return AsmainTable.ProductCode; }
            set { AsmainTable.ProductCode = value; RaisePropertyChanged("ProductCode"); }
        }
        /// <summary>
        /// Formula1 to Formula3 are non-nullable decimal, unlike the other price columns, so they
        /// can never be null and a null coming from a binding cannot be assigned to them.
        /// </summary>
        public virtual decimal Formula1 {
            get { return AsmainTable.Formula1; }
            set { AsmainTable.Formula1 = value; RaisePropertyChanged("Formula1"); }
        }
        public virtual decimal Formula2 {
            get { return AsmainTable.Formula2; }
            set { AsmainTable.Formula2 = value; RaisePropertyChanged("Formula2"); }
        }
        public virtual decimal Formula3 {
            get { return AsmainTable.Formula3; }
            set { AsmainTable.Formula3 = value; RaisePropertyChanged("Formula3"); }
        }

        /// <summary>
        /// Static1ViewModel to Static5ViewModel are object-typed auto-properties that live on this
        /// view model, not on the entity. As declared here their setters raise no change
        /// notification, so assigning one does not refresh bindings that read it.
        /// </summary>
        public virtual object Static1ViewModel { get; set; }
        public virtual object Static2ViewModel { get; set; }
        public virtual object Static3ViewModel { get; set; }
        public virtual object Static4ViewModel { get; set; }
        public virtual object Static5ViewModel { get; set; }
        /// <summary>
        /// Get-only and set once in the constructor. It exposes the wrapped entity itself, and any
        /// change made through it bypasses the notifications raised by the setters above.
        /// </summary>
        public mainTable AsmainTable { get; }

        /// <summary>
        /// Derived from Static1ViewModel alone and never notified, so a binding sees a new value
        /// only when something raises IsFuturePriceEditable by name or the binding re-reads it.
        /// </summary>
        public virtual bool IsFuturePriceEditable {
            get {
                // The as cast gives null when Static1ViewModel is null or holds any other type,
                // and the null check on the next line turns both cases into false.
                var mi9 = Static1ViewModel as Mi9MainRetailtemViewModel;
                // True only when OptionSelectedIndex is exactly 2; 0, 1 or any other value gives
                // false. A change to that index on the other object raises nothing on this view
                // model.
                return (mi9 != null) && (mi9.OptionSelectedIndex == 2);
            }
        }
    }
}

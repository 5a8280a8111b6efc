/*
 * Holds one row of week values for a department, class and fineline. Each week is its own int?
 * property, Week1 through Week52, with no array behind them. Because the weeks are fixed
 * properties, code that walks them must name each one or build each name, and a number outside 1
 * to 52 matches no property.
 */
namespace AlveTro.Common.Models.EpicorCompass
{
    public class cw_SafetyStock
    {
        /// <summary>
        /// The three strings above the weeks are the only data that is not a week value, and
        /// nothing here requires any of them to be set.
        /// </summary>
        public string Department { get; set; }
        public string Class { get; set; }
        public string Fineline { get; set; }
        /// <summary>
        /// Each week is null until set, so a sum over the weeks must decide how to count null; for
        /// example, with Week1 = 4 and Week2 unset, GetValueOrDefault gives 4 + 0 = 4.
        /// </summary>
        public int? Week1 { get; set; }
        public int? Week2 { get; set; }
        public int? Week3 { get; set; }
        public int? Week4 { get; set; }
        public int? Week5 { get; set; }
        public int? Week6 { get; set; }
        public int? Week7 { get; set; }
        public int? Week8 { get; set; }
        public int? Week9 { get; set; }
        public int? Week10 { get; set; }
        public int? Week11 { get; set; }
        public int? Week12 { get; set; }
        public int? Week13 { get; set; }
        public int? Week14 { get; set; }
        public int? Week15 { get; set; }
        public int? Week16 { get; set; }
        public int? Week17 { get; set; }
        public int? Week18 { get; set; }
        public int? Week19 { get; set; }
        public int? Week20 { get; set; }
        public int? Week21 { get; set; }
        public int? Week22 { get; set; }
        public int? Week23 { get; set; }
        public int? Week24 { get; set; }
        public int? Week25 { get; set; }
        public int? Week26 { get; set; }
        public int? Week27 { get; set; }
        public int? Week28 { get; set; }
        public int? Week29 { get; set; }
        public int? Week30 { get; set; }
        public int? Week31 { get; set; }
        public int? Week32 { get; set; }
        public int? Week33 { get; set; }
        public int? Week34 { get; set; }
        public int? Week35 { get; set; }
        public int? Week36 { get; set; }
        public int? Week37 { get; set; }
        public int? Week38 { get; set; }
        public int? Week39 { get; set; }
        public int? Week40 { get; set; }
        public int? Week41 { get; set; }
        public int? Week42 { get; set; }
        public int? Week43 { get; set; }
        public int? Week44 { get; set; }
        public int? Week45 { get; set; }
        public int? Week46 { get; set; }
        public int? Week47 { get; set; }
        public int? Week48 { get; set; }
        public int? Week49 { get; set; }
        public int? Week50 { get; set; }
        public int? Week51 { get; set; }
        public int? Week52 { get; set; }
    }
}

/*
 * Public fields for one row of department, item, store and history data. Strings start empty, and
 * nothing validates or converts the values.
 */
namespace AlveTro.Epicor.Infile;



public class INDataModel
{
    public string AVENDOR = string.Empty;
    /// <summary>
    /// The cost fields are double, while prices, on-hand, histories and promo dollars are decimal
    /// and unit counts are int, so combining double and decimal needs an explicit conversion.
    /// </summary>
    public double AVERAGECOST;
    public string CLASSNumber = string.Empty;
    public decimal CURRENTPRICE;
    public string DEPT = string.Empty;
    public string DEPTNAME = string.Empty;
    public string DESCRIPTION = string.Empty;
    public decimal HISTORY0;
    public decimal HISTORY1;
    public decimal HISTORY10;
    public decimal HISTORY11;
    public decimal HISTORY12;
    public decimal HISTORY2;
    public decimal HISTORY3;
    public decimal HISTORY4;
    public decimal HISTORY5;
    public decimal HISTORY6;
    public decimal HISTORY7;
    public decimal HISTORY8;
    public decimal HISTORY9;
    public int LASTYEARUNITS;
    public string LOCATION = string.Empty;
    public int LYPROMOUNITS;
    public double MANUFACTURERCOST;
    public decimal ONHAND;
    public int ORDERMULTIPLE;
    public string POPULARITYCODE = string.Empty;
    public string PRIMEVENDOR = string.Empty;
    public string PRODUCTGROUP = string.Empty;
    public double REPLACEMENTCOST;
    public string SEQUENCE = string.Empty;
    public string SKU = string.Empty;
    public string STORENUMBER = string.Empty;
    public decimal YTDPROMODOLLARS;
    public int YTDPROMOUNITS;
}

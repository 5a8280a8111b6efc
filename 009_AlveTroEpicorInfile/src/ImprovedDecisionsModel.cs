/*
 * Ten public fields describing an item's vendor, department, class, description, price and order
 * multiple, with every string starting empty.
 */
namespace AlveTro.Epicor.Infile;



public class ImprovedDecisionsModel
{
    public string AVENDOR = string.Empty;
    public string CLASSNumber = string.Empty;
    public decimal CURRENTPRICE;
    public string DEPT = string.Empty;
    public string DEPTName = string.Empty;
    public string DESCRIPTION = string.Empty;
    public int ORDERMULTIPLE;
    public string PRODUCTGROUP = string.Empty;
    public string SKU = string.Empty;
    public string UPC = string.Empty;
}

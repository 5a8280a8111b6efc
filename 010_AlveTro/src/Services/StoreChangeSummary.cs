namespace AlveTro.Services;

/// <summary>
/// One row of the change summary after a strategy run: for a store (or store group) the number of
/// price increases and decreases, the average change, the change weighted by each of the last
/// twelve months' units (H1..H12) and by the inventory on hand. Read by Dapper from the summary
/// SQL, whose column aliases are these property names.
/// </summary>
public class StoreChangeSummary
{
    public string StoreNumber { get; set; } = string.Empty;

    public string GroupName { get; set; } = string.Empty;

    public int Increases { get; set; }

    public int Decreases { get; set; }

    public decimal AvgChg { get; set; }

    public decimal H1 { get; set; }
    public decimal H2 { get; set; }
    public decimal H3 { get; set; }
    public decimal H4 { get; set; }
    public decimal H5 { get; set; }
    public decimal H6 { get; set; }
    public decimal H7 { get; set; }
    public decimal H8 { get; set; }
    public decimal H9 { get; set; }
    public decimal H10 { get; set; }
    public decimal H11 { get; set; }
    public decimal H12 { get; set; }

    public decimal InvValue { get; set; }
}

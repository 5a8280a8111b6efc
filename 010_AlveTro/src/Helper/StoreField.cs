namespace AlveTro.Helper;

/// <summary>
/// The main table's price columns the generated difference and variance SQL refers to by name.
/// </summary>
public enum StoreField
{
    CurrentPrice,
    FuturePrice,
    Retail,
    Level1,
    Level2,
    Level3,
    Comp1,
    Comp2,
    Comp3,
    Comp4,
    Comp5
}

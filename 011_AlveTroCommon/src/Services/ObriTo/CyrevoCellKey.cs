namespace AlveTro.Common.Services.ObriTo;

// One cell of the grid: department x category x sub-category x product group,
// per store and awareness class.
public readonly record struct CyrevoCellKey(
    string Store,
    string Dept,
    char Awareness,
    bool LowPrice,
    string Category = "",
    string SubCategory = "",
    string ProductGroup = "")
{
    // The code at one depth: 1 department, 2 category, 3 sub-category,
    // 4 product group.
    public string Code(int depth) => depth switch
    {
        1 => Dept,
        2 => Category,
        3 => SubCategory,
        4 => ProductGroup,
        _ => string.Empty
    };
}

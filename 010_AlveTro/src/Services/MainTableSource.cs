/*
 * Cases for how main tables were sourced; SingleTable is zero and so the default.
 */
namespace AlveTro.Services
{
    public enum MainTableSource
    {
        SingleTable,
        StoreGroupTables,
        AllMainTables,
        GroupingFallback,
        EmptyDatabase
    }
}

/*
 * Carries the count of imported records and an optional elapsed time.
 */
namespace AlveTro.Services.ImportData
{
    public record Mi9DataToMainTableResult(long RecordImported, TimeSpan? ElapsedTimeSpan = null);
}

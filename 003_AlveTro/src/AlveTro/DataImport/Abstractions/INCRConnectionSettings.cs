/*
 * Exposes one read-only connection string, DefaultNCRConnection.
 */
namespace AlveTro.DataImport.Abstractions
{
    public interface INCRConnectionSettings
    {
        string DefaultNCRConnection { get; }
    }
}

/*
 * Mi9 file layouts: TeamFiles or AllStoresCsv.
 */
namespace AlveTro.DataImport.Services.Mi9;

public enum Mi9FileLayoutKind
{
    TeamFiles,
    AllStoresCsv
}

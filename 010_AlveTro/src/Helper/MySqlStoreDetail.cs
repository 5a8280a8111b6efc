namespace AlveTro.Helper;

/// <summary>
/// The MySQL-side detail of a store being imported (see <see cref="IStoreImportInfoHelper"/>).
/// No caller reads members of it yet.
/// </summary>
public class MySqlStoreDetail
{
}

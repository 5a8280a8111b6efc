namespace AlveTro.Common.Helper;

/// <summary>
/// The statements used to read and convert Mi9 store groups held in StoreGroups and StoreManagerInfo.
///
/// The join key is the branch number: StoreManagerInfo.PosStoreNumber, trimmed, against the Mi9
/// branch list BranchCode.
/// </summary>
public static class Mi9StoreGroupSql
{
    /// <summary>OptionGroup key for the one-time conversion.</summary>
    public const string MigrationKey = "MI9_STORE_GROUPS_FROM_MI9STOREMANAGER";

    /// <summary>
    /// The membership join as a derived table, interpolated into the other queries below rather
    /// than repeated.
    /// </summary>
    public const string MembersSubquery =
        "(SELECT LTRIM(RTRIM(m.PosStoreNumber)) AS BranchCode, sg.GroupName, sg.ID AS StoreGroupId,\r\n        m.IgnoreRetailForGroupPrice\r\n"
      + " FROM StoreManagerInfo m\r\n"
      + " INNER JOIN StoreGroups sg ON sg.ID = m.StoreGroupID\r\n"
      + " WHERE m.Excluded = 0 AND m.DeleteDate IS NULL\r\n"
      + "   AND LEN(LTRIM(RTRIM(ISNULL(m.PosStoreNumber, '')))) > 0\r\n"
      + "   AND LEN(LTRIM(RTRIM(ISNULL(sg.GroupName, '')))) > 0)";

    /// <summary>Distinct group names this connection's StoreManagerInfo holds.</summary>
    public const string GroupNamesSql =
        "SELECT DISTINCT g.GroupName FROM " + MembersSubquery + " g ORDER BY g.GroupName";

    /// <summary>
    /// Distinct group names over only the given branches. The caller supplies the branch codes
    /// through a Dapper list parameter.
    /// </summary>
    public const string GroupNamesForBranchesSql =
        "SELECT DISTINCT g.GroupName FROM " + MembersSubquery + " g WHERE g.BranchCode IN @BranchCodes";

    /// <summary>
    /// Which branches of one group StoreManagerInfo currently holds, in branch code order.
    /// </summary>
    public const string MembersOfGroupSql =
        "SELECT g.BranchCode FROM " + MembersSubquery + " g WHERE g.GroupName = @GroupName ORDER BY " +
        "CASE WHEN g.BranchCode LIKE '[0-9]%'\r\n" +
        "     THEN CAST(SUBSTRING(g.BranchCode, 1, PATINDEX('%[^0-9]%', g.BranchCode + 'A') - 1) AS INT)\r\n" +
        "     ELSE 2147483647 END,\r\n" +
        "CASE WHEN g.BranchCode LIKE '[A-Z]%' THEN LEFT(g.BranchCode, 1) ELSE 'Z' END,\r\n" +
        "CASE WHEN g.BranchCode LIKE '[A-Z][0-9]%'\r\n" +
        "     THEN CAST(SUBSTRING(g.BranchCode, 2, PATINDEX('%[^0-9]%', SUBSTRING(g.BranchCode, 2, LEN(g.BranchCode)) + 'A') - 1) AS INT)\r\n" +
        "     ELSE 0 END,\r\n" +
        "g.BranchCode";

    /// <summary>
    /// Branch code order: leading-digit run first, then branch letter, then that letter's trailing
    /// digits, then BranchCode, so that a plain text sort does not put 10 between 1 and 11.
    /// </summary>
    public const string BranchCodeOrderBy =
        "CASE WHEN g.BranchCode LIKE '[0-9]%'\r\n" +
        "     THEN CAST(SUBSTRING(g.BranchCode, 1, PATINDEX('%[^0-9]%', g.BranchCode + 'A') - 1) AS INT)\r\n" +
        "     ELSE 2147483647 END,\r\n" +
        "CASE WHEN g.BranchCode LIKE '[A-Z]%' THEN LEFT(g.BranchCode, 1) ELSE 'Z' END,\r\n" +
        "CASE WHEN g.BranchCode LIKE '[A-Z][0-9]%'\r\n" +
        "     THEN CAST(SUBSTRING(g.BranchCode, 2, PATINDEX('%[^0-9]%', SUBSTRING(g.BranchCode, 2, LEN(g.BranchCode)) + 'A') - 1) AS INT)\r\n" +
        "     ELSE 0 END,\r\n" +
        "g.BranchCode";

    /// <summary>
    /// Counts the live StoreManagerInfo rows that already belong to a store group.
    /// </summary>
    public const string HasConvertedGroupsSql =
        "SELECT COUNT(*) FROM StoreManagerInfo m\r\n" +
        "INNER JOIN StoreGroups sg ON sg.ID = m.StoreGroupID\r\n" +
        "WHERE m.DeleteDate IS NULL";

    /// <summary>
    /// Group creation, membership, and StoreGroupDetail. The latter is keyed
    /// StoreGroupDetail.POSStoreNumber against StoreManagerInfo.PosStoreNumber, the branch number.
    /// </summary>
    public const string ConvertSql =
        "-- 1. Groups from the branch list's distinct group names.\r\n" +
        "INSERT INTO StoreGroups (GroupName, Active, FromMMDataExtractorService, CreateDate, LastUpdate)\r\n" +
        "SELECT DISTINCT LTRIM(RTRIM(b.GroupName)), 1, 0, GETDATE(), GETDATE()\r\n" +
        "FROM Mi9StoreManager b\r\n" +
        "WHERE b.DeleteDate IS NULL AND NULLIF(LTRIM(RTRIM(b.GroupName)), '') IS NOT NULL\r\n" +
        "  AND NOT EXISTS (SELECT 1 FROM StoreGroups g WHERE g.GroupName = LTRIM(RTRIM(b.GroupName)));\r\n" +
        "\r\n" +
        "-- 2. Membership: a branch-matched row with no group, or a group that is gone, takes the branch list's.\r\n" +
        "UPDATE m\r\n" +
        "   SET StoreGroupID = g.ID, LastUpdate = GETDATE()\r\n" +
        "FROM StoreManagerInfo m\r\n" +
        "INNER JOIN Mi9StoreManager b ON LTRIM(RTRIM(b.BranchCode)) = LTRIM(RTRIM(m.PosStoreNumber)) AND b.DeleteDate IS NULL\r\n" +
        "INNER JOIN StoreGroups g ON g.GroupName = LTRIM(RTRIM(b.GroupName))\r\n" +
        "WHERE m.DeleteDate IS NULL\r\n" +
        "  AND (m.StoreGroupID IS NULL OR NOT EXISTS (SELECT 1 FROM StoreGroups x WHERE x.ID = m.StoreGroupID));\r\n" +
        "\r\n" +
        "-- 3. StoreGroupDetail follows StoreManagerInfo, keyed the way the Store Manager window keys it.\r\n" +
        "UPDATE d\r\n" +
        "   SET StoreGroups_ID = m.StoreGroupID, LastUpdate = GETDATE()\r\n" +
        "FROM StoreGroupDetail d\r\n" +
        "INNER JOIN StoreManagerInfo m ON d.POSStoreNumber COLLATE Latin1_General_CS_AS = LTRIM(RTRIM(m.PosStoreNumber))\r\n" +
        "WHERE m.DeleteDate IS NULL AND m.StoreGroupID IS NOT NULL AND d.StoreGroups_ID <> m.StoreGroupID;\r\n" +
        "\r\n" +
        "INSERT INTO StoreGroupDetail (StoreGroups_ID, StoreNumber, POSStoreNumber, EpicorStoreNumber, LastUpdate)\r\n" +
        "SELECT m.StoreGroupID, ISNULL(LTRIM(RTRIM(m.VendorStoreNumber)), ''), LTRIM(RTRIM(m.PosStoreNumber)), NULL, GETDATE()\r\n" +
        "FROM StoreManagerInfo m\r\n" +
        "WHERE m.DeleteDate IS NULL AND m.StoreGroupID IS NOT NULL\r\n" +
        "  AND LEN(LTRIM(RTRIM(ISNULL(m.PosStoreNumber, '')))) > 0\r\n" +
        "  AND NOT EXISTS (SELECT 1 FROM StoreGroupDetail d\r\n" +
        "                  WHERE d.POSStoreNumber COLLATE Latin1_General_CS_AS = LTRIM(RTRIM(m.PosStoreNumber)));";

    /// <summary>
    /// Marks a StoreManagerInfo row excluded when the branch list has it excluded.
    /// </summary>
    public const string MirrorExclusionOnceSql =
        "UPDATE m\r\n" +
        "   SET Excluded = 1, LastUpdate = GETDATE()\r\n" +
        "FROM StoreManagerInfo m\r\n" +
        "INNER JOIN Mi9StoreManager b ON LTRIM(RTRIM(b.BranchCode)) = LTRIM(RTRIM(m.PosStoreNumber)) AND b.DeleteDate IS NULL\r\n" +
        "WHERE m.DeleteDate IS NULL AND ISNULL(b.Excluded, 0) = 1 AND m.Excluded = 0";
}

/*
 * Derives a group's table name; for example, group "East" gives "StoreGroup_East_mainTable".
 */
namespace AlveTro.Common.Models
{
    public class GroupTableInfo
    {
        public GroupTableInfo(string groupName)
        {
            GroupName = groupName;
        }

        public string GroupName { get; set; }

        public string GroupTableName => "StoreGroup_" + GroupName + "_mainTable";
    }
}

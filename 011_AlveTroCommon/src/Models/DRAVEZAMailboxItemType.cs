/*
 * Names five mailbox item kinds, valued 0 to 4 in declaration order.
 */
namespace AlveTro.Common.Models;

public enum DRAVEZAMailboxItemType
{
    FTPFile,
    LocalFile,
    Local,
    LocalFolder,
    Normal,
}

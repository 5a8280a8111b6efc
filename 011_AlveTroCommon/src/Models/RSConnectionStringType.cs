/*
 * Connection string kinds; Unknown is 0, so it is the default value.
 */
namespace AlveTro.Common.Models;
public enum RSConnectionStringType
{
    Unknown,
    Local,
    mainServer
}

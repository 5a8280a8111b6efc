/*
 * Holds a single role identifier as a settable string, null until assigned.
 */
namespace AlveTro.Common.Models.EpicorCompass;

public class Role
{
    public string RoleId { get; set; }
}

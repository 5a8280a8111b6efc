/*
 * Pairs a role identifier with a user identifier; both strings start null.
 */
namespace AlveTro.Common.Models.EpicorCompass;

public class RoleUser
{
    public string RoleId { get; set; }
    public string UserId { get; set; }
}

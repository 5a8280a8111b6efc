/*
 * Holds a user id, a login id and a password as three plain strings, with no checks or encoding
 * applied.
 */
namespace AlveTro.Common.Models.EpicorCompass;


public class e4w_UserInfo {
    public string EagleUserID { get; set; }
        
    public string TODLoginID { get; set; }
        
    public string TODLoginPassword { get; set; }
}

/*
 * Sign-in mode; WindowsAuthentication is zero, so it is the default.
 */
namespace AlveTro.Models;

public enum AuthenticationMode
{
    WindowsAuthentication = 0,
    SqlServerAuthentication = 1
}

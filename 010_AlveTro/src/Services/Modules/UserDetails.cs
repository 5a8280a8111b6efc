using System;

namespace AlveTro.Services.Modules;

/// <summary>
/// The user the app list is asked for: the Windows user running the program.
/// </summary>
public class UserDetails
{
    public string UserName { get; } = Environment.UserName;
}

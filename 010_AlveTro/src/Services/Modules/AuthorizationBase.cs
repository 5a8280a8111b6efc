using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using AlveTro.Models;

namespace AlveTro.Services.Modules;

/// <summary>
/// Reads the apps a user is authorized for from the app list whose address is the AppListAddress
/// entry of the app's appSettings. No address is built in.
/// </summary>
public class AuthorizationBase(UserDetails userDetails)
{
    public const string AppListAddressSetting = "AppListAddress";

    /// <summary>
    /// The app list for the user, sent as the "user" query value; empty, without a request, when
    /// no address is set. A failed request throws HttpRequestException, and one that runs past
    /// timeout is cancelled.
    /// </summary>
    public async Task<List<AuthorizedApp>> GetApps(TimeSpan timeout)
    {
        string? address = ConfigurationManager.AppSettings[AppListAddressSetting];
        if (string.IsNullOrWhiteSpace(address))
        {
            return new List<AuthorizedApp>();
        }

        string separator = address.Contains('?') ? "&" : "?";
        using var httpClient = new HttpClient { Timeout = timeout };
        return await httpClient.GetFromJsonAsync<List<AuthorizedApp>>(
                   $"{address}{separator}user={Uri.EscapeDataString(userDetails.UserName)}")
               ?? new List<AuthorizedApp>();
    }
}

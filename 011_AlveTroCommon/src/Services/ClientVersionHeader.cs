using System.Net.Http;

namespace AlveTro.Common.Services
{
    // Every connection the desktop manager opens to the cloud manager identifies itself with
    // this header. The value lets the web app's Security log attribute logins and bad requests
    // to an exact client build, which is otherwise indistinguishable from a browser.
    public static class ClientVersionHeader
    {
        public const string Name = "X-MM-Version";

        // The header is safe to send because the cloud manager ignores unknown headers. It is
        // still restricted to requests that actually go to the manager, so nothing that calls
        // out to a money-manager's own server ever learns which version is running.
        public static bool IsManagerHost(System.Uri? uri)
        {
            // A null URI or a relative URI without a host is treated as not the manager, so no
            // header is added.
            var host = uri?.Host;
            if (string.IsNullOrEmpty(host))
            {
                return false;
            }
            // Subdomain matches require the leading dot, so a host such as "xcloudmanager.example"
            // does not match. The app host and localhost match only exactly.
            return host.Equals("cloudmanager.example", System.StringComparison.OrdinalIgnoreCase)
                || host.EndsWith(".cloudmanager.example", System.StringComparison.OrdinalIgnoreCase)
                // Legacy hostname.
                || host.Equals("legacy-manager.example", System.StringComparison.OrdinalIgnoreCase)
                || host.EndsWith(".legacy-manager.example", System.StringComparison.OrdinalIgnoreCase)
                || host.Equals("cloudmanager-app.example", System.StringComparison.OrdinalIgnoreCase)
                || host.Equals("localhost", System.StringComparison.OrdinalIgnoreCase);
        }

        public static void AddTo(HttpRequestMessage request, string version)
        {
            // A blank version or a non-manager host leaves the request untouched, with no header
            // added or removed.
            if (string.IsNullOrWhiteSpace(version) || !IsManagerHost(request.RequestUri))
            {
                return;
            }
            // Remove first: TryAddWithoutValidation appends, and a second value on top of an
            // existing one would make the cloud manager read a comma-joined string.
            request.Headers.Remove(Name);
            request.Headers.TryAddWithoutValidation(Name, version);
        }
    }

    public sealed class ClientVersionHeaderHandler : DelegatingHandler
    {
        private readonly string _version;

        public ClientVersionHeaderHandler(string version)
        {
            _version = version;
        }

        protected override System.Threading.Tasks.Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request,
            System.Threading.CancellationToken cancellationToken)
        {
            // Runs on every send through this handler, and a resent request still carries a single
            // value because AddTo replaces it.
            ClientVersionHeader.AddTo(request, _version);
            return base.SendAsync(request, cancellationToken);
        }
    }
}

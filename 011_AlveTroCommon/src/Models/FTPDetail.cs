/*
 * Describes the FTP settings for one configuration type: address, port, credentials, server type
 * and a secure flag. The list of allowed server types is supplied at construction and kept out of
 * JSON. When that list is non-empty, a server type becomes required, and Valid checks this along
 * with the address and port.
 */
namespace AlveTro.Common.Models
{
    using AlveTro.Common.Enums;

    public class FTPDetail
    {
        public FTPDetail(EagleServerFTPConfigurationType fTPConfigurationType, bool Enabled, List<string>? serverTypes)
        {
            FTPConfigurationType = fTPConfigurationType;
            this.Enabled = Enabled;
            ServerTypes = serverTypes;
        }

        public EagleServerFTPConfigurationType FTPConfigurationType { get; set; }

        public string IPAddress { get; set; } = string.Empty;

        public string ServerName { get; set; } = string.Empty;

        public string Port { get; set; } = string.Empty;

        public string UserName { get; set; } = string.Empty;

        public string Password { get; set; } = string.Empty;

        public string ServerType { get; set; } = string.Empty;

        public bool SecureFTP { get; set; }

        public bool Enabled { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public List<string>? ServerTypes { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public bool ShowServerType
        {
            get
            {
                // True only when a list was given and it has at least one entry; a null or empty
                // list hides the choice.
                return ServerTypes != null && ServerTypes.Count > 0 ? true : false;
            }
        }

        [Newtonsoft.Json.JsonIgnore]
        public bool Valid
        {
            get
            {
                // An empty address or port fails validation whatever the other fields hold; Port
                // is text, so its content is not checked as a number.
                if (string.IsNullOrEmpty(IPAddress) || string.IsNullOrEmpty(Port))
                {
                    return false;
                }

                if (ShowServerType && string.IsNullOrEmpty(ServerType))
                {
                    return false;
                }

                return true;
            }
        }
    }
}

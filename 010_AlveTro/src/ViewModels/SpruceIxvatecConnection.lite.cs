/*
 * Plain data holder for one connection's settings: database name, credentials, address or domain,
 * a POS store number and excluded stores, plus flags for whether it is active and whether to use
 * the IP address or group section.
 */
using DevExpress.Mvvm;
using AlveTro.Services.ConfigurationServices.Models;

namespace AlveTro.ViewModels
{
    public class SpruceIxvatecConnectionPOCO
    {
        public bool Active { get; set; }
        public string DatabaseName { get; set; } = string.Empty;
        public string Domain { get; set; } = string.Empty;
        public string ExcludeStores { get; set; } = string.Empty;
        public string IPAddress { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
        public string POSStoreNumber { get; set; } = string.Empty;
        public string Username { get; set; } = string.Empty;
        public bool UseGroupSection { get; set; }
        public bool UseIPAddress { get; set; }
    }
}

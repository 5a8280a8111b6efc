using AlveTro.Common.Enums;
using System.ComponentModel;

namespace AlveTro.Common.Models
{
    public class SqlServerInstance : INotifyPropertyChanged
    {
        private string _serverName = string.Empty;
        private string _instanceName = string.Empty;
        private string _version = string.Empty;
        private bool _isOnline;
        private string _edition = string.Empty;
        private bool _isLocal;
        private bool _isClustered;

        public string ServerName
        {
            get => _serverName;
            set { _serverName = value; OnPropertyChanged(nameof(ServerName)); }
        }

        public bool IsClustered
        {
            get => _isClustered;
            set { _isClustered = value; OnPropertyChanged(nameof(IsClustered)); }
        }

        public bool IsLocal
        {
            get => _isLocal;
            set { _isLocal = value; OnPropertyChanged(nameof(IsLocal)); }
        }

        public string Version
        {
            get => _version;
            set { _version = value; OnPropertyChanged(nameof(Version)); }
        }

        public string InstanceName
        {
            get => _instanceName;
            set { _instanceName = value; OnPropertyChanged(nameof(InstanceName)); }
        }

        public bool IsOnline
        {
            get => _isOnline;
            set { _isOnline = value; OnPropertyChanged(nameof(IsOnline)); }
        }

        public string Edition
        {
            get => _edition;
            set
            {
                _edition = value;
                OnPropertyChanged(nameof(Edition));
                OnPropertyChanged(nameof(SqlEdition));
                OnPropertyChanged(nameof(IsExpressEdition));
                OnPropertyChanged(nameof(IsSharedServerEdition));
                OnPropertyChanged(nameof(DisplayName));
            }
        }

        /// <summary>
        /// Normalized <see cref="SqlServerEdition"/> parsed from the raw <see cref="Edition"/> string.
        /// </summary>
        public SqlServerEdition SqlEdition => ParseEdition(_edition);

        /// <summary>
        /// True when this instance is running Express edition.
        /// Express is single-node only, de facto non-clustered, 1 GB database limit, 16 concurrent user limit.
        /// </summary>
        public bool IsExpressEdition => SqlEdition == SqlServerEdition.Express;

        /// <summary>
        /// True when this instance is designed to run alongside other workloads on a shared server —
        /// i.e. Express, Developer, Evaluation, or Web edition.
        /// </summary>
        public bool IsSharedServerEdition => SqlEdition is
            SqlServerEdition.Express or
            SqlServerEdition.Developer or
            SqlServerEdition.Evaluation or
            SqlServerEdition.Web;

        /// <summary>
        /// Returns ServerName with any leading dot replaced by this machine's NetBIOS name.
        /// </summary>
        private string ServerNameDisplay => ServerName.StartsWith('.')
            ? Environment.MachineName + ServerName[1..]
            : ServerName;

        /// <summary>
        /// Maps the raw <see cref="Version"/> major string to a year-label, and formats the
        /// edition as a short human-readable suffix, combining them into a display fragment.
        /// e.g. " — SQL Server 2022 Express", " — v21.0 Standard"
        /// </summary>
        private string VersionLabel
        {
            get
            {
                if (string.IsNullOrEmpty(_version))
                    return string.Empty;

                var majorStr = _version.Split('.')[0];
                if (!int.TryParse(majorStr, out var major))
                    return string.Empty;

                var yearLabel = major switch
                {
                    17 => "2025",
                    16 => "2022",
                    15 => "2019",
                    14 => "2017",
                    13 => "2016",
                    12 => "2014",
                    11 => "2012",
                    _ => string.Empty
                };

                var prefix = yearLabel.Length > 0 ? "SQL Server " + yearLabel : "v" + _version;

                var edition = SqlEdition switch
                {
                    SqlServerEdition.Express => "Express",
                    SqlServerEdition.Standard => "Standard",
                    SqlServerEdition.Enterprise => "Enterprise",
                    SqlServerEdition.Developer => "Developer",
                    SqlServerEdition.Evaluation => "Evaluation",
                    SqlServerEdition.Web => "Web",
                    _ => string.Empty
                };

                // e.g. " — SQL Server 2022 Express" or " — v21.0 Standard"
                return edition.Length > 0 ? " — " + prefix + " " + edition : " — " + prefix;
            }
        }

        /// <summary>
        /// Friendly label for use in UI binding.
        /// </summary>
        public string DisplayName
        {
            get
            {
                if (!IsLocal)
                    return ServerName + VersionLabel;

                return ServerNameDisplay + " (Local)" + VersionLabel;
            }
        }

        /// <summary>
        /// Parses the raw edition string returned by SERVERPROPERTY('Edition') into a
        /// <see cref="SqlServerEdition"/> enum value.
        /// </summary>
        private static SqlServerEdition ParseEdition(string raw)
        {
            if (string.IsNullOrEmpty(raw))
                return SqlServerEdition.Unknown;

            var lower = raw.ToLowerInvariant();

            if (lower.Contains("express")) return SqlServerEdition.Express;
            if (lower.Contains("evaluation")) return SqlServerEdition.Evaluation;
            if (lower.Contains("enterprise")) return SqlServerEdition.Enterprise;
            if (lower.Contains("standard")) return SqlServerEdition.Standard;
            if (lower.Contains("developer")) return SqlServerEdition.Developer;
            if (lower.Contains("web")) return SqlServerEdition.Web;
            if (lower.Contains("azure")) return SqlServerEdition.Azure;

            return SqlServerEdition.Unknown;
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

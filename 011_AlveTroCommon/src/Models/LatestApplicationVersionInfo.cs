/*
 * Compares the running assembly's version with the latest general and BETA release versions
 * through VersionComparer.IsUpdateRequired. It builds a user message from the result. When both
 * releases are newer, the general release takes precedence over BETA.
 */
namespace AlveTro.Common.Models
{
    using AlveTro.Common.Models.DapperModels;
    using AlveTro.Helper;
    using System.Reflection;

    public class LatestApplicationVersionInfo
    {
        public System.DateTime LastUpdate { get; set; }
        public ApplicationVersion? ApplicationVersion { get; set; }
        
        public ApplicationVersion? ApplicationVersionBETA { get; set; }

        /// <summary>
        /// Read from the assembly containing this class each time the property is accessed; the
        /// value is not cached.
        /// </summary>
        public Version ExecutingAssemblyVersion
        {
            get
            {
                // Get the executing assembly
                var executingAssembly = Assembly.GetExecutingAssembly();

                // Retrieve the version information
                return executingAssembly.GetName().Version;
            }
        }

        public bool UpdateToGeneral
        {
            get
            {
                // When ApplicationVersion is null, a null target version is passed to the
                // comparer.
                return VersionComparer.IsUpdateRequired(ExecutingAssemblyVersion.ToString(), ApplicationVersion?.Version);
            }
        }

        public bool UpdateToBETA
        {
            get
            {
                return VersionComparer.IsUpdateRequired(ExecutingAssemblyVersion.ToString(), ApplicationVersionBETA?.Version);
            }
        }

        public bool ExecutingAssemblyIsBETA
        {
            get
            {
                // Passes the two versions in the opposite order from UpdateToGeneral, treating the
                // running build as the candidate against the general release.
                return VersionComparer.IsUpdateRequired(ApplicationVersion?.Version, ExecutingAssemblyVersion.ToString());
            }
        }

        public string UpdateMessage
        {
            get
            {
                // Checked first, so a newer general release is reported even when a newer BETA
                // also exists.
                if(UpdateToGeneral)
                {
                    return $"A new version of AlveTro is available. You are currently running version {ExecutingAssemblyVersion}. The latest version is {ApplicationVersion.Version}.";
                }
                else if (UpdateToBETA)
                {
                    return $"A new BETA version of AlveTro is available. You are currently running version {ExecutingAssemblyVersion}. The latest BETA version is {ApplicationVersionBETA.Version}.";
                }

                return "You are running the latest version of AlveTro.";
            }
        }
    }
}

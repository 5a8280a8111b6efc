/*
 * Reports the running OS from Environment.OSVersion, either as a multi-line text block or as a
 * friendly name looked up from the major.minor version.
 */
using System.Text;

namespace AlveTro.Helper
{
    public static class OperatingSystemInfo
    {
        public static string GetOperatingSystemStuff()
        {
            System.OperatingSystem os = Environment.OSVersion;

            StringBuilder sb = new StringBuilder();

            // The embedded "\n" plus AppendLine leaves a blank line after the heading.
            sb.AppendLine("Current OS Information:\n");
            // The G format prints the PlatformID enum member's name rather than its number.
            sb.AppendLine($"Platform: {os.Platform:G}");
            sb.AppendLine($"Version String: {os.VersionString}");
            sb.AppendLine("Version Information:");
            sb.AppendLine($"   Major: {os.Version.Major}");
            sb.AppendLine($"   Minor: {os.Version.Minor}");
            sb.AppendLine($"Service Pack: '{os.ServicePack}'");

            return sb.ToString();
        }

        public static string GetOperatingSystemName()
        {
            System.OperatingSystem os = Environment.OSVersion;

            // The lookup key is major and minor joined by a dot, so version 6.3 gives "8.1/Server
            // 2012 R2"; any pair not listed gives "Unknown".
            return ($"{os.Version.Major}.{os.Version.Minor}") switch
            {
                ("10.0") => "10/Server 2016",
                ("6.3") => "8.1/Server 2012 R2",
                ("6.2") => "8/Server 2012",
                ("6.1") => "7/Server 2008 R2",
                ("6.0") => "Server 2008/Vista",
                ("5.2") => "Server 2003 R2/Server 2003/XP 64-Bit Edition",
                ("5.1") => "XP",
                ("5.0") => "2000",
                _ => "Unknown",
            };
        }
    }
}

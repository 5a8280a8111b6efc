/*
 * Picks the server name a client should use for a shared SQL Server and returns it with an
 * optional caveat saying why the connection may not last. A default instance is reached by host or
 * host,port. A named instance is reached by host\instance when SQL Server Browser answered,
 * otherwise by its port, and otherwise by host\instance with a warning.
 */
using AlveTro.Common.Models;
using System;


namespace AlveTro.Common.Helper {
    public sealed record RemoteServerNameChoice(string ServerName, string? Caveat);

    public static class RemoteServerNamePlanner {
        public static RemoteServerNameChoice Choose(SqlConnectionShare share, string host, bool browserAnswered) {
            ArgumentNullException.ThrowIfNull(share, "share");

            if (share.IsDefaultInstance) {
                // 1433 is SQL Server's standard port and needs no suffix. Any other known port,
                // say 1500, gives "host,1500", with a caveat unless the port is static.
                if (share.Port is int default_port and not 1433) {
                    return new RemoteServerNameChoice(
                        $"{host},{default_port}",
                        share.PortIsStatic ? null : $"SQL Server on the host is using port {default_port}, which it picked when it started and can change after a restart. Give it a fixed port on the host to make this permanent."
                    );
                }

                return new RemoteServerNameChoice(host, null);
            }

            // When SQL Server Browser answers, the instance name can be resolved to its port, so
            // the port is not needed.
            if (browserAnswered) {
                return new RemoteServerNameChoice($"{host}\\{share.InstanceName}", null);
            }

            // Without Browser the port must be given directly: an instance on port 49170 gives
            // "host,49170".
            if (share.Port is int named_port) {
                return new RemoteServerNameChoice(
                    $"{host},{named_port}",
                    share.PortIsStatic
                        ? $"SQL Server Browser on the host did not answer, so this connects straight to port {named_port}."
                        : $"SQL Server Browser on the host did not answer, so this connects straight to port {named_port}. SQL Server picked that port when it started and can change it after a restart. Fix SQL Server Browser or its firewall rule on the host to make this permanent."
                );
            }

            // Last resort when neither a Browser answer nor a port is available.
            return new RemoteServerNameChoice(
                $"{host}\\{share.InstanceName}",
                "SQL Server Browser on the host did not answer and the block has no port, so this may not connect. Run Check on the host and fix SQL Server Browser or its firewall rule."
            );
        }
    }
}

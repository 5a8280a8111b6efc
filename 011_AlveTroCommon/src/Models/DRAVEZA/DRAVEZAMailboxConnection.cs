/*
 * Builds mailbox connection settings from a pipe-separated value. Each segment that is present
 * overrides the matching default, in the order user name, password, port, host.
 */
using System;

namespace AlveTro.Common.Models.DRAVEZA
{
    public class DRAVEZAMailboxConnection
    {
        public DRAVEZAMailboxConnection(string key, string value, string defaultServer, string defaultUserName,
            string defaultPassword, string defaultPort)
        {
            Host = defaultServer;
            UserName = defaultUserName;
            Password = defaultPassword;
            Port = defaultPort;

            MailboxName = key;

            // Split always yields at least one element, so the user name is always replaced; an
            // empty value gives "0000" after padding.
            string[] pipes = value.Split('|');

            if (0 < pipes.Length)
                UserName = pipes[0].PadLeft(4, System.Convert.ToChar("0"));

            if (1 < pipes.Length)
                Password = pipes[1];

            if (2 < pipes.Length)
                Port = pipes[2];

            if (3 < pipes.Length)
                Host = pipes[3];

            // MemberNumber is the padded user name with every "MM" removed, e.g. "MM12" is already
            // four characters, is not padded, and becomes "12".
            MemberNumber = UserName;

            MemberNumber = MemberNumber.Replace("MM", String.Empty);
        }
        public string MailboxName { get; }
        public string MemberNumber { get; }
        public string Host { get; }
        public string UserName { get; }
        public string Password { get; }
        public string Port { get; }
    }
}

/*
 * Holds one mailbox connection being migrated: the FTP host, port, mailbox name and password, an
 * outcome message, and the test states of the old and new connections. Each state setter raises
 * the matching status text, which connectionStatus maps to a display string.
 */
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;
using System;

namespace AlveTro.ViewModels
{
    [POCOViewModel]
    public class DRAVEZAMailboxMigrationDetail : ViewModelBase
    {
        DRAVEZAMailboxMigrationDetail.FTPConnectionState newConnectionState;
        DRAVEZAMailboxMigrationDetail.FTPConnectionState oldConnectionState;

        // Start POCO setup
        protected DRAVEZAMailboxMigrationDetail() { }
        /// <summary>
        /// The protected constructor forces creation through ViewModelSource, which builds the POCO
        /// subclass that adds change notification.
        /// </summary>
        public static DRAVEZAMailboxMigrationDetail Create() { return ViewModelSource.Create(() => new DRAVEZAMailboxMigrationDetail()); }

        public virtual string FTPPort { get; set; } = string.Empty;
        public virtual string FTPUrl { get; set; } = string.Empty;
        public virtual string MailBoxName { get; set; } = string.Empty;
        public virtual string MailBoxPass { get; set; } = string.Empty;
        public virtual string Message { get; set; } = string.Empty;
        public virtual Exception Exception { get; set; }
        /// <summary>
        /// Joins four fields with pipes in a fixed order; for example, name m, pass p, port 21 and
        /// URL host give "m|p|21|host".
        /// </summary>
        public string GlobalFileConfigValue => $"{MailBoxName}|{MailBoxPass}|{FTPPort}|{FTPUrl}";
        public virtual DateTime MigrationFileUploadTime { get; set; }
        public FTPConnectionState NewConnectionState
        {
            get => newConnectionState;
            // Raises the status text rather than the state, because NewConnectionStatus is
            // computed from the state.
            set { newConnectionState = value; RaisePropertyChanged(nameof(NewConnectionStatus)); }
        }

        public virtual string NewConnectionStatus => connectionStatus(NewConnectionState);

        public virtual FTPConnectionState OldConnectionState
        {
            get => oldConnectionState;
            set { oldConnectionState = value; RaisePropertyChanged(nameof(OldConnectionStatus)); }
        }

        public virtual string OldConnectionStatus => connectionStatus(OldConnectionState);
        public virtual bool Success { get; set; }
        /// <summary>
        /// Any value outside the three named states falls back to "Not Tested", the same as
        /// Untested.
        /// </summary>
        private string connectionStatus(FTPConnectionState state)
        {
            return state switch
            {
                FTPConnectionState.Untested => "Not Tested",
                FTPConnectionState.Failure => "Connection Failed",
                FTPConnectionState.Success => "Connection Successful",
                _ => "Not Tested",
            };
        }

        // Enumerations ------------------------------------------------------

        public enum FTPConnectionState
        {
            Untested,
            Failure,
            Success,
        }
    }
}

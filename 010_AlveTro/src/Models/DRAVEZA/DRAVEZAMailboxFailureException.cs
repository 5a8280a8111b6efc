/*
 * Signals a mailbox failure and tags it with a failure kind. IsConnectivityFailure is true only
 * for the Connection and TransferIncomplete kinds.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace AlveTro.Models.DRAVEZA
{
    public class DRAVEZAMailboxFailureException : Exception
    {
        public DRAVEZAMailboxFailureException(DRAVEZAMailboxFailureKind kind, string message, Exception? innerException = null)
            : base(message, innerException)
        {
            Kind = kind;
        }

        public DRAVEZAMailboxFailureKind Kind { get; }

        public bool IsConnectivityFailure =>
            Kind == DRAVEZAMailboxFailureKind.Connection
            || Kind == DRAVEZAMailboxFailureKind.TransferIncomplete;
    }
}

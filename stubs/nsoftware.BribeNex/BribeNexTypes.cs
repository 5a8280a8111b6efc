// Stand-in for the nsoftware BribeNex FTP component, not the real library: its enums, event
// argument classes and exception, with only the members AlveTro.Ftp (013) uses. Transfers are
// handed to FluentFTP (see FTP.cs); the runtime licence check refuses every key.
namespace nsoftware.BribeNex;

/// <summary>How TLS is started on the control connection.</summary>
public enum FTPSSLStartModes
{
    /// <summary>Try AUTH TLS after connecting and go on in clear text if the server has no TLS.</summary>
    sslmAllow,

    /// <summary>Connect in clear text, then AUTH TLS before the logon; fails without TLS.</summary>
    sslExplicit,
}

/// <summary>Transfer modes for <see cref="FTP.ChangeTransferMode"/>.</summary>
public enum FTPTransferModes
{
    smBinary = 2,
}

/// <summary>One line of a directory listing.</summary>
public class FTPDirListEventArgs : EventArgs
{
    internal FTPDirListEventArgs(string dirEntry, string fileName, long fileSize, string fileTime)
    {
        DirEntry = dirEntry;
        FileName = fileName;
        FileSize = fileSize;
        FileTime = fileTime;
    }

    /// <summary>The line as the server sent it.</summary>
    public string DirEntry { get; }

    /// <summary>The name parsed from the line; empty when the line could not be parsed.</summary>
    public string FileName { get; }

    /// <summary>Size in bytes; -1 when the listing gives none.</summary>
    public long FileSize { get; }

    /// <summary>The time as listed, e.g. "Mar 05 14:07" (day padded to two digits); empty when not parsed.</summary>
    public string FileTime { get; }
}

/// <summary>Progress of a transfer.</summary>
public class FTPTransferEventArgs : EventArgs
{
    internal FTPTransferEventArgs(long bytesTransferred, int percentDone)
    {
        BytesTransferred = bytesTransferred;
        PercentDone = percentDone;
    }

    public long BytesTransferred { get; }

    /// <summary>0 to 100; -1 when the total size is not known.</summary>
    public int PercentDone { get; }
}

public class FTPStartTransferEventArgs : EventArgs
{
}

public class FTPEndTransferEventArgs : EventArgs
{
}

/// <summary>The server certificate check; the connection goes on only when Accept is true.</summary>
public class FTPSSLServerAuthenticationEventArgs : EventArgs
{
    internal FTPSSLServerAuthenticationEventArgs(bool accept, string status)
    {
        Accept = accept;
        Status = status;
    }

    /// <summary>True when the certificate passed the system's validation.</summary>
    public bool Accept { get; internal set; }

    /// <summary>The validation result, e.g. "OK" or the policy errors found.</summary>
    public string Status { get; }
}

public class FTPSSLStatusEventArgs : EventArgs
{
    internal FTPSSLStatusEventArgs(string message)
    {
        Message = message;
    }

    public string Message { get; }
}

/// <summary>One line of the protocol trail.</summary>
public class FTPPITrailEventArgs : EventArgs
{
    internal FTPPITrailEventArgs(int direction, string message)
    {
        Direction = direction;
        Message = message;
    }

    /// <summary>0 = sent by the client, 1 = received from the server, 2 = information.</summary>
    public int Direction { get; }

    public string Message { get; }
}

/// <summary>Raised by <see cref="FTP"/> for licence, protocol and transfer errors.</summary>
public class BribeNexException : SystemException
{
    private readonly int code = -1;

    internal BribeNexException(string msg) : base(msg)
    {
    }

    internal BribeNexException(int code, string msg) : base(msg)
    {
        this.code = code;
    }

    internal BribeNexException(int code, string msg, Exception? inner) : base(msg, inner)
    {
        this.code = code;
    }

    /// <summary>The error code; -1 when none applies.</summary>
    public int Code => code;
}

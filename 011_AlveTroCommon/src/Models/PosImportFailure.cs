using AlveTro.Common.Services;

namespace AlveTro.Common.Models;

/// <summary>
/// A POS import that stopped: the error, how many rows were saved and not saved, and the stage it
/// stopped in. ResourceKind and SqlErrorNumber come from the SQL error found in the exception
/// chain (None and 0 when there is none). sqlResourceFailure is true when the failure hit while
/// the live tables were being written, so they may be partly updated.
/// </summary>
public sealed class PosImportFailure
{
    public PosImportFailure(Exception exception, long failedRows, long savedRows, string stage, bool sqlResourceFailure = false)
    {
        Exception = exception;
        FailedRows = failedRows;
        SavedRows = savedRows;
        Stage = stage;
        LiveDataUnchanged = !sqlResourceFailure;
        (ResourceKind, SqlErrorNumber) = SqlResourceFailureClassifier.Find(exception);
    }

    public Exception Exception { get; }

    public long FailedRows { get; }

    public long SavedRows { get; }

    public string Stage { get; }

    public bool LiveDataUnchanged { get; }

    public SqlResourceFailureKind ResourceKind { get; }

    public int SqlErrorNumber { get; }
}

namespace AlveTro.Common.Helper;

/// <summary>
/// What the bytes of a candidate import file are.
/// </summary>
public enum ImportFileKind
{
    /// <summary>Ordinary text.</summary>
    Text,

    /// <summary>ZIP container.</summary>
    Zip,

    /// <summary>Compound File Binary (legacy Office, OLE2).</summary>
    Ole2,

    /// <summary>PDF document.</summary>
    Pdf,

    /// <summary>None of the above: binary content with no recognized container signature.</summary>
    Binary,
    Archive,
    // Other names callers use: a zip is read as a workbook (.xlsx), an OLE2 file as a legacy
    // Office document (.xls).
    BinaryOrStructured = Binary,
    LegacyOfficeDocument = Ole2,
    Workbook = Zip,
}

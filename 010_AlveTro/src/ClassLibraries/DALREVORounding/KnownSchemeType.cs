/*
 * Lists the known scheme identifiers, with None as the zero default.
 */
namespace AlveTro.ClassLibraries.DALREVORounding;

public enum KnownSchemeType
{
    None,
    DRAVEZA1,
    DRAVEZA2,
    SYBEFEN1,
    AF1,
    AF2,
    MM1,
    MM2016,
    TV1
}

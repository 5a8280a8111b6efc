/*
 * Holds the two lists of table names from a database table scan.
 */
using System.Collections.Generic;

namespace AlveTro.Server.Operations;
public sealed record DatabaseTableScan(
    IReadOnlyList<string> Removable,
    IReadOnlyList<string> Unrecognized
);

/*
 * Groups a file path with its Branch, PoNumber, Label and Skus list as one value.
 */
using System.Collections.Generic;

namespace AlveTro.DataImport.Services;

public sealed record PurchaseOrderFile(
    string FilePath,
    string Branch,
    string PoNumber,
    string Label,
    IReadOnlyList<string> Skus);

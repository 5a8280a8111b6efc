/*
 * Data holders for a schema verification outcome: lists of differences by category, with
 * TotalDifferences summing the counts of all six lists.
 */
using System;
using System.Collections.Generic;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.Extensions.Logging;

namespace AlveTro.Data.Services;

/// <summary>
/// One column whose model type and database type differ; either type may be null.
/// </summary>
public class VerificationTypeMismatch
{
    public string TableName { get; set; } = string.Empty;
    public string ColumnName { get; set; } = string.Empty;
    public string? ModelType { get; set; }
    public string? DatabaseType { get; set; }
}

/// <summary>
/// Result of verifying that the database schema matches the EF Core model.
/// </summary>
public class DataSchemaVerificationResult
{
    public bool IsValid { get; set; }
    public int TablesVerified { get; set; }
    public TimeSpan Duration { get; set; }
    
    public List<string> MissingTables { get; set; } = new();
    /// <summary>
    /// Each entry pairs a table name with a column missing from that table.
    /// </summary>
    public List<(string TableName, string ColumnName)> MissingColumns { get; set; } = new();
    public List<VerificationTypeMismatch> TypeMismatches { get; set; } = new();
    public List<string> MissingForeignKeys { get; set; } = new();
    public List<string> MissingIndexes { get; set; } = new();
    public List<string> MissingPrimaryKeys { get; set; } = new();
    
    public string DetailedReport { get; set; } = string.Empty;
    
    /// <summary>
    /// Recomputed on every read, so it reflects later edits to the lists; IsValid is a separate
    /// settable property and is not derived from this count.
    /// </summary>
    public int TotalDifferences =>
        MissingTables.Count +
        MissingColumns.Count +
        TypeMismatches.Count +
        MissingForeignKeys.Count +
        MissingIndexes.Count +
        MissingPrimaryKeys.Count;
}

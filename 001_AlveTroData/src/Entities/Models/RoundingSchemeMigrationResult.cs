/*
 * Collects counts from a rounding scheme migration: a list with one SchemeMigrationResult per
 * scheme name, plus an old rule count and an overall MigrationStatus.
 */
using System.Diagnostics;

namespace AlveTro.Data.Entities.Models;

public class RoundingSchemeMigrationResult
{
    public List<SchemeMigrationResult> SchemeMigrationResults { get; set; } = new List<SchemeMigrationResult>();

    private Stopwatch stopwatch;

    public RoundingSchemeMigrationResult()
    {
        // The stopwatch starts at construction, so timing begins when the result is created.
        stopwatch = Stopwatch.StartNew();
    }

    public int OldRuleCount { get; set; }
    public MigrationStatus MigrationStatus { get; set; }
}

public class SchemeMigrationResult
{
    /// <summary>
    /// SchemeName is fixed here because it has no setter.
    /// </summary>
    public SchemeMigrationResult(string schemeName)
    {
        SchemeName = schemeName;
    }

    public string SchemeName { get; }
    public int Right { get; set; }
    public int Left { get; set; }
    public int Range { get; set; }   // custom merit
    public int IgnoreWholeDollar { get; set; } // custom merit
    public int Enabled { get; set; }
    public int MaximumRetail { get; set; }
    public int Increment { get; set; }//this no value since increments are now in levels
    public int Rollback { get; set; }
}

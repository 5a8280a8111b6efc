/*
 * Immutable migration outcome: success, applied count and names, and error messages.
 */
using System.Collections.Generic;

namespace AlveTro.Database.Models;

public record MigrationResult(
    bool Success,
    int MigrationsApplied,
    List<string> AppliedMigrations,
    List<string> Errors);

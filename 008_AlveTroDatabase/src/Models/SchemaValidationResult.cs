/*
 * Immutable schema check outcome: overall validity plus lists of missing tables, columns, indexes
 * and type mismatches.
 */
using System.Collections.Generic;

namespace AlveTro.Database.Models;

public record SchemaValidationResult(
    bool IsValid,
    List<string> MissingTables,
    List<string> MissingColumns,
    List<string> TypeMismatches,
    List<string> MissingIndexes);

/*
 * Immutable maintenance outcome: an overall success flag and named result values.
 */
using System.Collections.Generic;

namespace AlveTro.Database.Models;

public record MaintenanceResult(
    bool Success,
    Dictionary<string, object> Results);

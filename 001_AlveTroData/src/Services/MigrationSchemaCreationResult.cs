using System;
using System.Collections.Generic;

namespace AlveTro.Data.Services
{
    /// <summary>
    /// Outcome of a schema creation run; the lists start empty so callers can append without null
    /// checks.
    /// </summary>
    public class MigrationSchemaCreationResult
    {
        public bool Success { get; set; }
        public string? ErrorMessage { get; set; }
        public Exception? Exception { get; set; }
        public List<string> TablesCreated { get; set; } = new List<string>();
        public List<string> SqlStatementsApplied { get; set; } = new List<string>();
        public TimeSpan Duration { get; set; }
    }
}

/*
 * Immutable snapshot describing a database's server, name, version, validity and dates.
 */
using System;

namespace AlveTro.Database.Models;

public record DatabaseInfo(
    string ServerName,
    string DatabaseName,
    string Version,
    bool IsValid,
    DateTime CreatedDate,
    DateTime? LastMigrationDate);

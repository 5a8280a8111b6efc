/*
 * Defines the fixed outcome record of a network ingest run, with its counts and message.
 */
using AlveTro.Common.Enums;
using AlveTro.DataImport.Abstractions;
using FileHelpers;
using Microsoft.Extensions.Logging;

namespace AlveTro.DataImport.Services;

/// <summary>
/// If Message and SkippedUnknownFolders are left out, they default to null and 0.
/// </summary>
public sealed record NetworkIngestResult(
    bool Ran,
    int FoldersScanned,
    int Copied,
    int SkippedIncomplete,
    int SkippedAlreadyDone,
    string? Message = null,
    int SkippedUnknownFolders = 0);

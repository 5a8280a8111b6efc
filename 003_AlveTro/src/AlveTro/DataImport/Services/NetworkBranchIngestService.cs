using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using AlveTro.Common.Enums;
using AlveTro.Common.Models;
using AlveTro.Common.Services;
using Microsoft.Extensions.Logging;

namespace AlveTro.DataImport.Services;

/// <inheritdoc cref="INetworkBranchIngestService"/>
public sealed class NetworkBranchIngestService(ILogger<NetworkBranchIngestService> logger,
    IApplicationSettingsService applicationSettingsService) : INetworkBranchIngestService
{
    /// <summary>
    /// Files modified within this window are treated as "still being written" and skipped.
    /// </summary>
    private static readonly TimeSpan StabilityWindow = TimeSpan.FromSeconds(2);

    /// <inheritdoc/>
    public async Task<NetworkIngestResult> IngestBisTrackBranchesAsync(Action<string>? status = null,
        CancellationToken ct = default)
    {
        // Only BisTrack uses branch folders on a share; other systems return without touching the
        // network.
        if (applicationSettingsService.PointOfSaleSystemType != PointOfSaleSystemTypeEnum.BisTrack)
            return new NetworkIngestResult(false, 0, 0, 0, 0, "Not BisTrack");

        // A null setting is coerced to empty so the whitespace check below covers both cases.
        string root = applicationSettingsService.GetValue<string>(ApplicationSettingKey.NetworkImportRoot, string.Empty) ?? string.Empty;
        if (string.IsNullOrWhiteSpace(root))
        {
            logger.LogInformation("No Network Import Root is configured (Tools > Options > Miscellaneous), so no branch or purchase-order files were copied from a network share.");
            return new NetworkIngestResult(false, 0, 0, 0, 0, "No network import root configured");
        }

        // An unreachable share is not an error: the local import goes ahead with whatever files
        // are already present.
        if (!Directory.Exists(root))
        {
            logger.LogWarning(
                "Network import root '{Root}' is not reachable — skipping network ingest, local import proceeds.", root);
            return new NetworkIngestResult(false, 0, 0, 0, 0, "Network import root unreachable");
        }

        string localDir = applicationSettingsService.GetDefaultImportPath();

        // Known store numbers (normalized). Only branch folders named with one of
        // these are ingested — anything else (e.g. a stray operator folder) is skipped.
        HashSet<string> validStoreNumbers = [];
        // Store numbers are normalized the same way as folder names, so "0104" in settings matches
        // folder "BR-104". Blank numbers are dropped.
        foreach (string sn in (applicationSettingsService.Stores ?? [])
                     .Select(s => NormalizeStoreNumber(s.StoreNumber))
                     .Where(s => !string.IsNullOrEmpty(s)))
            validStoreNumbers.Add(sn);

        return await IngestCoreAsync(logger, root, localDir, validStoreNumbers, StabilityWindow, status, ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Extracts the store/branch number from a subfolder name. The trailing run of
    /// digits is taken as the number, so prefixed schemes like <c>BR-104</c> and
    /// <c>STORE_104</c> resolve to <c>104</c> as well as a bare <c>104</c>.
    /// </summary>
    internal static string? StoreNumberFromFolderName(string folderName)
    {
        MatchCollection matches = Regex.Matches(folderName, @"\d+");
        if (matches.Count == 0)
            return null;
        // The last digit run wins, so "Area2-104" resolves to "104", not "2".
        return NormalizeStoreNumber(matches[^1].Value);
    }

    /// <summary>True when the file is a branch-uploaded purchase order (a CSV the POS accepts).</summary>
    internal static bool IsPurchaseOrderFile(string fileName)
    {
        // Only PO*.csv counts as a purchase order; a PO*.txt file is treated like any other file.
        return fileName.StartsWith("PO", StringComparison.OrdinalIgnoreCase)
               && fileName.EndsWith(".csv", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Normalizes a store number so it can be compared regardless of zero-padding:
    /// <c>"104"</c>, <c>" 104 "</c> and <c>"0104"</c> are all <c>"104"</c>. All-zero
    /// input collapses to <c>"0"</c>.
    /// </summary>
    internal static string NormalizeStoreNumber(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return string.Empty;
        // Trimming before stripping zeros lets " 0104 " reach "104"; the length check keeps "000"
        // as "0" instead of an empty string that would never match.
        string trimmed = raw.Trim().TrimStart('0');
        return trimmed.Length == 0 ? "0" : trimmed;
    }

    /// <summary>
    /// The BisTrack backup artifact name for an imported file: <c>foo.csv</c> →
    /// <c>foo[csv].BAK</c>.
    /// </summary>
    internal static string ExpectedBackupName(string fileName)
    {
        // Only the last extension is bracketed, e.g. "a.b.csv" gives "a.b[csv].BAK".
        return Path.GetFileNameWithoutExtension(fileName) + "[" +
               Path.GetExtension(fileName).TrimStart('.') + "].BAK";
    }

    /// <summary>
    /// Network-ingest copy core. Validates each subfolder against
    /// <paramref name="validStoreNumbers"/> (matching the trailing digit run of the name),
    /// snapshot-scans before any waiting, waits <paramref name="stabilityWindow"/>, then
    /// re-stats and copies only files that kept the same size and last-write time. Files
    /// keep their name; on a name collision the branch number is prefixed
    /// (<c>[branch]_&lt;name&gt;</c>). Never deletes from the share.
    /// </summary>
    internal static async Task<NetworkIngestResult> IngestCoreAsync(ILogger logger, string root,
        string localDir, IReadOnlySet<string> validStoreNumbers, TimeSpan stabilityWindow,
        Action<string>? status, CancellationToken ct)
    {
        // Created up front so the existence checks and copies below can assume the folder is
        // there.
        Directory.CreateDirectory(localDir);

        int folders = 0, copied = 0, incomplete = 0, alreadyDone = 0, unknownFolders = 0;

        string[] storeDirs;
        try
        {
            // Enumeration failures, such as a share that drops after the existence check, are
            // reported as a failed result instead of being thrown.
            storeDirs = Directory.GetDirectories(root);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Could not enumerate subfolders of network import root '{Root}'.", root);
            return new NetworkIngestResult(false, 0, 0, 0, 0, "Could not read network import root");
        }

        // Candidates are collected first; after the stability delay the copy loop
        // re-stats each file and skips anything whose size or last-write time moved.
        List<(string Src, string Store, string Name, long Size, DateTime WriteUtc)> candidatesToCopy = [];

        foreach (string storeDir in storeDirs)
        {
            ct.ThrowIfCancellationRequested();

            string folderName = Path.GetFileName(storeDir);
            string? storeNumber = StoreNumberFromFolderName(folderName);

            // Only folders matching a known store number are ingested — skip
            // anything else rather than adopt an unknown store's files.
            if (validStoreNumbers.Count > 0 && (storeNumber is null || !validStoreNumbers.Contains(storeNumber)))
            {
                unknownFolders++;
                logger.LogInformation("Skipping folder '{Folder}': no matching POS store number ({Store}).", folderName,
                    storeNumber ?? "none");
                continue;
            }

            folders++;

            string store = storeNumber ?? folderName;
            status?.Invoke($"Scanning network branch {store}…");

            // Inbound: .csv and .txt files in one snapshot scan — only PO*.csv
            // counts as a purchase order.
            List<string> files;
            try
            {
                // Both patterns are enumerated into one list before any copying, so the snapshot
                // is fixed for this folder.
                files = Directory.EnumerateFiles(storeDir, "*.csv").Concat(Directory.EnumerateFiles(storeDir, "*.txt")).ToList();
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Could not read branch folder '{SubDir}' — skipping.", storeDir);
                continue;
            }

            foreach (string src in files)
            {
                ct.ThrowIfCancellationRequested();

                string name = Path.GetFileName(src);
                FileInfo srcInfo;
                try
                {
                    srcInfo = new FileInfo(src);
                }
                catch (Exception ex)
                {
                    logger.LogWarning(ex, "Could not stat '{File}' — skipping.", src);
                    continue;
                }

                string localPath = Path.Combine(localDir, name);
                bool isPo = IsPurchaseOrderFile(name);

                // Destination exists: only a changed purchase order replaces it;
                // other files are not re-copied.
                if (File.Exists(localPath))
                {
                    // Non-PO files are never replaced once present, even if the share copy has
                    // changed.
                    if (!isPo)
                    {
                        alreadyDone++;
                        continue;
                    }

                    FileInfo localPo = new(localPath);
                    // Equal size and write time are treated as the same purchase order. Copying
                    // keeps the source write time, so an unchanged share file matches its local
                    // copy on the next run.
                    if (localPo.Length == srcInfo.Length &&
                        localPo.LastWriteTimeUtc == srcInfo.LastWriteTimeUtc)
                    {
                        alreadyDone++;
                        continue;
                    }

                    logger.LogInformation(
                        "Network ingest: purchase order '{Name}' changed on the share (branch {Branch}) — the local copy will be replaced.",
                        name, store);
                }

                // Already-imported artifact: backup name is a pure function of the input.
                string backupPath = Path.Combine(localDir, ExpectedBackupName(name));
                if (File.Exists(backupPath))
                {
                    FileInfo done = new(backupPath);
                    // A matching backup with the same size and write time means this exact file
                    // was already imported, even though the original CSV is gone from the import
                    // folder.
                    if (done.Length == srcInfo.Length && done.LastWriteTimeUtc == srcInfo.LastWriteTimeUtc)
                    {
                        alreadyDone++;
                        continue;
                    }
                }

                candidatesToCopy.Add((src, store, name, srcInfo.Length, srcInfo.LastWriteTimeUtc));
            }
        }

        if (candidatesToCopy.Count > 0)
        {
            // One delay covers every candidate, so a run waits the stability window once, not once
            // per file. Cancellation during the wait ends the run with an exception instead of a
            // result.
            await Task.Delay(stabilityWindow, ct).ConfigureAwait(false);

            // The ignore-case comparison matches Windows file names, so "po1.csv" and "PO1.CSV"
            // count as the same name.
            HashSet<string> usedDestNames = new(StringComparer.OrdinalIgnoreCase);
            foreach ((string src, string store, string name, long size, DateTime writeUtc) in candidatesToCopy)
            {
                ct.ThrowIfCancellationRequested();

                FileInfo now;
                long nowSize;
                DateTime nowWriteUtc;
                try
                {
                    now = new FileInfo(src);
                    nowSize = now.Length;
                    nowWriteUtc = now.LastWriteTimeUtc;
                }
                catch (Exception ex)
                {
                    logger.LogWarning(ex, "Could not re-stat '{File}' — skipping.", src);
                    continue;
                }

                // Any change in size or last-write time since the snapshot means the branch is
                // still writing; the file is left for a later run rather than copied half-written.
                if (nowSize != size || nowWriteUtc != writeUtc)
                {
                    incomplete++;
                    logger.LogWarning(
                        "Skipping branch {Branch} '{Name}': still being written (size/mtime changed within {Sec}s).",
                        store, name, stabilityWindow.TotalSeconds);
                    continue;
                }

                // A second candidate with a name already taken this run (two branches uploading
                // the same file name) gets the branch prefix, e.g. PO1.csv from store 104 becomes
                // 104_PO1.csv. The prefixed name is not checked against earlier names, so a third
                // clash reuses it.
                string destName = name;
                if (!usedDestNames.Add(destName))
                {
                    destName = $"{store}_{name}";
                    usedDestNames.Add(destName);
                }

                try
                {
                    // Overwrite is needed because a changed purchase order replaces its local
                    // copy. A failed copy counts as incomplete and is picked up again on the next
                    // run, since nothing marks it done.
                    File.Copy(src, Path.Combine(localDir, destName), overwrite: true);
                }
                catch (Exception ex)
                {
                    incomplete++;
                    logger.LogWarning(ex,
                        "Could not copy branch {Branch} '{Name}' to local import path (in use?) — will retry next import.",
                        store, name);
                    continue;
                }

                copied++;
                logger.LogInformation("Network ingest: copied branch {Branch} file '{Name}' -> '{Dest}'.", store, name,
                    destName);
            }
        }

        string summary =
            $"Network ingest: {copied} copied, {incomplete} still-writing skipped, {alreadyDone} unchanged skipped, {folders} store folders, {unknownFolders} unmatched folders skipped.";
        logger.LogInformation(summary);
        return new NetworkIngestResult(true, folders, copied, incomplete, alreadyDone, summary, unknownFolders);
    }
}

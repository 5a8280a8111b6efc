namespace AlveTro.Common.Helper
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Compression boundary: Everything else that compresses delegates here, so swapping in a different
    /// archive backend is a change to this one class. The backend is <see cref="ZipArchive"/>.
    /// </summary>
    public static class ZipFileHelper
    {
        /// <summary>
        /// 1 MiB is used both as the FileStream buffer and as the copy chunk, so progress reports
        /// arrive at most once per MiB.
        /// </summary>
        private const int CopyBufferSize = 1024 * 1024;

        /// <summary>
        /// Reads the comment embedded in a zip archive without extracting any entries. Returns null when the
        /// file is missing or the ZIP container has no comment(empty or whitespace-only comments are collapsed
        /// to null so callers can use a single null check).
        /// </summary>
        public static string ReadArchiveComment(string archivePath)
        {
            return ReadArchiveInfo(archivePath).Comment;
        }

        /// <summary>
        /// Reads both the archive-level comment and the entry names of a zip without extracting any entry data.
        /// </summary>
        public static (string? Comment, IReadOnlyList<string> EntryNames) ReadArchiveInfo(string archivePath)
        {
            if (!File.Exists(archivePath))
            {
                return (null, Array.Empty<string>());
            }

            using var archive = ZipFile.OpenRead(archivePath);
            string? comment = string.IsNullOrWhiteSpace(archive.Comment) ? null : archive.Comment;
            string[] entryNames = archive.Entries.Select(e => e.FullName).ToArray();
            return (comment, entryNames);
        }

        public static async Task<string?> ExtractFirstEntryByExtensionAsync(string archivePath, string extension, string destinationFolder, IProgress<double>? progress = null, CancellationToken cancellationToken = default)
        {
            using var archive = ZipFile.OpenRead(archivePath);

            // Takes the first match in archive order; the suffix test has no dot rule, so "csv"
            // also matches "data.xcsv".
            var entry = archive.Entries.FirstOrDefault(e => e.FullName.EndsWith(extension, StringComparison.OrdinalIgnoreCase));

            if (entry == null)
            {
                return null;
            }

            // Only the file-name part of the entry is kept, so nested entries are flattened into
            // the destination folder.
            var destinationPath = ResolveWithinDirectory(destinationFolder, entry.FullName);
            Directory.CreateDirectory(Path.GetDirectoryName(destinationPath) ?? destinationFolder);

            await using var entryStream = entry.Open();
            await using var output = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None, CopyBufferSize, useAsync: true);
            // The entry's uncompressed length is both the item size and the total, so progress
            // covers this single entry from 0 to 100.
            await CopyWithProgressAsync(entryStream, output, entry.Length, entry.Length, progress, cancellationToken).ConfigureAwait(false);

            return destinationPath;
        }

        public static void ExtractAll(string archivePath, string destinationFolder)
        {
            Directory.CreateDirectory(destinationFolder);
            // Existing files at the destination are overwritten.
            ZipFile.ExtractToDirectory(archivePath, destinationFolder, overwriteFiles: true);
        }

        /// <summary>
        /// Packs loose files into one zip, reporting 0–100 by bytes read and stopping on cancel.
        /// A missing size or an empty file set reports 100.
        /// </summary>
        public static async Task CreateArchiveAsync(string archivePath, IEnumerable<string> sourceFiles, string? comment = null, CompressionLevel compressionLevel = CompressionLevel.Optimal, IProgress<double>? progress = null, CancellationToken cancellationToken = default)
        {
            var fileArray = sourceFiles.ToArray();
            string? directory = Path.GetDirectoryName(archivePath);

            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Files that are missing are left out of the total, but the loop below still opens
            // them and throws.
            long totalBytes = fileArray.Where(File.Exists).Sum(f => new FileInfo(f).Length);
            long copiedBytes = 0;

            await using var archiveStream = new FileStream(archivePath, FileMode.Create, FileAccess.Write, FileShare.None, CopyBufferSize, useAsync: true);
            using (var archive = new ZipArchive(archiveStream, ZipArchiveMode.Create, leaveOpen: false))
            {
                foreach (var file in fileArray)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Entries are named by file name only; two sources with the same name produce
                    // duplicate entries.
                    var entry = archive.CreateEntry(Path.GetFileName(file), compressionLevel);

                    var lastWrite = File.GetLastWriteTime(file);

                    // Zip timestamps cannot store dates before 1980, so an older write time keeps
                    // the entry's default value.
                    if (lastWrite.Year >= 1980)
                    {
                        entry.LastWriteTime = lastWrite;
                    }

                    await using var entryStream = entry.Open();
                    await using var input = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, CopyBufferSize, useAsync: true);
                    copiedBytes = await CopyWithProgressAsync(input, entryStream, input.Length, totalBytes, progress, cancellationToken, copiedBytes).ConfigureAwait(false);
                }

                if (!string.IsNullOrEmpty(comment))
                {
                    archive.Comment = comment;
                }
            }

            // Sent after the archive is disposed, so 100 is reported once the central directory
            // and comment have been written.
            progress?.Report(100);
        }

        public static void CreateArchive(string archivePath, IEnumerable<string> sourceFiles, string? comment = null, CompressionLevel compressionLevel = CompressionLevel.Optimal)
        {
            // Sync-over-async blocks the calling thread until the whole archive is written.
            CreateArchiveAsync(archivePath, sourceFiles, comment, compressionLevel).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Buffered copy that reports cumulative progress after each buffer when a progress sink is attached; the
        /// no-progress path is a single framework copy.
        /// </summary>
        private static async Task<long> CopyWithProgressAsync(Stream source, Stream destination, long itemBytes, long totalBytes, IProgress<double>? progress, CancellationToken cancellationToken, long alreadyCopied = 0)
        {
            if (progress == null)
            {
                await source.CopyToAsync(destination, CopyBufferSize, cancellationToken).ConfigureAwait(false);
                // The no-progress path returns the declared length rather than a counted one, so
                // the running total depends on itemBytes being accurate.
                return alreadyCopied + itemBytes;
            }

            var buffer = new byte[CopyBufferSize];
            var copied = alreadyCopied;
            int read;
            while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
            {
                await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                copied += read;
                // A zero total skips per-buffer reports and avoids dividing by zero; the final 100
                // is left to the caller.
                if (totalBytes > 0)
                {
                    // The result is capped at 100 in case files grow after the total was measured,
                    // e.g. copied 3 MiB of 2 MiB still reports 100.
                    progress.Report(Math.Min(100d, copied * 100d / totalBytes));
                }
            }

            return copied;
        }

        /// <summary>
        /// Zip-slip guard: resolves the entry path and refuses anything that lands outside the destination folder, so
        /// a malicious archive cannot write files elsewhere when extracted.
        /// </summary>
        private static string ResolveWithinDirectory(string destinationFolder, string entryName)
        {
            var destinationFull = Path.GetFullPath(destinationFolder);
            var resolved = Path.GetFullPath(Path.Combine(destinationFull, Path.GetFileName(entryName)));

            // A trailing separator is added before the prefix test, so a sibling such as "C:\out2"
            // does not pass as lying inside "C:\out".
            if (!resolved.StartsWith(destinationFull.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException("ZIP entry '" + entryName + "' resolves outside the destination folder.");
            }

            return resolved;
        }
    }
}

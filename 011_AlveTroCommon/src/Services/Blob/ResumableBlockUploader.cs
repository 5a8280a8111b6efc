using System.Net;

namespace AlveTro.Common.Services.Blob;

/// <summary>
/// A piece of the upload. Immutable value identified by position + byte range +
/// its block id, so a reconnect can ask Azure exactly which pieces it already has.
/// </summary>
public readonly record struct PlannedBlock(int Index, long Offset, int Length, string BlockId);

/// <summary>
/// A block Azure is already holding from an earlier, interrupted attempt that was
/// never finalised. Reconnecting turns bytes already on Azure from a cost into
/// free work.
/// </summary>
public readonly record struct StagedBlock(string BlockId, long SizeBytes);

/// <summary>
/// What a reconnect learned, decided before a single byte is re-sent. Pure data:
/// every call site and every test reasons over the same object, so "what resuming
/// means" has exactly one definition in the codebase.
/// </summary>
public sealed record ResumeDecision(
    IReadOnlyList<PlannedBlock> ToStage,
    IReadOnlyList<PlannedBlock> AlreadyStaged,
    long BytesAlreadyStaged);

public static class ResumableBlockPlan
{
    /// <summary>
    /// Block-id shape. The tag is what binds a block to this transfer attempt: the
    /// same index under a different tag is a different id, so a new attempt can
    /// stage beside another attempt's abandoned blocks without overwriting them.
    /// <see cref="BlockId"/> builds ids in exactly this shape.
    /// </summary>
    public const string BlockIdFormat = "base64(mm1-{tag8}-{index:D6})";

    private const long OneMiB = 1024L * 1024;

    /// <summary>
    /// 8 MiB, the default block.
    /// </summary>
    /// <remarks>
    /// An interrupted transfer costs at most one block, so this is the ceiling on
    /// network waste and the floor on per-block overhead.
    /// </remarks>
    public const long DefaultBlockSizeBytes = 8L * 1024 * 1024;

    /// <summary>
    /// Hard service ceiling on an uncommitted block.
    /// </summary>
    public const long MaxBlockSizeBytes = 64L * 1024 * 1024;

    /// <summary>
    /// Cap on blocks in one blob's block list. The service allows 50,000;
    /// 45,000 keeps headroom rather than planning to brush the limit.
    /// </summary>
    public const int MaxBlocks = 45_000;

    /// <summary>
    /// Deterministic, filename-independent: renaming the source file cannot
    /// invalidate staged blocks. ASCII then Base64, as the service requires;
    /// every string this decodes to has the same length, which is the other
    /// rule Azure enforces on a block list.
    /// </summary>
    public static string BlockId(string uploadTag, int index)
    {
        if (string.IsNullOrWhiteSpace(uploadTag))
            throw new ArgumentException("Upload tag is required", nameof(uploadTag));
        if (index < 0)
            throw new ArgumentOutOfRangeException(nameof(index));

        // Tags longer than eight characters are cut and shorter ones are padded with '0', so two
        // tags that share their first eight characters give the same ids.
        var tag = uploadTag.Length >= 8 ? uploadTag[..8] : uploadTag.PadRight(8, '0');
        // D6 pads the index to six digits, so every decoded id is the same length only while the
        // index stays below 1,000,000.
        return Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes($"mm1-{tag}-{index:D6}"));
    }

    /// <summary>
    /// Raises the block size until a source of that length fits inside
    /// <see cref="MaxBlocks"/>, so no caller has to know about the block-count
    /// ceiling to avoid a commit Azure rejects at the very end of an upload.
    /// Rounds up to a whole MiB so the size reads like the number you'd configure,
    /// then clamps into [default, ceiling].
    /// </summary>
    public static long NormalizeBlockSize(long requested, long fileLength)
    {
        long size = requested > 0 ? requested : DefaultBlockSizeBytes;

        if (fileLength > 0)
        {
            // Smallest size that fits the file in MaxBlocks pieces, by ceiling division: a
            // 1,000,000,000,000-byte file needs 22,222,223 bytes per block, which rounds up to 22
            // MiB.
            long neededForCap = (fileLength + MaxBlocks - 1) / MaxBlocks;
            if (neededForCap > size)
                size = (neededForCap + OneMiB - 1) / OneMiB * OneMiB;
        }

        // The clamp runs last, so a requested size below 8 MiB is still raised to 8 MiB, and a
        // file too large to fit under MaxBlocks at 64 MiB ends up with more than MaxBlocks blocks.
        return Math.Clamp(size, DefaultBlockSizeBytes, MaxBlockSizeBytes);
    }

    /// <summary>
    /// Splits a source into blocks for an arbitrary contiguous range. The caller
    /// slices the source into per-block streams, so a block near the end of the
    /// file gets a short stream rather than padding.
    /// </summary>
    public static IReadOnlyList<PlannedBlock> Plan(long fileLength, long blockSize, string uploadTag)
    {
        if (fileLength < 0) throw new ArgumentOutOfRangeException(nameof(fileLength));
        if (blockSize <= 0)
            throw new ArgumentOutOfRangeException(nameof(blockSize),
                "Block size must be positive; call NormalizeBlockSize first.");
        if (fileLength == 0) return Array.Empty<PlannedBlock>();

        // Ceiling division, so a partial last block counts: 20 MiB at 8 MiB per block gives 3
        // blocks.
        int count = (int)((fileLength + blockSize - 1) / blockSize);
        var blocks = new List<PlannedBlock>(count);
        for (int i = 0; i < count; i++)
        {
            // The multiply happens in long because blockSize is long, so offsets past 2 GiB do not
            // wrap.
            long offset = i * blockSize;
            blocks.Add(new PlannedBlock(i, offset,
                (int)Math.Min(blockSize, fileLength - offset),
                BlockId(uploadTag, i)));
        }
        return blocks;
    }

    /// <summary>
    /// Decides what a resume must send: every planned block that is not already
    /// staged at the right size, in index order.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <b>A size mismatch means re-stage.</b> A block staged under a planned id
    /// but with a different size is sent again under the same id.
    /// </para>
    /// <para>
    /// Matching size with a differing block id also resends: a re-read file
    /// should yield identical bytes and hence identical ids, but trusting a
    /// size match alone would commit whatever happens to be sitting there.
    /// </para>
    /// </remarks>
    public static ResumeDecision Reconcile(
        IReadOnlyList<PlannedBlock> plan,
        IEnumerable<StagedBlock>? uncommitted)
    {
        ArgumentNullException.ThrowIfNull(plan);

        // Keyed by id, so when a staged id appears twice, the later entry's size wins.
        var staged = new Dictionary<string, long>();
        if (uncommitted != null)
            foreach (var b in uncommitted)
                if (!string.IsNullOrEmpty(b.BlockId))
                    staged[b.BlockId] = b.SizeBytes;

        var toStage = new List<PlannedBlock>();
        var alreadyStaged = new List<PlannedBlock>();
        long bytesAlreadyStaged = 0;
        foreach (var planned in plan)
        {
            // A block counts as staged only when both its id and its length match the plan. Any
            // other staged entry is ignored and never moves a planned block into AlreadyStaged.
            if (staged.TryGetValue(planned.BlockId, out var size) && size == planned.Length)
            {
                alreadyStaged.Add(planned);
                bytesAlreadyStaged += planned.Length;
            }
            else
            {
                toStage.Add(planned);
            }
        }
        return new ResumeDecision(toStage, alreadyStaged, bytesAlreadyStaged);
    }

    /// <summary>
    /// The block list to commit: every planned id in plan order, each exactly
    /// once. Commit always names all of them — including the ones already on
    /// Azure — because committing only what was re-sent would orphan the staged
    /// blocks, which garbage collection then deletes.
    /// </summary>
    public static IReadOnlyList<string> BuildCommitList(IReadOnlyList<PlannedBlock> plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // Sorting by Index keeps the commit order right even if the plan list arrives out of
        // order.
        return [.. plan.OrderBy(b => b.Index).Select(b => b.BlockId)];
    }
}

/// <summary>
/// Maps a probe response onto whether the upload path can be used.
/// </summary>
public static class UploadPathDecider
{
    public static SlotProbe Classify(HttpStatusCode status, bool bodyParsedIntoSlot, bool bodyIsServerError = false)
    {
        int code = (int)status;
        // A 2xx response counts as Opened only when the body parsed into a slot; otherwise the
        // endpoint answered without offering the path.
        if (code >= 200 && code < 300)
            return bodyParsedIntoSlot ? SlotProbe.Opened : SlotProbe.NotSupported;

        // A server-error body is checked before the status, so a 404 or 405 that carries one reads
        // as Refused rather than NotSupported.
        if (bodyIsServerError)
            return SlotProbe.Refused;

        // 404 and 405 mean the endpoint or verb is absent, which is read as the path not being
        // offered rather than a refusal.
        if (status == HttpStatusCode.NotFound || status == HttpStatusCode.MethodNotAllowed)
            return SlotProbe.NotSupported;

        return SlotProbe.Refused;
    }

    public static bool IsWorthRetrying(HttpStatusCode status)
    {
        if (status == HttpStatusCode.RequestTimeout || status == HttpStatusCode.TooManyRequests)
            return true;
        // Any 5xx, plus 408 and 429, is treated as worth retrying; every other status is not.
        return (int)status >= 500;
    }
}

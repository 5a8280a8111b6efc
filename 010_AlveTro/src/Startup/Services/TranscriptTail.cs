using System;
using System.IO;
using System.Text;

namespace AlveTro.Startup.Services;

/// <summary>
/// Reads another process's growing log transcript as it is written.
///
/// The transcript is decoded one complete UTF-8 sequence at a time so that a sequence that
/// straddles a read is never split into replacement characters.
///
/// The transcript is opened for reading alongside the writer's own handle, so the two do not
/// conflict, and a file that does not exist yet simply yields no text.
/// </summary>
public sealed class TranscriptTail
{
    /// <summary>
    /// Stripped once, from the start of the first text returned.
    /// </summary>
    const char ByteOrderMark = (char)0xFEFF;

    readonly object _gate = new();
    readonly Decoder _decoder = new UTF8Encoding(false).GetDecoder();
    long _position;
    bool _sawText;

    public TranscriptTail(string path) => Path = path;

    /// <summary>Path being followed.</summary>
    public string Path { get; }

    /// <summary>Bytes consumed so far — whether and how far the process has written.</summary>
    public long BytesRead { get { lock (_gate) { return _position; } } }

    /// <summary>
    /// Returns whatever has been written since the last call. Empty while the file is absent or
    /// holding no new text, so it can be polled repeatedly.
    /// </summary>
    public string ReadNew()
    {
        lock (_gate)
        {
            // A missing file yields empty text and leaves the position unchanged, so polling can
            // begin before the writer creates it.
            if (!File.Exists(Path)) return string.Empty;

            // Sharing ReadWrite and Delete lets the writer keep appending, and lets the file be
            // deleted, while this handle is open.
            using var stream = new FileStream(Path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);

            var length = stream.Length - _position;
            // A file that shrank below the consumed position also returns empty; the position is
            // not reset.
            if (length <= 0) return string.Empty;

            stream.Seek(_position, SeekOrigin.Begin);
            var raw = new byte[length];
            int read = 0, n;
            while (read < raw.Length && (n = stream.Read(raw, read, raw.Length - read)) > 0)
                read += n;

            // The position advances by every byte read, including bytes the decoder holds back.
            // They are emitted on a later call once their sequence completes.
            _position += read;

            // Decoded on every poll; the Decoder holds back the bytes of any sequence still open.
            var chars = new char[_decoder.GetCharCount(raw, 0, read)];
            int decoded = _decoder.GetChars(raw, 0, read, chars, 0);

            var text = new string(chars, 0, decoded);
            if (!_sawText && text.Length > 0)
            {
                _sawText = true;
                text = text.TrimStart(ByteOrderMark);
            }

            return text;
        }
    }
}

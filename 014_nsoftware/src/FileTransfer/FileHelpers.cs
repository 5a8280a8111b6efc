/*
 * Static helpers for a file transfer layer. They resolve and confine paths to a root directory,
 * join and normalize paths, format listing dates, hash a byte range of a local file, round-trip a
 * metadata string and map status codes to messages. They also convert line endings and build open,
 * read and write request packets. GetCanonicalPath relies on IsPathOutside, which compares paths
 * only after NormalizePath and JoinPathSegments have rebuilt them. The two line-ending converters
 * share state through a one-element int array that holds -1 or a carried CR (13), so the same
 * array must be passed for consecutive chunks of one stream. The request builders all start from
 * CreateRequest, and CreateWriteRequest runs each slice through ConvertLineEndings when conversion
 * is on.
 */
using System;
using System.IO;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using CertificateModel;
namespace FileTransfer
{
  internal partial class FileHelpers
  { 
    public const int ProtocolCode1100 = 1100;
    public const int ProtocolCode1101 = 1101;
    public const int ProtocolCode1102 = 1102;
    public const int ProtocolCode1103 = 1103;
    public const int ProtocolCode1104 = 1104;
    public const int ProtocolCode1105 = 1105;
    public const int ProtocolCode1106 = 1106;
    public const int ProtocolCode1107 = 1107;
    public const int ProtocolCode1108 = 1108;
    public const int ProtocolCode1109 = 1109;
    public const byte Opcode1 = 1;
    public const byte Opcode2 = 2;
    public const byte Opcode3 = 3;
    public const byte Opcode4 = 4;
    public const byte Opcode5 = 5;
    public const byte Opcode6 = 6;
    public const byte Opcode7 = 7;
    public const byte Opcode8 = 8;
    public const byte Opcode9 = 9;
    public const byte Opcode10 = 10;
    public const byte Opcode11 = 11;
    public const byte Opcode12 = 12;
    public const byte Opcode13 = 13;
    public const byte Opcode14 = 14;
    public const byte Opcode15 = 15;
    public const byte Opcode16 = 16;
    public const byte Opcode17 = 17;
    public const byte Opcode18 = 18;
    public const byte Opcode19 = 19;
    public const byte Opcode20 = 20;
    public const byte StatusByte101 = 101;
    public const byte StatusByte102 = 102;
    public const byte StatusByte103 = 103;
    public const byte StatusByte104 = 104;
    public const byte StatusByte105 = 105;
    public const byte FlagByte200 = 200;
    public const byte FlagByte201 = 201;
    /// <summary>
    /// Each access value has an alias constant with the same number, so either name yields
    /// identical bits.
    /// </summary>
    public const int ReadAccess = 1;
    public const int ReadAccessAlias = 1;
    public const int WriteAccess = 2;
    public const int WriteAccessAlias = 2;
    public const int AppendAccess = 4;
    public const int AppendAccessAlias = 4;
    public const int SyncFlag = 8;
    public const int TruncateFlag = 16;
    public const int ExclusiveFlag = 32;
    public const int CreateFlag = 64;
    public const int DeleteFlag = 128;
    public const int TempFlag = 256;
    public const int DirectFlag = 65536;
    public const int NoFollowFlag = 131072;
    public const int HiddenFlag = 262144;
    public const int SystemFlag = 524288;
    public const int ArchiveFlag = 1048576;
    public const int MaskSix = 6;
    public const int MaskFive = 5;
    public const int MaskFour = 4;
    public const int MaskThree = 3;
    public const int MaskTwo = 2;
    public const int MaskOne = 1;
    public const int ShareNone = 1;
    public const int ShareRead = 2;
    public const int ShareWrite = 4;
    public const int ShareDelete = 8;
    public const int ShareOther16 = 16;
    public const int ShareOther32 = 32;
    public const int ShareOther64 = 64;
    /// <summary>
    /// Combines only the three lowest share bits, 1 | 2 | 4 = 7; ShareDelete (8) and the higher
    /// share bits are not part of it.
    /// </summary>
    public const int ShareAll = (ShareNone | ShareRead | ShareWrite);
    public const int StateZero = 0;
    public const int StateOne = 1;
    public const int StateTwo = 2;
    public const int StateThree = 3;
    public const int StateFour = 4;
    public const int StateEight = 8;
    public const int StateSixteen = 16;
    public const int StateThirtyTwo = 32;
    public const int StateSixtyFour = 64;
    public const int StateOneTwentyEight = 128;
    public const int StateTwoFiftySix = 256;
    public const int StateFiveTwelve = 512;
    public const int StateOneK = 1024;
    public const int StateTwoK = 2048;
    public const int CodeZero = 0;
    public const int CodeOne = 1;
    public const int CodeTwo = 2;
    public const int CodeThree = 3;
    public const int CodeFour = 4;
    public const int CodeFive = 5;
    public const int CodeSix = 6;
    public const int CodeSeven = 7;
    public const int CodeEight = 8;
    public const int CodeNine = 9;
    public const int CodeTen = 10;
    public const int CodeEleven = 11;
    public const int CodeTwelve = 12;
    public const int CodeThirteen = 13;
    public const int CodeFourteen = 14;
    public const int CodeFifteen = 15;
    public const int CodeSixteen = 16;
    public const int CodeSeventeen = 17;
    public const int CodeEighteen = 18;
    public const int CodeNineteen = 19;
    public const int CodeTwenty = 20;
    public const int CodeTwentyOne = 21;
    public const int CodeTwentyTwo = 22;
    public const int CodeTwentyThree = 23;
    public const int CodeTwentyFour = 24;
    public const int CodeTwentyFive = 25;
    public const int CodeTwentySix = 26;
    public const int CodeTwentySeven = 27;
    public const int CodeTwentyEight = 28;
    public const int CodeTwentyNine = 29;
    public const int CodeThirty = 30;
    public const int CodeThirtyOne = 31;
    public const int NoneValue = -1;
    public const int ValueZero = 0;
    public const int ValueOne = 1;
    public const int ValueTwo = 2;
    public const int ValueThree = 3;
    public const int ValueFour = 4;
    public const int ValueFive = 5;
    public const int ValueSix = 6;
    public const int ValueSeven = 7;
    public const int ValueEight = 8;
    public const int ValueNine = 9;
    public const int ValueTen = 10;
    public const int ValueEleven = 11;
    public const int ValueTwelve = 12;
    public const int ValueThirteen = 13;
    public const int ValueFourteen = 14;
    public const int ValueFifteen = 15;
    public const int ValueSixteen = 16;
    public const int ValueSeventeen = 17;
    public const int ValueEighteen = 18;
    public const int ValueNineteen = 19;
    public const int ValueTwenty = 20;
    public const int ValueTwentyOne = 21;
    public const int ValueTwentyTwo = 22;
    public const int ValueTwentyThree = 23;
    public const int ValueTwentyFour = 24;
    public const int ValueTwentyFive = 25;
    public const int ValueTwentySix = 26;
    public const int ValueTwentySeven = 27;
    public const int ValueTwentyEight = 28;
    public const int ModeZero = 0;
    public const int ModeOne = 1;
    public const int KindZero = 0;
    public const int KindOne = 1;
    public const int KindThree = 3;
    public const string NewlineText = "newline";
    public const int BufferSize = 4096;
    public const int LargeBufferSize = 131072;
    public const int DefaultFileMode = 420;
    public const int DefaultDirectoryMode = 493;
    /// <summary>
    /// Every path failure raised by GetCanonicalPath and GetRelativePath carries this code.
    /// </summary>
    private const int PathErrorCode = 2001;
    public static bool IsValidFile(FilePath e) {
      return e.IsValid();
    }

    /// <summary>
    /// Resolves o against root e and returns the canonical result. It throws SshException with
    /// PathErrorCode if canonicalization fails or if the result lands outside e.
    /// </summary>
    public static string GetCanonicalPath(string e, string o) {
      var @as = o;
      // Only one leading separator is removed, so o is always treated as relative to e rather than
      // as an absolute path.
      if (StartsWithSeparator(@as)) {
        @as = StringHelper.SubstringFrom(@as, 1);
      }

      // A root such as "C:" gets a trailing "/", becoming "C:/", so the path is built from the
      // drive root and not from a drive-relative location.
      if (e.EndsWith(":", StringComparison.Ordinal)) {
        e = e + "/";
      }

      var by = new FilePath(e, @as);
      try {
        @as = by.GetCanonicalPath();
      } catch (IOException ce) {
        // The message quotes the caller's original o, not the stripped or canonical form.
        string @do = "Could not get canonical path for\"" + o + "\": " + SshException.GetMessage(ce);
        throw new SshException(PathErrorCode, @do);
      }

      // The check runs on the canonical form, so any ".." inside o has already been resolved
      // before containment is tested.
      if (IsPathOutside(@as, e)) {
        string @if = "Specified path is invalid (\"" + o + "\")";
        throw new SshException(PathErrorCode, @if);
      }

      return @as;
    }

    /// <summary>
    /// Returns true when path e is not inside root o. Both are normalized first, so the test ignores
    /// any "." or ".." segments; case is ignored only where the file system ignores it (Windows,
    /// macOS), since elsewhere "/home/A" is a sibling of "/home/a". A plain prefix test is not
    /// enough: for root "/home/a", the path "/home/ab" shares the prefix, but the character after
    /// it is 'b', not '/', so it counts as outside.
    /// </summary>
    public static bool IsPathOutside(string e, string o) {
      e = NormalizePath(e);
      o = NormalizePath(o);
      // After normalization, a path shorter than the root cannot lie inside it.
      if (e.Length < o.Length) return true;
      if (!e.StartsWith(o, OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)) return true;
      // The EndsWith test covers a root that already ends in a separator, such as "/", under which
      // every path that shares the prefix counts as inside.
      return e.Length > o.Length && !o.EndsWith("/", StringComparison.Ordinal) && e[o.Length] != '/';
    }
    public static bool StartsWithSeparator(string e) {
      return e.StartsWith("/", StringComparison.Ordinal) || e.StartsWith("\\", StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns true only when the path both exists and is readable.
    /// </summary>
    public static bool IsAccessibleFile(string e) {
      var o = new FilePath(e);
      return o.Exists() && o.CanRead();
    }

    internal static string CombinePath(string e, string o,
      bool @as) {
      if (StartsWithSeparator(o)) {
        if (@as) {
          o = StringHelper.SubstringFrom(o, 1);
        } else {
          return o;
        }
      }

      // Only one trailing separator is removed, so a base such as "/a//" keeps one extra slash.
      if (e.EndsWith("/", StringComparison.Ordinal) || e.EndsWith("\\", StringComparison.Ordinal)) {
        e = StringHelper.SubstringRange(e, 0, e.Length - 1);
      }

      return e + "/" + o;
    }

    /// <summary>
    /// Folds each part into e with stripping enabled, so a later part that starts with a separator
    /// never resets the path to absolute.
    /// </summary>
    internal static string CombinePaths(string e,
      string[] o) {
      for (var @as = 0; @as < o.Length; @as++) {
        e = CombinePath(e, o[@as], true);
      }

      return e;
    }

    /// <summary>
    /// Returns the part of o's canonical path that follows the root e. It assumes the canonical
    /// path begins with e. Example: root "/srv" and canonical "/srv/x/y" give "/x/y"; a canonical
    /// path exactly as long as the root gives "/".
    /// </summary>
    internal static string GetRelativePath(string e, string o) {
      var @as = new FilePath(o);
      try {
        var by = @as.GetCanonicalPath();
        if (by.Length == e.Length) {
          return "/";
        }

        by = StringHelper.SubstringFrom(by, e.Length);
        // Backslashes from a Windows canonical path become "/" so the result uses one separator
        // style.
        return by.Replace("\\", "/");
      } catch (IOException @do) {
        string @if = "Could not get canonical path for\"" + o + "\": " + SshException.GetMessage(@do);
        throw new SshException(PathErrorCode, @if);
      }
    }

    /// <summary>
    /// Resolves "." and ".." segments without touching the file system. Each ".." removes itself
    /// and the nearest earlier segment that is still present. For segments a, b, .., c this gives
    /// a, null, null, c and then "/a/c". A ".." with no earlier live segment is simply dropped, so
    /// the result can never climb above the top.
    /// </summary>
    internal static string NormalizePath(string e) {
      var o = StringHelper.Split(e, "/\\", false, false);
      for (var @as = 0; @as < o.Length; @as++) {
        if (o[@as].Equals(".")) {
          o[@as] = null;
        } else if (o[@as].Equals("..")) {
          o[@as] = null;
          if (@as > 0) {
            // Searching backwards skips segments already nulled by earlier "." or ".." handling,
            // so "a/./.." removes "a".
            for (var by = @as - 1; by >= 0; by--) {
              if (o[by] != null) {
                o[by] = null;
                break;
              }
            }
          }
        }
      }

      return JoinPathSegments(o);
    }

    /// <summary>
    /// Prefixes each non-null segment with "/", so the result has a leading separator and no
    /// trailing one; if every segment is null it returns "/".
    /// </summary>
    internal static string JoinPathSegments(string[] e
      ) {
      var o = new StringAccumulator();
      for (var @as = 0; @as < e.Length; @as++) {
        if (e[@as] != null) {
          o.Append("/");
          o.Append(e[@as]);
        }
      }

      if (o.Length == 0) {
        return "/";
      }

      return o.GetText();
    }
    internal static string FormatLsDate(long e,
      string o, string @as) {return FormatLsDateCore(e, o, @as, false); }

    /// <summary>
    /// When a non-empty pattern is supplied, that pattern is used; otherwise it falls back to
    /// ls-style formats chosen by the year. If by is false the time is converted to local time
    /// before formatting, and if by is true the adjusted value is formatted as is. o must not be
    /// null, because its Length is read.
    /// </summary>
    internal static string FormatLsDateCore(long e, string o, string @as, bool by) {
      ChunkInfo ce = ChunkInfo.Now();
      var @do = new ChunkInfo(e).Adjust();
      ChunkInfo @if = by ? @do : @do.ToLocal();
      var @in = o.Length > 0 ? o : @as;
      if (@in != null && @in.Length > 0) {
        return @if.Format(@in);
      }

      // The year test compares the adjusted, unconverted time with now. Both fallback patterns are
      // 12 characters long, so older dates show the year in place of the clock time.
      if (@do.GetYear() < ce.GetYear()) {
        return @if.Format("MMM dd  yyyy");
      }

      return @if.Format("MMM dd HH:mm");
    }
    /// <summary>
    /// Wraps the string path in a FilePath and defers to TryReadMetadataCore.
    /// </summary>
    internal static bool TryReadMetadata(string e, FileInfoRecord o, int @as, bool by) { return TryReadMetadataCore(new FilePath(e), o, @as, by); }

    internal static async Task<byte[]> ComputeFileHashAsync(string e, long o, long @as, string by)
    {
      var ce = new CipherTransform();
      ce.SetAlgorithm(by);
      var @do = new LocalFileReader(e);
      var @if = new byte[4096];
      var @in = 0;
      @do.Seek(o);
      while ((@in = await @do.ReadAsync(@if, 0, (int)Math.Min(@as, 4096)).ConfigureAwait(false)) > 0) {
        ce.Update(@if, 0, @in, false);
        @as -= @in;
      }

      // The reader is closed before the length check, so it is released even when the file ended
      // early.
      @do.Close();
      // Any bytes still owed mean the file ended before the requested range did, so no hash is
      // returned.
      if (@as > 0) {
        throw new SshException(305, "Failed to calculator hash.");
      }

      ce.Finish(new byte[0], true);
      return ce.GetHash();
    }
    public static void SetFileTimes(string e, FileInfoRecord o) {
      var @as = new FilePath(e);
      if (o.GetChangeTime() > 0) {
        // Adds the record's DeviceId divided by 1,000,000 to the change time; ParseMetadata fills
        // DeviceId from the "MTimeNS" entry. Example: a change time of 1000 with DeviceId
        // 3,000,000 sets 1003.
        var by = o.GetChangeTime() + o.GetDeviceId() / 1000000;
        @as.SetLastModified(by);
      }
    }

    /// <summary>
    /// Reads "name=value" entries separated by ";" into record e. Unknown names are ignored, and a
    /// repeated name overwrites the earlier value. Each name maps to a setter whose name differs,
    /// for example "MIMEType" to SetUserName and "LinkCount" to SetExtraFlags.
    /// </summary>
    public static void ParseMetadata(FileInfoRecord e, string o) {
      var @as = StringHelper.Split(o, ";", true, false);
      foreach (var @do in @as) {
        var @if = new OptionReader(@do);
        if (@if.IsNamed("MIMEType")) {
          e.SetUserName(@if.GetStringValue());
        } else if (@if.IsNamed("AllocationSize")) {
          e.SetDataOffset(@if.GetLongValue());
        } else if (@if.IsNamed("ATimeNS")) {
          e.SetOwnerId(@if.GetIntValue());
        } else if (@if.IsNamed("MTimeNS")) {
          e.SetDeviceId(@if.GetIntValue());
        } else if (@if.IsNamed("CreateTimeNS")) {
          e.SetGroupId(@if.GetIntValue());
        } else if (@if.IsNamed("TextHint")) {
          e.SetMethod(@if.GetIntValue());
        } else if (@if.IsNamed("LinkCount")) {
          e.SetExtraFlags(@if.GetIntValue());
        } else if (@if.IsNamed("UntranslatedName")) {
          e.SetComment(@if.GetStringValue());
        }
      }
    }

    /// <summary>
    /// Writes the same eight names, in the same order and with the same field mapping that
    /// ParseMetadata reads, so the two round-trip. Only the last entry has no trailing ";".
    /// </summary>
    public static string SerializeMetadata(FileInfoRecord e) {
      var o = new StringAccumulator();
      o.Append("MIMEType").Append("=").Append(e.GetUserName()).Append(";");
      o.Append("AllocationSize").Append("=").AppendValue(e.GetDataOffset()).Append(";");
      o.Append("ATimeNS").Append("=").AppendValue(e.GetOwnerId()).Append(";");
      o.Append("MTimeNS").Append("=").AppendValue(e.GetDeviceId()).Append(";");
      o.Append("CreateTimeNS").Append("=").AppendValue(e.GetGroupId()).Append(";");
      o.Append("TextHint").Append("=").AppendValue(e.GetMethod()).Append(";");
      o.Append("LinkCount").Append("=").AppendValue(e.GetExtraFlags()).Append(";");
      o.Append("UntranslatedName").Append("=").Append(e.GetComment());
      return o.GetText();
    }

    /// <summary>
    /// Codes 0 to 31 have fixed texts, except 4, which falls to the default. Codes 25 and 26 share
    /// one message, and any other code yields "Server error.".
    /// </summary>
    public static string GetErrorMessage(int e) {
      switch (e) {
        case 0:
          return "OK";
        case 1:
          return
            "End of file reached.";
        case 2:
          return "File does not exist.";
        case 3:
          return "Permission denied.";
        case 5:
          return "Bad message received.";
        case 6:
          return "No connection.";
        case 7:
          return "Connection lost";
        case 8:
          return
            "Operation not supported.";
        case 9:
          return "The handle value was invalid.";
        case 10:
          return
            "The file path does not exist or is invalid.";
        case 11:
          return "File already exists.";
        case 12:
          return "The file is on read-only media, or the media is write protected.";
        case 13:
          return
            "The requested operation cannot be completed because there is no media available in the drive.";
        case 14:
          return "Out of space.";
        case 15:
          return "Quota exceeded.";
        case 16:
          return "The principal specified is unknown.";
        case 17:
          return "The file could not be opened because it is locked by another process.";
        case 18:
          return "The directory is not empty.";
        case 19:
          return "The specified file is not a directory.";
        case 20:
          return "The filename is not valid.";
        case 21:
          return "Too many symbolic links.";
        case 22:
          return "The file cannot be deleted.";
        case 23:
          return "One of the parameters was invalid.";
        case 24:
          return "The specified file is a directory.";
        case 25:
        case 26:
          return "The byte range could not be locked.";
        case 27:
          return
            "An operation was attempted on a file for which a delete operation is pending.";
        case 28:
          return "File is corrupt.";
        case 29:
          return "The specified owner is not valid.";
        case 30:
          return "The specified group is not valid.";
        case 31:
          return "The byte range lock could not be obtained.";
        default:
          return "Server error.";
      }
    }

    /// <summary>
    /// Only the exact string "\" is rewritten, and only when e is true; every other value passes
    /// through unchanged.
    /// </summary>
    public static string ConvertBackslashRoot(bool e, string o) {
      if (e && o.Equals("\\")) {
        return
          "/";
      }

      return o;
    }

    /// <summary>
    /// When e is true, nulls become "", an o that starts with "/" is returned unchanged, and
    /// otherwise one "/" joins the two parts. Examples: ("/home/u", "f.txt") gives "/home/u/f.txt",
    /// and ("", "f.txt") gives "f.txt". When e is false, CollectionHelper joins them and
    /// backslashes become SshAlgorithmLists.PathSeparator.
    /// </summary>
    public static string JoinPathForHost(bool e, string o,
      string @as) {
      if (e) {
        if (o == null) {
          o = "";
        }

        if (@as == null) {
          @as = "";
        }

        if (@as.StartsWith("/", StringComparison.Ordinal)) {
          return @as;
        }

        if (o.Length > 0 && !o.EndsWith("/", StringComparison.Ordinal)) {
          o += "/";
        }

        return o + @as;
      } else {
        return CollectionHelper.CombinePath(o, @as).Replace("\\", SshAlgorithmLists.PathSeparator);
      }
    }
    /// <summary>
    /// Returns false when either array is null or empty, so callers treat a missing sequence the
    /// same as "no conversion".
    /// </summary>
    public static bool IsDifferentBytes(byte[] e, byte[] o) {
      return
        e != null && e.Length > 0 && o != null && o.Length > 0 && !StringHelper.BytesEqual(e, o);
    }

    public static async Task CopyWithLineEndingsAsync(LocalFileStream e, byte[] o, byte[] @as,
      byte[] by, int[] ce) {
      var @do = 0;
      var @if = @as.Length == 2 && @as[0] == 13 && @as[1] == 10;
      // Settles the byte carried from the previous chunk. Example with @as CR LF and `by` LF:
      // chunk "a\r" writes "a" and carries 13; the next chunk "\nb" then writes LF, skips its
      // first byte, and writes "b".
      if (ce[0] != -1) {
        if (@if && ce[0] == 13 && o.Length > 0 && o[0] == 10) {
                    CertificateCallNames.WriteBytes(e, by);
          @do = 1;
        } else {
          e.WriteByte(ce[0]);
        }

        ce[0] = -1;
      }

      while (@do < o.Length) {
        var @in = true;
        int @is;
        // A match that would run past the end of the chunk is treated as a mismatch, so partial
        // sequences are copied byte by byte.
        if (@do + @as.Length > o.Length) {
          @in = false;
        } else {
          for (@is = 0; @is < @as.Length; @is++) {
            @in = o[@do + @is] == @as[@is];
            if (!@in) {
              break;
            }
          }
        }

        if (@in) {
                    CertificateCallNames.WriteBytes(e, by);
          @do = @do + @as.Length;
        } else if (@if && o[@do] == 13 && @do + 1 == o.Length) {
          ce[0] = 13;
          @do++;
        } else {
          await e.WriteAsync(o, @do++, 1).ConfigureAwait(false);
        }
      }
    }

    /// <summary>
    /// Same algorithm as CopyWithLineEndingsAsync, but it reads only the first `by` bytes of e and
    /// returns a new array. Example: "x\r\ny" with CR LF to LF gives "x\ny". A trailing CR is left
    /// out of the result and carried in ce[0].
    /// </summary>
    public static byte[] ConvertLineEndings(byte[] e, byte[] o, byte[] @as, int by, int[] ce) {
      var @do = new ByteAccumulator();
      var @if = 0;
      var @in = o.Length == 2 && o[0] == 13 && o[1] == 10;
      if (ce[0] != -1) {
        // e[0] is read only when by is positive, so an empty chunk keeps the carried byte's fate
        // until a byte is present, and otherwise writes it out.
        if (@in && ce[0] == 13 && by > 0 && e[0] == 10) {
          for (var on = 0;
            on < @as.Length;
            on++) {
            @do.Append(@as[on]);
          }

          @if = 1;
        } else {
          @do.Append((byte)(ce[0]));
        }

        ce[0] = -1;
      }

      while (@if < by) {
        var @is = true;
        int sc;
        if (@if + o.Length > by) {
          @is = false;
        } else {
          for (sc = 0; sc < o.Length; sc++) {
            @is = e[@if + sc] == o[sc];
            if (!@is) {
              break;
            }
          }
        }

        if (@is) {
          for (var si = 0; si < @as.Length; si++) {
            @do.Append(@as[si]);
          }

          @if = @if + o.Length;
        } else if (@in && e[@if] == 13 && @if + 1 == by) {
          ce[0] = 13;
          @if++;
        } else {
          @do.Append(e[@if++]);
        }
      }

      var @or = new byte[@do.ToArray().Length];
      Array.Copy(@do.ToArray(), 0, @or, 0, @or.Length);
      return @or;
    }

    /// <summary>
    /// Keeps list o in ascending order of the byte at index 1 of each packet. A new packet goes
    /// after any entries with an equal value, so equal priorities keep arrival order. A value of 2
    /// is always appended, whatever the order. Example: values [1, 3, 5] plus 4 give [1, 3, 4, 5],
    /// and 0 goes to the front.
    /// </summary>
    public static void InsertByPriority(Packet e, AlgorithmList o) {
      if (o.Count == 0) {
        o.Add(e);
        return;
      }

      var @as = e.ReadByteAt(1);
      if (@as == 2) {
        o.Add(e);
        return;
      }

      // Appending is the common path, so the last entry is checked before scanning backwards.
      if (((Packet)ListHelpers.Last(o)).ReadByteAt(1) <= @as) {
        o.Add(e);
        return;
      }

      for (var by = o.Count - 2; by >= 0; by--) {
        if (((Packet)o[by]).ReadByteAt(1) <= @as) {
          o.InsertAt(e, by + 1);
          return;
        }
      }

      o.InsertAt(e, 0);
    }

    /// <summary>
    /// Starts every request: an int written as 0, then the type byte, then a second zero int for
    /// every type except 1.
    /// </summary>
    public static Packet CreateRequest(byte e) {
      var o = new Packet();
      o.WriteInt(0);
      o.WriteByte(e);
      if (e != 1) {
        o.WriteInt(0);
      }

      return o;
    }

    /// <summary>
    /// Maps the bool to 1 or 0; the value 3 branch in BuildOpenRequest is reachable only through
    /// direct calls.
    /// </summary>
    public static Packet CreateOpenRequest(string e, string o, int @as,
      long by, int ce, int @do, bool @if, bool @in, string @is, string on) {
      return BuildOpenRequest(e, o, @as, by, ce, @do, @if ? 1 : 0, @in, @is, on);
    }

    public static Packet BuildOpenRequest(string e, string o, int @as, long by, int ce,
      int @do,
      int @if,
      bool @in,
      string @is, string on) {
      var @or = o;
      // A path that already starts with the root @is is sent as given; otherwise it is joined to
      // base e under the same host rule.
      if (!@or.StartsWith(ConvertBackslashRoot(@in, @is), StringComparison.Ordinal)) {
        @or = JoinPathForHost(@in, e, o);
      }

      var sc = CreateRequest(3);
      sc.WriteString(@or, on);
      var si = 0;
      // For ce of 5 or more, the known modes first write an extra int (129, 258, or 262), then
      // choose the flag value si. Mode 4 with ce 3 and by 0 and @if 1 gives si = 2 | 8 | 16 = 26.
      // Modes 13 and 16, and unlisted modes, write no extra int and leave si at 0.
      switch (@as) {
        case 3:
        case 17:
          if (ce >= 5) {
            sc.WriteInt(129);
          }

          if (ce <= 4) {
            si = 1;
          } else {
            si = 2;
          }

          break;
        case 12:
          if (ce >= 5) {
            var @add = 258;
            sc.WriteInt(@add);
            si = 2;
          } else {
            si = 2;
          }

          break;
        case 4:
        case 14:
        case 18:
          if (ce >= 5) {
            var @and = 258;
            // 258 | 4 = 262, so a positive `by` gives the same extra int as mode 5.
            if (by > 0) {
              @and |= 4;
            }

            sc.WriteInt(@and);
          }

          if (ce <= 4) {
            si = 2;
            if (by == 0) {
              si |= 8;
              if (@if == 1) {
                si |= 16;
              } else if (@if == 0) {
                si |= 32;
              }
            }
          } else {
            // For ce of 5 or more, @if selects si directly: 1 gives 1, 0 gives 0, and any other
            // value gives 3.
            if (@if == 1) {
              si = 1;
            } else if (@if == 0) {
              si = 0;
            } else {
              si = 3;
            }
          }

          break;
        case 5:
          if (ce >= 5) {
            sc.WriteInt(262);
          }

          if (ce <= 4) {
            si = 4 | 2 | 8;
          } else {
            si = 2 | 1 | 8;
          }

          break;
        case 15:
          si = 1;
          break;
        case 13:
          break;
        case 16:
          break;
      }

      // Applied after the mode flags, so mode 4 with ce 6 and @if 1 ends with si = 1 | 32 = 33.
      if (@do == 1 && ce >= 4) {
        if (ce == 4) {
          si |= 64;
        } else {
          si |= 32;
        }
      }

      sc.WriteInt(si);
      // An empty attribute record with revision 1 and no fields ends the open request; its layout
      // depends on ce.
      var ctl = new FileInfoRecord();
      ctl.SetRevision(1);
      ctl.SetFields(0);
      ctl.Write(sc, ce);
      return sc;
    }

    public static Packet CreateReadRequest(byte[] e, long o, int @as) {
      var by = CreateRequest(5);
      by.WriteBytes(e);
      by.WriteLong(o);
      by.WriteInt(@as);
      return by;
    }

    public static Packet CreateWriteRequest(byte[] e, long o, byte[] @as, int by, int ce,
      int @do,
      byte[] @if, byte[] @in, int[] @is) {
      var on = CreateRequest(6);
      on.WriteBytes(e);
      on.WriteLong(o);
      byte[] @or = null;
      if (@do == 1 && IsDifferentBytes(@if, @in)) {
        @or = new byte[ce];
        Array.Copy(@as, by, @or, 0, ce);
        @or = ConvertLineEndings(@or, @if, @in, ce, @is);
        ce = @or.Length;
        on.WriteData(@or, 0, ce);
      } else {
        on.WriteData(@as, by, ce);
        @or = new byte[ce];
        Array.Copy(@as, by, @or, 0, ce);
      }

      return on;
    }
  }

}

/*
 * Represents one open SFTP file or directory handle on the local file system. Open dispatches on
 * the directory bit and the protocol version. File handles then serve ReadAt and WriteAt through a
 * RemoteFile stream, while directory handles hold a name list that TryReadNextEntry consumes one
 * entry per call by advancing EntryIndex. Close releases the stream but leaves setting the closed
 * bit to MarkClosed.
 */
using System;
using System.IO;

using System.Runtime;




using AeadCiphers;
using ScpIO;

namespace AeadCiphers
{
	internal class SftpHandle
	{
		public const int FlagClosed = 0x0080;

		public String HandleId;

		public String Path;
		public String DirectoryPath;
		
		/// <summary>
		/// Holds FlagRead, FlagWrite, FlagTruncate and FlagClosed; FlagTruncate marks the handle as
		/// a directory, being set by the constructor and tested by IsDirectory.
		/// </summary>
		public int Flags = 0;

		public RemoteFile Stream = null;
		public string[] Entries = null;
		public int EntryIndex = 0;

		public const int FlagRead = 0x0001;
		public const int FlagWrite = 0x0002;
		public const int FlagTruncate = 0x0004;
		
		private int _version;
		private bool _append = false;
		
		private SftpAttributes _attributes = null;

		public SftpHandle(String path, bool isDirectory)
		{
			if (isDirectory)
			{
				Flags = FlagTruncate;
			}
			Path = path;
		}
		
		public void SetStream(RemoteFile stream)
		{
			Stream = stream;
		}
		public int GetFlags()
		{
			return Flags;
		}
		public void SetFlags(int flags)
		{
			Flags = flags;
		}
		public String GetHandleId()
		{
			return HandleId;
		}
		public void SetHandleId(String handleId)
		{
			HandleId = handleId;
		}
		public String GetPath()
		{
			return Path;
		}
		public void SetPath(String path)
		{
			Path = path;
		}
		public String GetDirectoryPath()
		{
			return DirectoryPath;
		}
		public void SetDirectoryPath(String directoryPath)
		{
			DirectoryPath = directoryPath;
		}
		public void SetEntries(String[] entries)
		{
			Entries = entries;
		}
		public void SetAttributes(SftpAttributes attributes)
		{
			_attributes = attributes;
		}
		public SftpAttributes GetAttributes()
		{
			return _attributes;
		}
		public bool IsClosed()
		{
			return (Flags & FlagClosed) != 0;
		}
		public void MarkClosed()
		{
			Flags |= FlagClosed;
		}
		public bool IsDirectory()
		{
			return (Flags & FlagTruncate) != 0;
		}
		public bool CanRead()
		{
			return (Flags & FlagRead) != 0;
		}
		public bool CanWrite()
		{
			return (Flags & FlagWrite) != 0;
		}
		public bool HasNoStream()
		{
			return Stream == null;
		}
		/// <summary>
		/// Stores version for later attribute reads, returns 0 at once on a closed handle, and
		/// opens the path in DirectoryPath. Versions 5 and 6 reach OpenFileExtended, which always
		/// throws EngineException.
		/// </summary>
		public int Open(int desiredAccess, int openFlags, SftpAttributes attributes, int version)
		{
			_version = version;
			if (IsClosed()) { return 0; }
			LocalFileInfo file = new LocalFileInfo(GetDirectoryPath());
			if (IsDirectory()) { return OpenDirectory(file, openFlags); }
			if (version <= ProtocolVersions.Version4) { return OpenFile(file, openFlags, attributes); }
			return OpenFileExtended(file, desiredAccess, openFlags, attributes);
		}
		public int ReadAt(byte[] buffer, long offset)
		{
			if (Stream == null) { return 0; }
			if (offset >= Stream.Length) { return 0; }
			Stream.Seek(offset);
			return Stream.Read(buffer);
		}
		/// <summary>
		/// Without append, a write past the end first extends the file to offset: with length 100
		/// and offset 150, a 50-byte gap precedes the data. With append, the requested offset is
		/// ignored and data goes at the current length.
		/// </summary>
		public void WriteAt(byte[] buffer, long offset)
		{
			if (Stream == null) { return; }
			if (!_append && offset > Stream.Length) { Stream.SetLength(offset); }
			if (_append) { offset = Stream.Length; }
			Stream.Seek(offset);
			Stream.Write(buffer);
		}
		/// <summary>
		/// name is a one-element array used as an out value. Entries that ReadAttributes rejects
		/// are skipped. Once the handle is closed, the next name is returned without reading its
		/// attributes. Returns false when the list is used up or the handle is not a directory.
		/// </summary>
		public bool TryReadNextEntry(string[] name, SftpAttributes attributes, bool resolveOwner)
		{
			if (IsDirectory() && Entries != null)
			{
				while (EntryIndex < Entries.Length)
				{
					name[0] = Entries[EntryIndex++];
					if (IsClosed()) { return true; }
					if (ProtocolHelpers.ReadAttributes(new LocalFileInfo(DirectoryPath, name[0]), attributes, _version, resolveOwner)) { return true; }
				}
			}
			return false;
		}
		/// <summary>
		/// Nulls Stream after closing so a second call does nothing; an IOException from the close
		/// is swallowed.
		/// </summary>
		public void Close()
		{
			if (Stream != null)
			{
				try { Stream.Close(); }
				catch (System.IO.IOException) { }
				Stream = null;
			}
		}

		private int OpenFile(LocalFileInfo file, int openFlags, SftpAttributes attributes)
		{
			String mode = "r";
			if ((openFlags & 1) != 0)
			{
				Flags |= FlagRead;
			}
			if ((openFlags & 2) != 0)
			{
				mode += "w";
				Flags |= FlagWrite;
			}
			// Without bit 8, a missing file returns 2. Bit 16 without bit 32 deletes an existing
			// file. Bit 32 with an existing file returns 11, and bit 4 turns on append. With bits
			// 16 and 32 both set on an existing file, nothing is deleted and 11 is returned.
			if ((openFlags & 8) == 0 && !file.Exists()) { return 2; }
			if ((openFlags & 16) != 0 && (openFlags & 32) == 0 && file.Exists()) { file.Delete(); }
			if ((openFlags & 32) != 0 && file.Exists()) { return 11; }
			if ((openFlags & 4) != 0)
			{
				_append = true;
			}
			try
			{
				Stream = new RemoteFile(file, mode);
			}
			catch (PathTooLongException pe)
			{
				FileStream fs = file.OpenStream(mode);
				if (fs != null)
				{
					Stream = new RemoteFile(fs);
				}
				else {
					throw pe;
				}
			}
			return 0;
		}
		
		private int OpenFileExtended(LocalFileInfo file, int desiredAccess, int openFlags, SftpAttributes attributes)
		{
			throw new EngineException(-1, "Not supported yet");
		}

		private int OpenDirectory(LocalFileInfo file, int openFlags)
		{
			if (!file.IsDirectory()) { return 19; }
			EntryIndex = 0;
			Entries = file.List();
			if (Entries == null) { return 3; }
			for (int index = 0; index < Entries.Length; index++)
			{
				Entries[index] = GetFileName(Entries[index]);
			}
			// With openFlags bit 1, entries for which IsConnectedPath holds are dropped, and the
			// rest are copied into a new array in their original order.
			if ((openFlags & 1) == 1)
			{
				ObjectList kept = new ObjectList();
				for (int index = 0; index < Entries.Length; index++)
				{
					if (!ProtocolHelpers.IsConnectedPath(new LocalFileInfo(GetDirectoryPath() + "\\" + Entries[index])))
					{
						kept.Add(Entries[index]);
					}
				}
				Entries = new string[kept.Count];
				for (int index = 0; index < Entries.Length; index++)
				{
					Entries[index] = (string)kept[index];
				}
			}
			return 0;
		}

		private String GetFileName(String path)
		{
			LocalFileInfo file = new LocalFileInfo(path);
			return file.GetName();
		}
	}
}

/*
 * Serves the SFTP subsystem for one SSH connection: raw channel bytes are cut into length-prefixed
 * packets, each packet is dispatched by its type byte to a Handle method, and that method answers
 * with a status, handle, name, attributes or data reply. Most requests pass through a Notify
 * method that resolves the client path against the current directory, fires a "before" event on
 * the owning SftpSubsystem, touches local files only when a working root is set, then fires an
 * "after" event that may change the status. Open files and directories sit in a handle table keyed
 * by generated string ids, guarded by SyncRoot. The processing and sending flags let one request
 * be dispatched and one reply be sent at a time, and replies wait until key exchange is complete.
 * An accepted authentication request sets the current directory and the user name that every later
 * event receives.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using ScpIO;
using AeadCiphers;


namespace AeadCiphers
{
	internal class SftpSessionHandler : SshServerConnection, ISftpEvents
	{
		/// <summary>
		/// Starting size of packetBuffer and the payload limit given to channels built by
		/// CreateChannelObject; incoming packets longer than this grow the buffer.
		/// </summary>
		private const int MaxPacketSize = 4096;
		private SftpSubsystem subsystem;
		/// <summary>
		/// maxVersion caps what HandleInit accepts; negotiatedVersion then decides which wire
		/// fields are read and written, such as stat flags above version 3 and long names at
		/// version 3 and below.
		/// </summary>
		private int maxVersion;
		private int negotiatedVersion;
		/// <summary>
		/// True while a thread is inside SendPacket's send, so replies from different threads go
		/// out whole and one at a time.
		/// </summary>
		private bool sending;
		/// <summary>
		/// Reassembly state for ProcessIncomingBytes: while readState is 0, lengthBytesRead counts
		/// up to four prefix bytes; while it is 1, packetBytesRead counts toward packetLength.
		/// </summary>
		private int lengthBytesRead;
		private int packetLength;
		private int packetBytesRead;
		private int readState;
		/// <summary>
		/// Claimed by ProcessPacket so only one request is dispatched at a time; other callers wait
		/// for a signal and retry.
		/// </summary>
		private bool processing;
		/// <summary>
		/// Source of generated handle ids; incremented under SyncRoot, so ids run "1", "2", ... in
		/// the order they are issued.
		/// </summary>
		private int handleCounter;
		/// <summary>
		/// Lets NotifyLinkTarget tell whether the after-open-directory event supplied its own entry
		/// names through SetNameFilters.
		/// </summary>
		private bool nameFiltersSet;
		private bool restrictToHomeDir;
		private bool followLinks;
		private bool lenientDelete;
		private const int StateReadingLength = 0;
		private const int StateReadingPacket = 1;
		private const int LengthPrefixSize = 4;
		public const int ReadFlag = 1;
		public const int WriteFlag = 2;
		public const int AppendFlag = 3;
		/// <summary>
		/// Compared with channel ids: the channel whose id equals this string carries SFTP data and
		/// receives replies; an empty string means no such channel is recorded.
		/// </summary>
		protected internal string ChrootPath = "";
		private byte[] lengthBuffer = new byte[4];
		/// <summary>
		/// Grows to the largest accepted packet length, at most 10485760 bytes, and is not shrunk
		/// afterward.
		/// </summary>
		private byte[] packetBuffer = new byte[MaxPacketSize];
		private string requestPath = "";
		private string statusMessage = "";
		private string currentEntryName = "";
		/// <summary>
		/// Exchange area for file data between read and write requests and the event handlers; see
		/// NotifyDataWrite and NotifyBlockWrite.
		/// </summary>
		private byte[] dataBuffer = EmptyBytes.Value;
		/// <summary>
		/// Local directory onto which virtual paths are mapped; while empty, requests are served by
		/// events alone and no local file is touched.
		/// </summary>
		private string workingRoot = "";
		/// <summary>
		/// Open file and directory handles, keyed by their handle id strings.
		/// </summary>
		private Hashtable handles = new Hashtable();
		private string[] nameFilters = EmptyStringArray;
		private string currentDirectory = "";
		private string lastRequestedPath = "";
		private string statusDetail = "";
		private bool allowOverwrite = true;
		/// <summary>
		/// Upper bound on the number of entries HandleReadDir puts in one reply.
		/// </summary>
		private int maxBatchSize = 200;
    private static String[] EmptyStringArray = new String[0];

    /// <summary>
    /// The owner becomes the event target only when it is an SftpSubsystem; any other owner leaves
    /// subsystem null, and the Notify bridges then fire no events and leave status unchanged.
    /// </summary>
    internal SftpSessionHandler(object owner, Socket socket, string connectionId) : base(owner, socket, connectionId)
		{
			if (owner != null && owner is SftpSubsystem)
			{
				subsystem = (SftpSubsystem)owner;
			}
			InitializeLimits(100, 1);
		}

		public int GetMaxVersion()
		{
			return maxVersion;
		}

		public void SetMaxVersion(int value)
		{
			maxVersion = value;
		}

		public int GetNegotiatedVersion()
		{
			return negotiatedVersion;
		}

		public void SetNegotiatedVersion(int value)
		{
			negotiatedVersion = value;
		}

		public string GetChrootPath()
		{
			return ChrootPath;
		}

		public void SetChrootPath(string value)
		{
			ChrootPath = value;
		}

		public string GetRequestPath()
		{
			return requestPath;
		}

		public void SetRequestPath(string value)
		{
			requestPath = value;
		}

		public string GetStatusMessage()
		{
			return statusMessage;
		}

		public void SetStatusMessage(string value)
		{
			statusMessage = value;
		}

		public byte[] GetDataBuffer()
		{
			return dataBuffer;
		}

		public void SetDataBuffer(byte[] value)
		{
			// A null array passes count 0, which SetDataBufferRange maps to the shared empty
			// array.
			SetDataBufferRange(value, 0, ((value == null) ? 0 : value.Length));
		}

		public void SetDataBufferRange(byte[] value, int offset, int count)
		{
			// A null source or zero count gives the shared empty array; otherwise the range is
			// copied, so later changes to the caller's array leave dataBuffer as it was.
			if (value == null || count == 0)
			{
				dataBuffer = EmptyBytes.Value;
				return;
			}
			dataBuffer = BufferHelper.CopyOf(value, offset, count);
		}

		public string[] GetNameFilters()
		{
			return nameFilters;
		}

		public void SetNameFilters(string[] value)
		{
			// The flag is set even for null input; NotifyLinkTarget relies on that to detect that
			// an event handler called this method at all.
			nameFiltersSet = true;
			nameFilters = ((value == null) ? EmptyStringArray : value);
		}

		public string GetWorkingRoot()
		{
			return workingRoot;
		}

		/// <summary>
		/// A non-empty path is canonicalized and loses one trailing separator unless it is a single
		/// character: "/srv/data/" becomes "/srv/data" while "/" stays "/". An empty path clears
		/// the root and turns off local file access; an IOException from canonicalizing is rethrown
		/// wrapped in EngineException.
		/// </summary>
		public void SetWorkingRoot(string path)
		{
			if (path.Length > 0)
			{
				LocalFileInfo file = new LocalFileInfo(path);
				try
				{
					path = file.GetCanonicalPath();
					if (path.EndsWith("\\", StringComparison.Ordinal) || path.EndsWith("/", StringComparison.Ordinal))
					{
						if (path.Length > 1)
						{
							path = BufferHelper.Substring(path, 0, path.Length - 1);
						}
					}
				}
				catch (IOException ex)
				{
					throw new EngineException(ex);
				}
			}
			workingRoot = path;
		}

		public bool HasWorkingRoot()
		{
			return workingRoot.Length > 0;
		}

		public bool GetRestrictToHomeDir()
		{
			return restrictToHomeDir;
		}

		public void SetRestrictToHomeDir(bool value)
		{
			restrictToHomeDir = value;
		}

		public bool GetFollowLinks()
		{
			return followLinks;
		}

		public void SetFollowLinks(bool value)
		{
			followLinks = value;
		}

		public string GetCurrentDirectory()
		{
			return currentDirectory;
		}

		public void SetCurrentDirectory(string value)
		{
			// Combining with "/" stores the home directory as a rooted virtual path, which
			// ResolvePath and ResolveFullPath then join relative paths onto.
			currentDirectory = ProtocolHelpers.CombinePath("/", value, true);
		}

		private string NextHandleId()
		{
			// The lock makes increment-and-read one step; C# locks re-enter, so AddHandle can call
			// this while it already holds SyncRoot.
			lock (SyncRoot)
			{
				return (++handleCounter).ToString();
			}
		}

		public string GetLastRequestedPath()
		{
			return lastRequestedPath;
		}

		public void SetLastRequestedPath(string value)
		{
			lastRequestedPath = value;
		}

		public string GetCurrentEntryName()
		{
			return currentEntryName;
		}

		public void SetCurrentEntryName(string value)
		{
			currentEntryName = value;
		}

		public int GetMaxBatchSize()
		{
			return maxBatchSize;
		}

		public void SetMaxBatchSize(int value)
		{
			maxBatchSize = value;
		}

		public string GetStatusDetail()
		{
			return statusDetail;
		}

		public void SetStatusDetail(string value)
		{
			statusDetail = value;
		}

		public bool GetAllowOverwrite()
		{
			return allowOverwrite;
		}

		public void SetAllowOverwrite(bool value)
		{
			allowOverwrite = value;
		}

		public bool GetLenientDelete()
		{
			return lenientDelete;
		}

		public void SetLenientDelete(bool value)
		{
			lenientDelete = value;
		}

		public override bool IsTransportReady()
		{
			return subsystem.IsTransportReady();
		}

		private void SendPacket(DataEventArgs packet)
		{
			// Waits first for any send in progress and then for key exchange to finish before
			// claiming the sending flag, so only one reply is written to the channel at a time.
			lock (SyncRoot)
			{
				while (sending)
				{
					WaitForSignal();
				}
				if (!sending)
				{
					while (!IsKexComplete())
					{
						WaitForSignal();
					}
				}
				sending = true;
			}
			try
			{
				// CreatePacket reserved four zero bytes at the front; this fills them with the
				// count of bytes after them. A reply of type byte, 4-byte request id and 4-byte
				// code is 13 bytes long and gets the prefix 9.
				packet.PutInt32At(0, packet.GetLength() - 4);
				SendChannelDataWindow(OpenRootTransfer(), packet.GetBuffer(), 0, packet.GetLength());
			}
			finally
			{
				// Logging runs in finally so failed sends are logged too, and the inner finally
				// releases the flag and wakes waiters even if logging throws.
				try
				{
					NotifyEntry(packet, true);
				}
				finally
				{
					lock (SyncRoot)
					{
						sending = false;
						ThreadWaiter.PulseAll(SyncRoot);
					}
				}
			}
		}

		protected internal virtual SshChannel OpenRootTransfer()
		{
			// With no recorded SFTP channel id this returns null; otherwise the channel is looked
			// up on the subsystem by that id.
			if (ChrootPath == null || ChrootPath.Length == 0)
			{
				return null;
			}
			return subsystem.FindChannel(ChrootPath);
		}

		protected internal byte ReadPacketType(DataEventArgs packet)
		{
			// Reads offset 0 directly without moving the read position, so handlers can recheck
			// the type after they have consumed fields.
			return packet.GetByteAt(0);
		}

		private DataEventArgs CreatePacket(byte type)
		{
			DataEventArgs packet = new DataEventArgs();
			// Placeholder for the length prefix that SendPacket fills in once the whole body is
			// written.
			packet.WriteInt32(0);
			packet.WriteByte(type);
			return packet;
		}

		private string[] ReadStringList(DataEventArgs packet)
		{
			// Counts strings by walking their 4-byte length prefixes from the current position to
			// the end without moving it, then reads that many UTF-8 strings. For remaining bytes
			// 00 00 00 02 'a' 'b' 00 00 00 01 'c' the walk ends after 11 bytes with count 2 and
			// returns {"ab", "c"}.
			int count = 0;
			int position = packet.GetPosition();
			int length;
			while (position < packet.GetLength())
			{
				length = packet.GetInt32At(position);
				position += 4 + length;
				count++;
			}
			string[] values = new string[count];
			for (int i = 0; i < count; i++)
			{
				values[i] = packet.ReadString("UTF-8");
			}
			return values;
		}

		private void SendStatus(int requestId, int statusCode)
		{
			// An empty detail is replaced by the default text for the code; the detail is cleared
			// after writing, so a detail set while handling one request is used in that reply
			// only.
			if (statusDetail.Length == 0)
			{
				statusDetail = ProtocolHelpers.GetStatusMessage(statusCode);
			}
			DataEventArgs reply = CreatePacket(101);
			reply.WriteInt32(requestId);
			reply.WriteInt32(statusCode);
			reply.WriteString(statusDetail, "UTF-8");
			statusDetail = "";
			reply.WriteText(requestPath);
			SendPacket(reply);
		}

		private void WriteNameEntry(DataEventArgs packet, SftpAttributes attributes, string longName, string fileName)
		{
			// Layout is file name, then for version 3 and below a long name, then attributes
			// encoded for negotiatedVersion; a null attributes argument writes a default
			// SftpAttributes.
			packet.WriteString(fileName, "UTF-8");
			if (negotiatedVersion <= 3)
			{
				if (longName.Length > 0)
				{
					packet.WriteString(longName, "UTF-8");
				}
				else
				{
					// With no long name supplied, an ls-style line is built: permission string,
					// link count 1, owner and group ("0" when empty), size, date and name. Without
					// attributes the line is just the file name.
					string dateFormat = "MMM d HH:mm";
					string listing = fileName;
					if (attributes != null)
					{
						listing = attributes.ToPermissionString() + " 1";
						listing = listing + " " + ((attributes.GetOwnerName().Length > 0) ? attributes.GetOwnerName() : "0");
						listing = listing + " " + ((attributes.GetGroupName().Length > 0) ? attributes.GetGroupName() : "0");
						listing = listing + " " + attributes.GetSize().ToString();
						DateTime created = new DateTime(FileTimeConverter.ToTicks(attributes.GetCreateTime()));
						// Ticks are 100 ns, so dividing by 10000 gives milliseconds; 15552000000
						// ms is 180 days. When the subsystem asks for Unix-style dates, entries
						// dated in the future or older than that show "MMM dd yyyy" instead of the
						// time of day.
						long ageMillis = (DateTime.Now.Ticks - created.Ticks) / 10000L;
						if (subsystem != null && subsystem.IsUnixStyleDateFormat() && (ageMillis < 0 || ageMillis > 15552000000L))
						{
							dateFormat = "MMM dd yyyy";
						}
						listing = listing + " " + DateFormatter.Format(new DateTime(FileTimeConverter.ToTicks(attributes.GetCreateTime())), dateFormat) + " " + fileName;
					}
					packet.WriteString(listing, "UTF-8");
				}
			}
			if (attributes == null)
			{
				attributes = new SftpAttributes();
			}
			attributes.WriteTo(packet, negotiatedVersion);
		}

		private void NormalizeAttributes(SftpAttributes attributes)
		{
			// The flags are overwritten with a fixed value; for version 3 and below a constant
			// chosen by GetVersion() values 1, 2 or 3 is ORed into the permissions, and any other
			// value leaves them as they were.
			attributes.SetFlags(4799);
			if (negotiatedVersion <= 3)
			{
				if (attributes.GetVersion() == 2)
				{
					attributes.SetPermissions(attributes.GetPermissions() | DirectoryFlag);
				}
				if (attributes.GetVersion() == 1)
				{
					attributes.SetPermissions(attributes.GetPermissions() | 32768);
				}
				if (attributes.GetVersion() == 3)
				{
					attributes.SetPermissions(attributes.GetPermissions() | 40960);
				}
			}
		}

		public void NotifyEntry(DataEventArgs packet, bool outgoing)
		{
			// Nothing happens at level 1 or below; otherwise FormatPacketLog receives whether the
			// level exceeds 2 and the file-data log setting, and the text goes to SendDisconnect
			// with InfoCategory.
			if (GetLogLevel() > 1)
			{
				SendDisconnect(GetLogLevel(), SftpClient.FormatPacketLog(packet, outgoing, GetLogLevel() > 2, GetLogSftpFileData()), InfoCategory);
			}
		}

		protected internal void ProcessPacket(DataEventArgs packet)
		{
			// Retries until it claims the processing flag, waiting for a signal between tries, so
			// handlers never run concurrently for this session.
			while (true)
			{
				lock (SyncRoot)
				{
					if (!processing)
					{
						processing = true;
						break;
					}
				}
				WaitForSignal();
			}
			// Reset per request so a message set while handling one request does not carry into
			// the next.
			statusMessage = "";
			try
			{
				NotifyEntry(packet, false);
				byte type = ReadPacketType(packet);
				// Some types share a handler that tells them apart again through ReadPacketType:
				// 7, 8 and 17 go to HandleStat, and 9 and 10 go to HandleSetStat.
				switch (type)
				{
                    case 1:
                        HandleInit(packet);
                        break;
                    case 16:
                        HandleRealPath(packet);
                        break;
                    case 11:
                        HandleOpenDir(packet);
                        break;
                    case 12:
                        HandleReadDir(packet);
                        break;
                    case 4:
                        HandleClose(packet);
                        break;
                    case 7:
                    case 8:
                    case 17:
                        HandleStat(packet);
                        break;
                    case 13:
                        HandleRemove(packet);
                        break;
                    case 18:
                        HandleRename(packet);
                        break;
                    case 15:
                        HandleRmdir(packet);
                        break;
                    case 14:
                        HandleMkdir(packet);
                        break;
                    case 9:
                    case 10:
                        HandleSetStat(packet);
                        break;
                    case 3:
                        HandleOpen(packet);
                        break;
                    case 5:
                        HandleRead(packet);
                        break;
                    case 6:
                        HandleWrite(packet);
                        break;
                    case 200:
                        HandleExtended(packet);
                        break;
                    default:
                        LogInfo("Received unsupported SFTP packet type: " + ReadPacketType(packet) + ".");
                        // Unsupported types are logged and answered with status 8, using the
                        // request id that follows the type byte.
                        SendStatus(packet.ReadInt32(), 8);
                        break;
				}
			}
			finally
			{
				lock (SyncRoot)
				{
					// Released in finally so an exception thrown by a handler does not block all
					// later requests.
					processing = false;
				}
			}
		}

		protected internal virtual void HandleInit(DataEventArgs packet)
		{
			// A zero or negative client version counts as 1, and the smaller of that and
			// maxVersion is used: client 6 with maxVersion 4 gives 4. Above version 3 the reply
			// also carries a "newline" extension with the server's line ending.
			int version = packet.ReadInt32();
			if (version <= 0)
			{
				version = 1;
			}
			negotiatedVersion = Math.Min(version, maxVersion);
			LogInfo("Negotiated SFTP protocol draft version: " + negotiatedVersion.ToString());
			packet = CreatePacket(2);
			packet.WriteInt32(negotiatedVersion);
			if (subsystem != null && negotiatedVersion > 3)
			{
				packet.WriteText("newline");
				packet.WriteText(subsystem.GetServerEol());
			}
			SendPacket(packet);
		}

		protected internal virtual void HandleRealPath(DataEventArgs packet)
		{
			int requestId = packet.ReadInt32();
			string path = packet.ReadString("UTF-8");
			// Control defaults to 1 and compose paths to none when those fields are absent from
			// the packet.
			int control = 1;
			string[] composePaths = EmptyStringArray;
			if (packet.GetRemaining() > 0)
			{
				control = packet.ReadByte();
			}
			if (packet.GetRemaining() > 0)
			{
				composePaths = ReadStringList(packet);
			}
			int[] status = new int[1];
			string[] resolvedPath = new string[1] { "" };
			SftpAttributes attributes = new SftpAttributes();
			NotifyDirEntries(path, control, composePaths, resolvedPath, status);
			if (status[0] == 0)
			{
				// The stat fills the attributes for the reply; only control 3 turns a failed stat
				// into status 2, otherwise the name reply is sent even when the stat failed.
				NotifyOpenFile(resolvedPath[0], false, 0, attributes, status);
				if (control == 3 && status[0] != 0)
				{
					SendStatus(requestId, 2);
					return;
				}
				DataEventArgs reply = CreatePacket(104);
				reply.WriteInt32(requestId);
				reply.WriteInt32(1);
				// NotifyOpenFile cleared currentEntryName before its event, so a long name here
				// comes only from that event's handler.
				WriteNameEntry(reply, attributes, currentEntryName, resolvedPath[0]);
				SendPacket(reply);
			}
			else
			{
				SendStatus(requestId, status[0]);
			}
		}

		protected internal void HandleOpenDir(DataEventArgs packet)
		{
			int requestId = packet.ReadInt32();
			string path = packet.ReadString("UTF-8");
			string[] handleId = new string[1] { "" };
			int[] status = new int[1];
			// NotifyLinkTarget opens the directory and hands back the new handle id, which a
			// success reply of type 102 carries.
			NotifyLinkTarget(path, handleId, status);
			if (status[0] == 0)
            {
				DataEventArgs reply = CreatePacket(102);
				reply.WriteInt32(requestId);
				reply.WriteText(handleId[0]);
				SendPacket(reply);
				return;
			}
			SendStatus(requestId, status[0]);
		}

		protected internal void HandleClose(DataEventArgs packet)
		{
			int requestId = packet.ReadInt32();
			string handleId = packet.ReadText();
			int[] status = new int[1];
			// The close status is sent as it comes back, so 0 acknowledges a successful close.
			NotifyPathCheck(handleId, status);
			SendStatus(requestId, status[0]);
		}

		protected internal void HandleReadDir(DataEventArgs packet)
		{
			int requestId = packet.ReadInt32();
			string handleId = packet.ReadText();
			int[] status = new int[1];
			string[] entryName = new string[1] { "" };
			// Arrays sized to maxBatchSize hold one batch; each slot gets fresh attributes before
			// NotifyAttributesSet fills it.
			SftpAttributes[] entryAttributes = new SftpAttributes[maxBatchSize];
			string[] names = new string[maxBatchSize];
			string[] longNames = new string[maxBatchSize];
			int count = maxBatchSize;
			for (int i = 0; i < maxBatchSize; i++)
			{
				entryAttributes[i] = new SftpAttributes();
				// Entries are pulled one per call until the batch is full or a nonzero status
				// appears; count becomes the number read before that. With 200 slots and three
				// entries left, i reaches 3, status turns 1, and three names are sent; the next
				// request fails at i 0 and that status is returned instead.
				NotifyAttributesSet(handleId, entryName, entryAttributes[i], status);
				names[i] = entryName[0];
				// Read right after each call because the next entry's NotifyOpenFile clears
				// currentEntryName again.
				longNames[i] = currentEntryName;
				if (status[0] != 0)
				{
					count = i;
					break;
				}
			}
			// With maxBatchSize 0 the loop never runs, count is 0 and a status of 0 is sent.
			if (count > 0)
			{
				DataEventArgs reply = CreatePacket(104);
				reply.WriteInt32(requestId);
				reply.WriteInt32(count);
				for (int j = 0; j < count; j++)
				{
					WriteNameEntry(reply, entryAttributes[j], longNames[j], names[j]);
				}
				SendPacket(reply);
			}
			else
			{
				SendStatus(requestId, status[0]);
			}
		}

		protected internal void HandleStat(DataEventArgs packet)
		{
			int requestId = packet.ReadInt32();
			string path = packet.ReadString("UTF-8");
			// Below version 4 the packet has no flags field, so 65535 is passed; only type 8
			// treats the string as a handle id rather than a path.
			int flags = 65535;
			if (negotiatedVersion > 3)
			{
				flags = packet.ReadInt32();
			}
			bool byHandle = ReadPacketType(packet) == 8;
			int[] status = new int[1];
			SftpAttributes attributes = new SftpAttributes();
			NotifyOpenFile(path, byHandle, flags, attributes, status);
			if (status[0] == 0)
			{
				DataEventArgs reply = CreatePacket(105);
				reply.WriteInt32(requestId);
				attributes.WriteTo(reply, negotiatedVersion);
				SendPacket(reply);
			}
			else
			{
				SendStatus(requestId, status[0]);
			}
		}

		protected internal void HandleSetStat(DataEventArgs packet)
		{
			int requestId = packet.ReadInt32();
			string path = packet.ReadString("UTF-8");
			// Only type 10 treats the string as a handle id; the attributes that follow are parsed
			// for negotiatedVersion.
			bool force = ReadPacketType(packet) == 10;
			SftpAttributes attributes = new SftpAttributes(packet, negotiatedVersion);
			int[] status = new int[1];
			NotifyDirOpen(path, force, attributes, status);
			SendStatus(requestId, status[0]);
		}

		protected internal void HandleMkdir(DataEventArgs packet)
		{
			int requestId = packet.ReadInt32();
			string path = packet.ReadString("UTF-8");
			// Creation attributes are parsed the same way as for set-stat and handed to
			// NotifyFileInfo, which creates the directory and applies them.
			SftpAttributes attributes = new SftpAttributes(packet, negotiatedVersion);
			int[] status = new int[1];
			NotifyFileInfo(path, attributes, status);
			SendStatus(requestId, status[0]);
		}

		protected internal void HandleRename(DataEventArgs packet)
		{
			int requestId = packet.ReadInt32();
			string oldPath = packet.ReadString("UTF-8");
			string newPath = packet.ReadString("UTF-8");
			// Rename flags exist only above version 4; older versions pass 0.
			int flags = 0;
			if (negotiatedVersion > 4)
			{
				flags = packet.ReadInt32();
			}
			int[] status = new int[1];
			NotifyRemoteRename(oldPath, newPath, flags, status);
			SendStatus(requestId, status[0]);
		}

		protected internal void HandleRemove(DataEventArgs packet)
		{
			int requestId = packet.ReadInt32();
			string path = packet.ReadString("UTF-8");
			int[] status = new int[1];
			NotifyRemoteRemove(path, status);
			SendStatus(requestId, status[0]);
		}

		protected internal void HandleRmdir(DataEventArgs packet)
		{
			int requestId = packet.ReadInt32();
			string path = packet.ReadString("UTF-8");
			int[] status = new int[1];
			NotifyFileStat(path, status);
			SendStatus(requestId, status[0]);
		}

		protected internal void HandleOpen(DataEventArgs packet)
		{
			int requestId = packet.ReadInt32();
			string path = packet.ReadString("UTF-8");
			// From version 5 a desired-access field comes before the open flags; older versions
			// pass 0 for it.
			int attributeBits = 0;
			if (negotiatedVersion >= 5)
			{
				attributeBits = packet.ReadInt32();
			}
			int flags = packet.ReadInt32();
			SftpAttributes attributes = new SftpAttributes(packet, negotiatedVersion);
			int[] status = new int[1];
			string[] handleId = new string[1] { "" };
			// On success the reply carries the handle id NotifyFileRead stored, whether generated
			// or supplied by an event handler.
			NotifyFileRead(path, attributeBits, flags, attributes, handleId, status);
			if (status[0] == 0)
			{
				DataEventArgs reply = CreatePacket(102);
				reply.WriteInt32(requestId);
				reply.WriteText(handleId[0]);
				SendPacket(reply);
			}
			else
			{
				SendStatus(requestId, status[0]);
			}
		}

		protected internal void HandleRead(DataEventArgs packet)
		{
			int requestId = packet.ReadInt32();
			string handleId = packet.ReadText();
			long fromPosition = packet.ReadInt64();
			int length = packet.ReadInt32();
			// A negative length or one over 10485760 bytes (10 MiB) becomes 10485760, bounding the
			// buffer allocated below; the reply carries only the bytesRead bytes.
			if (length < 0 || length > 10485760)
			{
				length = 10485760;
			}
			int[] status = new int[1];
			byte[] buffer = new byte[length];
			int bytesRead = NotifyDataWrite(handleId, fromPosition, length, buffer, status);
			if (status[0] == 0)
			{
				DataEventArgs reply = CreatePacket(103);
				reply.WriteInt32(requestId);
				reply.WriteBytes(buffer, 0, bytesRead);
				SendPacket(reply);
			}
			else
			{
				SendStatus(requestId, status[0]);
			}
		}

		protected internal void HandleWrite(DataEventArgs packet)
		{
			int requestId = packet.ReadInt32();
			string handleId = packet.ReadText();
			long toPosition = packet.ReadInt64();
			byte[] data = packet.ReadBytes();
			int[] status = new int[1];
			// The status is sent as NotifyBlockWrite leaves it, so a write that an event rejects
			// answers with that event's code.
			NotifyBlockWrite(handleId, data, toPosition, status);
			SendStatus(requestId, status[0]);
		}

		protected internal void HandleExtended(DataEventArgs packet)
		{
			int requestId = packet.ReadInt32();
			string extension = packet.ReadText();
			DataEventArgs reply = null;
			// Hash extensions read local files, so without a working root they get status 8, as
			// does any other extension name.
			if (!HasWorkingRoot())
			{
				SendStatus(requestId, 8);
				return;
			}
			if (extension == "check-file-handle" || extension == "check-file-name" || extension == "md5-hash-handle" || extension == "md5-hash")
			{
				string algorithm = "";
				string target = packet.ReadText();
				string localPath = "";
				// The md5 names fix the algorithm, and the "-handle" names take a handle id
				// instead of a path.
				bool isMd5 = extension == "md5-hash-handle" || extension == "md5-hash";
				bool byHandle = extension == "check-file-handle" || extension == "md5-hash-handle";
				long fileSize = 0L;
				SftpHandle handle = null;
				if (byHandle)
				{
					// By handle: an unknown handle gives 9, a directory 24, and a handle with no
					// local path 8. By name: a directory gives 24 and a missing file 10.
					handle = FindHandle(target);
					if (handle == null)
					{
						SendStatus(requestId, 9);
						return;
					}
					if (handle.IsDirectory())
					{
						SendStatus(requestId, 24);
						return;
					}
					localPath = handle.GetDirectoryPath();
					if (BufferHelper.IsNullOrEmpty(localPath))
					{
						SendStatus(requestId, 8);
						return;
					}
					fileSize = new LocalFileInfo(localPath).Length;
				}
				else
				{
					localPath = ResolveFullPath(target);
					LocalFileInfo file = new LocalFileInfo(localPath);
					if (file.IsDirectory())
					{
						SendStatus(requestId, 24);
						return;
					}
					if (!file.Exists())
					{
						SendStatus(requestId, 10);
						return;
					}
					fileSize = file.Length;
				}
				if (isMd5)
				{
					algorithm = "md5";
				}
				else
				{
					// The client's comma-separated list is scanned in order, and the first name
					// that occurs anywhere inside the supported list text is chosen.
					string[] proposed = BufferHelper.Split(packet.ReadText(), ",");
					foreach (string candidate in proposed)
					{
						if ("sha256,sha224,sha384,sha512,sha1,md5".IndexOf(candidate, StringComparison.Ordinal) >= 0)
						{
							algorithm = candidate;
							break;
						}
					}
				}
				// No usable name answers status 4 with a detail listing the supported algorithms.
				if (algorithm.Length == 0)
				{
					statusDetail = "Unsupported hash algorithms proposed. Supported hash algorithms: sha256,sha224,sha384,sha512,sha1,md5";
					SendStatus(requestId, 4);
					return;
				}
				long start = packet.ReadInt64();
				long length = packet.ReadInt64();
				// Length 0 means to end of file: size 1000 and start 200 give length 800. A range
				// reaching past the end is answered with status 4.
				if (length == 0L)
				{
					length = fileSize - start;
				}
				if (start + length > fileSize)
				{
					statusDetail = "Hash data more than file size.";
					SendStatus(requestId, 4);
					return;
				}
				ByteQueue2 hashes = new ByteQueue2();
				if (isMd5)
				{
					// md5 requests carry a quick-check hash; an empty file gets status 8.
					string quickCheckHash = packet.ReadText();
					if (fileSize == 0L)
					{
						SendStatus(requestId, 8);
						return;
					}
					// The first min(fileSize, 2048) bytes are hashed and compared with the
					// client's hex text; on a match the reply holds the hash of the requested
					// range, otherwise an empty hash.
					int scope = ((fileSize < 2048) ? ((int)fileSize) : 2048);
					try
					{
						hashes.Append(ProtocolHelpers.ComputeHash(localPath, 0L, scope, algorithm));
					}
					catch (Exception)
					{
					}
					if (quickCheckHash.Equals(hashes.ToHexString()))
					{
						try
						{
							hashes.Replace(ProtocolHelpers.ComputeHash(localPath, start, length, algorithm));
						}
						catch (Exception)
						{
						}
					}
					else
					{
						hashes.Clear();
					}
					reply = CreatePacket(201);
					reply.WriteInt32(requestId);
					reply.WriteText("md5-hash");
					reply.WriteText(hashes.ToHexString());
				}
				else
				{
					int blockSize = packet.ReadInt32();
					// The range is split into ceiling(length / blockSize) blocks, and the last
					// block covers what is left. Length 2500 with blockSize 1024 gives 3 blocks of
					// 1024, 1024 and 452 bytes at start, start+1024 and start+2048; blockSize 0
					// gives one block over the whole range.
					int blockCount = (blockSize == 0) ? 1 : (int)((length + blockSize - 1L) / blockSize);
					try
					{
						for (int j = 0; j < blockCount; j++)
						{
							if (j == blockCount - 1)
							{
								hashes.Append(ProtocolHelpers.ComputeHash(localPath, start + (long)j * blockSize, length - (long)j * blockSize, algorithm));
							}
							else
							{
								hashes.Append(ProtocolHelpers.ComputeHash(localPath, start + (long)j * blockSize, blockSize, algorithm));
							}
						}
					}
					catch (Exception)
					{
					}
					// The reply of type 201 carries the algorithm name and the block hashes joined
					// end to end.
					reply = CreatePacket(201);
					reply.WriteInt32(requestId);
					reply.WriteText(algorithm);
					reply.WriteBinary(hashes.ToArray());
				}
			}
			else
			{
				SendStatus(requestId, 8);
				return;
			}
			SendPacket(reply);
		}

		protected internal override SshChannel CreateChannelObject(SshSession session, string channelType, string channelName)
		{
			// Without a recorded SFTP channel id the base class builds the channel; otherwise an
			// SftpSession is made with MaxPacketSize payloads, maxVersion and the server's line
			// ending.
			if (BufferHelper.IsNullOrEmpty(ChrootPath))
			{
				return base.CreateChannelObject(session, channelType, channelName);
			}
			SftpSession channel = new SftpSession(session, channelType, channelName);
			channel.SetMaxPayloadSize(MaxPacketSize);
			channel.SetMaxDraftVersion(maxVersion);
			channel.SetNewline(BufferHelper.GetBytes(subsystem.GetServerEol()));
			return channel;
		}

		protected internal override void NotifyChannelClosed(SshChannel channel)
		{
			// Closing the recorded channel clears the id, so OpenRootTransfer returns null
			// afterward.
			if (BufferHelper.AreEqual(ChrootPath, channel.GetChannelId()))
			{
				ChrootPath = "";
			}
			base.NotifyChannelClosed(channel);
		}

		protected internal override void NotifyChannelRequest(SshChannel channel, DataEventArgs packet)
		{
			// Requests on the recorded channel carry SFTP bytes and go to ReceiveData; requests on
			// every other channel get the base handling.
			if (!ChrootPath.Equals(channel.GetChannelId()))
			{
				base.NotifyChannelRequest(channel, packet);
			}
			else
			{
				ReceiveData(packet.ReadBytes());
			}
		}

		private int CopyBytes(byte[] source, int sourceOffset, byte[] destination, int destinationOffset, int count)
		{
			// Clamps count to the bytes left in source so a short copy does not run past its end;
			// callers add the returned count to their offset.
			count = System.Math.Min(source.Length - sourceOffset, count);
			ArrayHelper.Copy(source, sourceOffset, destination, destinationOffset, count);
			return count;
		}

        protected internal virtual void ReceiveData(byte[] data)
		{
			// Overridable entry point; by default incoming channel bytes go straight to the packet
			// parser.
			ProcessIncomingBytes(data);
		}

		protected internal void ProcessBufferedPacket()
		{
			// Called at channel EOF to act on a partly received packet. If more than 21 bytes are
			// held and the first byte is 6, the type dispatched to HandleWrite, the request id,
			// handle and offset are skipped.
			if (packetBytesRead > 21)
			{
				DataEventArgs packet = new DataEventArgs(packetBuffer, 0, packetBytesRead);
				if (packet.ReadByte() == 6)
				{
					packet.ReadInt32();
					packet.ReadText();
					packet.ReadInt64();
					// The data-length field is rewritten to the bytes actually held: with 100
					// bytes and a one-character handle the position is 1+4+5+8 = 18, and 100-18-4
					// = 78 is written.
					packet.PutInt32At(packet.GetPosition(), packetBytesRead - packet.GetPosition() - 4);
					// Rewinds to just past the type byte, where handlers begin reading.
					packet.SetPosition(1);
					ProcessPacket(packet);
				}
			}
		}

		protected internal void ProcessIncomingBytes(byte[] data)
		{
			// Partial prefixes and packets persist in the fields across calls. A packet of length
			// 9 arriving as 6 bytes then 7 bytes: the first call takes 4 prefix bytes and 2 body
			// bytes, the second takes the remaining 7 and dispatches.
			int remaining = data.Length;
			int offset = 0;
			int count = 0;
			while (remaining > 0)
			{
				if (readState == 0)
				{
					count = System.Math.Min(remaining, 4 - lengthBytesRead);
					offset += CopyBytes(data, offset, lengthBuffer, lengthBytesRead, count);
					lengthBytesRead += count;
					remaining -= count;
					if (lengthBytesRead >= 4)
					{
						packetLength = BufferHelper.ReadInt32(lengthBuffer, 0);
						// A zero, negative or over-10485760 length disconnects the session and
						// stops parsing the rest of this chunk.
						if (packetLength <= 0 || packetLength > 10485760)
						{
							LogAtLevel(1, "Invalid SFTP packet length. Disconnecting.", InfoCategory);
							DisconnectAndClose(2, "Invalid SFTP packet length.");
							break;
						}
						if (packetLength > packetBuffer.Length)
						{
							packetBuffer = new byte[packetLength];
						}
						packetBytesRead = 0;
						readState = 1;
					}
				}
				else
				{
					count = System.Math.Min(remaining, packetLength - packetBytesRead);
					offset += CopyBytes(data, offset, packetBuffer, packetBytesRead, count);
					packetBytesRead += count;
					remaining -= count;
					if (packetBytesRead == packetLength)
					{
						DataEventArgs packet = new DataEventArgs(packetBuffer, 0, packetLength);
						// The type byte is consumed so handlers start at the request id, and the
						// state is reset before dispatch so following bytes begin a new packet.
						packet.ReadByte();
						lengthBytesRead = 0;
						readState = 0;
						ProcessPacket(packet);
					}
				}
			}
		}

		private void AddHandle(SftpHandle handle)
		{
            lock (SyncRoot)
            {
				// The generated id overwrites any id the handle already had, and the table key is
				// that same id.
				handle.SetHandleId(NextHandleId());
                ThreadWaiter.Put(handles, handle.GetHandleId(), handle);
            }
        }

		private void AddHandleWithId(SftpHandle handle, string handleId)
		{
            lock (SyncRoot)
            {
				// Used when an event handler or NotifyFileRead already chose the id, so the client
				// receives exactly that string.
				handle.SetHandleId(handleId);
                ThreadWaiter.Put(handles, handle.GetHandleId(), handle);
            }
        }

		protected internal SftpHandle FindHandle(string handleId)
		{
			return (SftpHandle)ThreadWaiter.Get(handles, handleId);
		}

    public bool CloseHandleByPath(string path)
    {
      // Closes the first handle whose local path equals path and returns true; no match, or Close
      // throwing, returns false. The closed handle stays in the table.
      IEnumerator enumerator = ThreadWaiter.GetKeys(handles);
      while (enumerator.MoveNext())
      {
        var current = enumerator.Current;
        SftpHandle handle = (SftpHandle)ThreadWaiter.Get(handles, current);
        if (handle.GetDirectoryPath().Equals(path))
        {
          try
          {
            handle.Close();
            return true;
          }
          catch (Exception)
          {
            break;
          }
        }
      }

      return false;
    }

  private void RemoveHandle(SftpHandle handle)
  {
    handles.Remove(handle.GetHandleId());
  }

  private void CloseAllHandles() {
    lock(SyncRoot){
       // An exception from any Close ends the loop early, yet the table is cleared either way,
       // dropping the handles that were not reached.
       IEnumerator enumerator = ThreadWaiter.GetKeys(handles);
       try
       {
           while (enumerator.MoveNext())
           {
               object key = (object)enumerator.Current;
               SftpHandle handle = (SftpHandle)ThreadWaiter.Get(handles, key);
               handle.Close();
           }
       }
       catch (Exception)
       {
       }
        handles.Clear();
    }
  }

  protected internal virtual string ResolvePath(string path) {
    // Relative paths are joined to the current directory; with restrictToHomeDir, a path outside
    // it gives null, which callers report as status 3. Otherwise the normalized virtual path is
    // returned.
    if (!ProtocolHelpers.IsRooted(path))
      path = ProtocolHelpers.CombinePath(GetCurrentDirectory(), path, true);
    if (restrictToHomeDir && ProtocolHelpers.IsOutsideRoot(path, GetCurrentDirectory()))
      return null;
    return ProtocolHelpers.NormalizePath(path);
  }

  protected internal virtual string ResolveFullPath(string path) {
    // Same join as ResolvePath, but an outside path is replaced by the current directory rather
    // than rejected, and the result is mapped onto the working root to give a local path.
    if (!ProtocolHelpers.IsRooted(path))
      path = ProtocolHelpers.CombinePath(GetCurrentDirectory(), path, true);
    if (restrictToHomeDir && ProtocolHelpers.IsOutsideRoot(path, GetCurrentDirectory()))
      path = GetCurrentDirectory();
    return ProtocolHelpers.CanonicalizePath(GetWorkingRoot(), path); 
  }

  public override void ReportError(EngineException error)
  {
    if (subsystem != null) 
    {  
      // Errors reach the application through the subsystem's OnError with this connection's id;
      // without a subsystem they are dropped.
      subsystem.OnError(GetConnectionId(), error.GetCode(), error.GetMessage()); 
    }
  }

  protected internal override void OnChannelEof(SshChannel channel) 
  {
    // A partly received write is acted on before the base class handles the end of the channel.
    ProcessBufferedPacket();
    base.OnChannelEof(channel);
  }

  public override void OnDisconnectReceived(int code, string reason) 
  {
    // Open handles are closed before the base class processes the disconnect.
    CloseAllHandles();
    base.OnDisconnectReceived(code, reason);  
  }

  protected internal override void ValidateAuthRequest(string user, string service, string authMethod, string authParam, bool[] accept, bool[] partialSuccess, string[] availableMethods, string keyAlgorithm)
  {
    // The auth event may fill homeDir; when it accepts, the home directory becomes the current
    // directory and the user name is stored, and every Notify bridge later passes that name as its
    // user argument.
    string[] homeDir = new string[1] { "" };
    if (subsystem != null)
    {
      subsystem.FireUserAuthRequest(GetConnectionId(), user, service, authMethod, authParam, accept, partialSuccess, availableMethods, homeDir, keyAlgorithm);
    }
    if (accept[0])
    {
      SetCurrentDirectory(homeDir[0]);
      SetLastRequestedPath(user);
    }
  }

  public virtual void NotifyDirEntries(string path, int control, string[] composePaths, string[] resolvedPath, int[] status) 
  { 
    // See if this is a relative path, and then resolve if it so.
    string combined = ProtocolHelpers.CombinePaths(path, composePaths);

    // Move this path underneath the virtual directory, and ensure that it is under it.
    path = ResolvePath(combined);
    // A path outside the home directory answers status 3 without firing the resolve event.
    if (path == null) 
    {
      ReportOutsideHome(combined, status);
      return; 
    }
    // Preset so the event handler sees the resolved path and may replace it before the reply is
    // built.
    resolvedPath[0] = path;

    NotifyResolvePath(GetConnectionId(), GetLastRequestedPath(), path, control, resolvedPath, status);  
  }

  public virtual void NotifyOpenFile(string path, bool byHandle, int flags, SftpAttributes attributes, int[] status) 
  {
    string resolved = null;

    // By handle, the string is a handle id: an unknown one gives 9 and a known one supplies its
    // stored virtual path.
    if (byHandle) 
    {
      SftpHandle handle = FindHandle(path);
      if (handle == null) 
      {
        status[0] = 9;
        return; 
      }
      resolved = handle.GetPath();
    } 
    else 
    {
      resolved = ResolvePath(path);
      if (resolved == null)
      { 
        ReportOutsideHome(path, status);
        return; 
      }    
    }

    // Fill out the other values for the file if a virtual directory has been set.
    if (HasWorkingRoot()) 
    {
      try 
      {          
        // With a working root, the local file's details are read into the attributes; a false
        // result from CheckAccess, or an EngineException, gives status 2.
        if (!ProtocolHelpers.CheckAccess(ResolveFullPath(resolved), attributes, negotiatedVersion, followLinks))
          status[0] = 2;     
      } 
      catch (EngineException ex) 
      { 
        status[0] = 2;   
        ReportError(ex); 
      }
    }

    // Cleared so a long name seen afterward can only come from this event.
    currentEntryName = "";
    // The event fires even when status is already nonzero, so a handler sees the failure and may
    // override it; the attributes are normalized in every case.
    NotifyReadAttributes(GetConnectionId(), GetLastRequestedPath(), resolved, flags, attributes, status);

    NormalizeAttributes(attributes);
  }

  public virtual void NotifyDirOpen(string path, bool byHandle, SftpAttributes attributes, int[] status) 
  {
    string resolved = null;

    if (byHandle) 
    {
      SftpHandle handle = FindHandle(path);
      if (handle == null) 
      {
        status[0] = 9;
        return; 
      }
      // A handle with an open stream only stores the attributes; NotifyPathCheck applies their
      // times when the handle is closed.
      if (!handle.HasNoStream()) 
      {
        handle.SetAttributes(attributes);
        return; 
      }
      resolved = handle.GetPath();
    } 
    else 
    {
      resolved = ResolvePath(path); 
      if (resolved == null) 
      {
        ReportOutsideHome(path, status);
        return; 
      }    
    }

    // The before event can veto with a nonzero status; otherwise local times are set and the after
    // event fires with the resulting status.
    NotifyApplyAttributes(GetConnectionId(), GetLastRequestedPath(), resolved, attributes, true, status);
    if (status[0] != 0) 
      return;
      
    ApplyFileTime(attributes, status, resolved);
    NotifyApplyAttributes(GetConnectionId(), GetLastRequestedPath(), resolved, attributes, false, status);
  }

  private void ApplyFileTime(SftpAttributes attributes, int[] status, string path) 
  {
    // Only with a working root: an EngineException gives status 2, any other exception gives
    // status 4 and is reported with code 2003.
    if (HasWorkingRoot()) 
    {
      try 
      {
        ProtocolHelpers.SetFileTime(ResolveFullPath(path), attributes);
      } 
      catch (EngineException ex) 
      {
        status[0] = 2;
        ReportError(ex);
      } 
      catch (Exception ex) 
      {
        status[0] = 4;
        string message = ex.Message;
        ReportError(new EngineException(2003, message));
      }
    }
  }

  public virtual void NotifyFileInfo(string path, SftpAttributes attributes, int[] status) 
  {
    // The unresolved path is kept so an outside-home error names what the client asked for.
    string requested = path;
    path = ResolvePath(requested);
    if (path == null) 
    {
      ReportOutsideHome(requested, status);
      return; 
    }

    NotifyCreateDirectory(GetConnectionId(), GetLastRequestedPath(), path, attributes, true, status);
    if (status[0] != 0) 
      return;

    // With a working root the directory is created locally; failure to create gives status 4 and a
    // message, and the attributes are then applied through NotifyDirOpen.
    if (HasWorkingRoot()) 
    {
      try 
      {
        LocalFileInfo directory = new LocalFileInfo(ResolveFullPath(path));
        if (!directory.CreateDirectory())
        {
          status[0] = 4;
          SetStatusMessage("Cannot create directory \"" + path + "\".");
        }

        NotifyDirOpen(path, false, attributes, status);
      } 
      catch (Exception ex) 
      {
        string message = "Could not create directory \"" + path + "\": " + EngineException.Describe(ex);
        status[0] = 2;      
        OnError(2002, message);
      }
    }

    // The after event fires whatever happened locally, so its handler can inspect or change the
    // status.
    NotifyCreateDirectory(GetConnectionId(), GetLastRequestedPath(), path, attributes, false, status);
  }

  public void NotifyFileStat(string path, int[] status) 
  {
    string requested = path;
    path = ResolvePath(requested);
    if (path == null) 
    {
      ReportOutsideHome(requested, status); 
      return;
    }
    
    // Removal runs only if the before event leaves status 0; a local delete that returns false
    // gives status 22 and an EngineException gives status 2.
    NotifyRemoveDirectory(GetConnectionId(), GetLastRequestedPath(), path, true, status);
    if (status[0] != 0) 
      return;

    if (HasWorkingRoot()) 
    {
      try 
      {
        LocalFileInfo directory = new LocalFileInfo(ResolveFullPath(path));
        if (!directory.Delete())
          status[0] = 22;
      } 
      catch (EngineException ex) 
      {
        status[0] = 2;
        ReportError(ex);
      }
    }

    NotifyRemoveDirectory(GetConnectionId(), GetLastRequestedPath(), path, false, status);
  }

  public virtual void NotifyLinkTarget(string path, string[] handleId, int[] status) 
  {
    try 
    {
      string requested = path;
      path = ResolvePath(requested);
      if (path == null) 
      {
        ReportOutsideHome(requested, status);
        return; 
      } 
      // Filters are cleared first so names left from an earlier listing are not reused.
      SetNameFilters(EmptyStringArray);
      NotifyOpenDirectory(GetConnectionId(), GetLastRequestedPath(), path, true, status);
      if (status[0] != 0) 
      {
        return; 
      }    
      SftpHandle handle = new SftpHandle(path, true);
      if (HasWorkingRoot()) 
      { 
        string localPath = ResolveFullPath(path);        
        handle.SetDirectoryPath(localPath);
        // With a working root the handle opens the local directory; otherwise it is marked closed,
        // so entries come only from event handlers.
        status[0] = handle.Open(0, allowOverwrite ? 0 : 1, null, negotiatedVersion);  
      } 
      else 
      {
        handle.MarkClosed();
      }
      // Cleared just before the after event: if its handler calls SetNameFilters the flag turns
      // true, the handle lists those names and is marked closed.
      nameFiltersSet = false;
      NotifyOpenDirectory(GetConnectionId(), GetLastRequestedPath(), path, false, status);
      if (status[0] == 0) 
      { 
        if (nameFiltersSet) 
        {
          handle.SetEntries(GetNameFilters());
          handle.MarkClosed();
        }

        // The handle is stored and its new id returned only when the after event leaves status 0.
        AddHandle(handle);
        SetNameFilters(EmptyStringArray);
        handleId[0] = handle.GetHandleId(); 
      }
    } 
    catch (EngineException ex) 
    {
      // Failures set status 4 and a status message and report the error; an EngineException keeps
      // its own code, others use -1.
      status[0] = 4;
      SetStatusMessage(ex.GetMessage());
      OnError(ex.GetCode(), ex.GetMessage());
    }
    catch (Exception ex) 
    {
      string message = "Could not get directory listing: " + EngineException.Describe(ex);
      status[0] = 4;
      SetStatusMessage(message);
      OnError(-1, message);
    }
  }

  public virtual void NotifyAttributesSet(string handleId, string[] entryName, SftpAttributes attributes, int[] status) 
  {
    // Runs under SyncRoot so handle lookup and entry reading happen as one step.
    lock (SyncRoot) 
    {
      SftpHandle handle = FindHandle(handleId);
      if (handle == null ||
          !handle.IsDirectory()) 
      {
        // Unknown handles and file handles both give 9.
        status[0] = 9;
        return; 
      }

      // Each next entry's full virtual path is stat'ed through NotifyOpenFile so local checks and
      // the attributes event fill in its details; no entry left gives status 1, which ends the
      // batch in HandleReadDir.
      if (handle.TryReadNextEntry(entryName, attributes, followLinks)) 
      {
        string entryPath = ProtocolHelpers.CombinePath(handle.GetPath(), entryName[0], true);
        NotifyOpenFile(entryPath, false, 0, attributes, status);
        NormalizeAttributes(attributes);
      }
      else 
      {
        status[0] = 1;
      }
    }
  }

  public virtual void NotifyFileRead(string path, int desiredAccess, int flags, SftpAttributes attributes, string[] handleId, int[] status) 
  { 
    SftpHandle handle = null;
    // Starts true so nothing is deleted on failure unless a local file was checked and found
    // missing before opening.
    bool existedBefore = true;
    try 
    {
      string requested = path;
      path = ResolvePath(requested);
      if (path == null) 
      {
        ReportOutsideHome(requested, status);
        return; 
      }
      // The before event may veto, or supply a handle id for the file.
      NotifyOpenFile(GetConnectionId(), GetLastRequestedPath(), path, desiredAccess, flags, attributes, handleId, true, status);
      if (status[0] != 0) 
      {
        return;
      }

      handle = new SftpHandle(path, false);

      if (HasWorkingRoot()) 
     { 
        string localPath = ResolveFullPath(path);
        handle.SetDirectoryPath(localPath);
        // Recorded before Open so a file created by a failed open can be removed in the finally
        // block.
        existedBefore = new LocalFileInfo(localPath).Exists();
        status[0] = handle.Open(desiredAccess, flags, attributes, negotiatedVersion);  
        if (status[0] == 0) 
        {
          if (BufferHelper.IsNullOrEmpty(handleId[0]))
          {
            // An id from the before event is kept; otherwise a fresh one is generated.
            handleId[0] = NextHandleId();  
          }
          handle.SetHandleId(handleId[0]);
        }
      } 
      else 
      {
        handle.MarkClosed();
      }
      // The after event sees the open status and may change it or the id; success adds the handle
      // under the chosen id, or under a generated one when the id is empty.
      NotifyOpenFile(GetConnectionId(), GetLastRequestedPath(), path, desiredAccess, flags, attributes, handleId, false, status);
      if (status[0] == 0) 
      { 
        if (!BufferHelper.IsNullOrEmpty(handleId[0])) 
        {
          // Add it with the exact same handle as before.
          AddHandleWithId(handle, handleId[0]);
        } 
        else 
        {
          AddHandle(handle); 
          handleId[0] = handle.GetHandleId(); 
        }
      }
      return; 
    } 
    catch (EngineException ex) 
    { 
      status[0] = 4;
      SetStatusMessage(ex.GetMessage());
      OnError(ex.GetCode(), ex.GetMessage());            
      return;
    }
    catch (Exception ex) 
    {
      string message = "Could not open file: " + EngineException.Describe(ex);
      SetStatusMessage(message);
      status[0] = 4;
      OnError(-1, message);
      return; 
    }
    finally 
    {
      // Any nonzero final status closes the handle and deletes the local file if it did not exist
      // before; errors during this cleanup are ignored.
      if (status[0] != 0) 
      {
        if (handle != null) 
        {
          try 
          {
            handle.Close();
            LocalFileInfo file = new LocalFileInfo(handle.GetDirectoryPath());
            if (!existedBefore && file.Exists())
              file.Delete();
          } 
          catch (Exception) 
          {}
        }
      }
    }
  }

  public virtual void NotifyPathCheck(string handleId, int[] status) 
  {
    lock (SyncRoot) 
    {
      // Unknown handles give status 9 and fire no event.
      SftpHandle handle = FindHandle(handleId);
      if (handle == null) 
      {
        status[0] = 9;
        return; 
      }

      // The stream is closed before stored attributes are applied, then the handle leaves the
      // table and the close event fires with the status.
      handle.Close();
      SftpAttributes attributes = handle.GetAttributes();
      if (attributes != null) 
      {
        ApplyFileTime(attributes, status, handle.GetPath());
      }

      RemoveHandle(handle);
      NotifyCloseFile(GetConnectionId(), GetLastRequestedPath(), handle.GetPath(), handle.GetHandleId(), status);
    }
  }

  public virtual int NotifyDataWrite(string handleId, long offset, int length, byte[] buffer, int[] status) 
  {
    lock (SyncRoot) 
    {
      // Reset first so the reference comparison below can tell whether an event handler supplied
      // data.
      dataBuffer = EmptyBytes.Value;
      SftpHandle handle = FindHandle(handleId);
      // Unknown handles and directory handles give 9; an open handle without read access also
      // gives 9.
      if (handle == null || handle.IsDirectory()) 
      {
        status[0] = 9;
        return 0; 
      }

      int bytesRead = 0; 
      if (!handle.IsClosed()) 
      {
        if (!handle.CanRead()) 
        {
          status[0] = 9;
          return 0;
        }
        
        try 
        {
          // Reads from offset into buffer; 0 bytes gives status 1. Otherwise dataBuffer is buffer
          // itself when full, or a copy of the bytes read: 1000 bytes into a 4096-byte buffer
          // gives a 1000-byte copy.
          bytesRead = handle.ReadAt(buffer, offset);
          if (bytesRead == 0)
            status[0] = 1;
          else
            dataBuffer = (bytesRead == buffer.Length) ? buffer : BufferHelper.CopyOf(buffer, 0, bytesRead);
        } 
        catch (IOException ex) 
        {
          string message = "Can't read from file \"" + handle.GetPath() + "\": " + EngineException.Describe(ex);
          OnError(FileReadErrorCode, message);
          status[0] = 4;
          SetStatusMessage(message);
        }
      }

      // If the read event replaces dataBuffer, those bytes are copied into buffer and their count
      // returned, so a handler can serve reads for handles with no local file.
      byte[] previous = dataBuffer;
      NotifyReadFile(GetConnectionId(), GetLastRequestedPath(), handleId, offset, length, status); 
      if (previous != dataBuffer) 
      {
        bytesRead = dataBuffer.Length;
        ArrayHelper.Copy(dataBuffer, 0, buffer, 0, bytesRead);
      }
      return bytesRead; 
    }
  }

  public virtual void NotifyBlockWrite(string handleId, byte[] data, long offset, int[] status) 
  {
    lock (SyncRoot) 
    {
      // The incoming bytes are exposed through GetDataBuffer so write events can see them.
      dataBuffer = data;
      SftpHandle handle = FindHandle(handleId);
      if (handle == null || handle.IsDirectory()) 
      {
        status[0] = 9;
        return; 
      }

      // Handles without a local stream skip the before event and local write; only the after event
      // fires for them.
      if (!handle.IsClosed()) 
      {
        if (!handle.CanWrite()) 
        {
          status[0] = 9;
          return;
        }

        // The before event can veto with a nonzero status; otherwise the data is written at
        // offset, and an IOException gives status 4 with a message.
        NotifyWriteFile(GetConnectionId(), GetLastRequestedPath(), handleId, offset, true, status);
        if (status[0] != 0) 
          return;

        try 
        {
          handle.WriteAt(data, offset);
        } 
        catch (IOException ex) 
        {
          string message = "Can't write to file \"" + handle.GetPath() + "\": " + EngineException.Describe(ex);
          OnError(FileWriteErrorCode, message);
          status[0] = 4;
          SetStatusMessage(message);
        }
      }
      
      NotifyWriteFile(GetConnectionId(), GetLastRequestedPath(), handleId, offset, false, status);
    }       
  }

  public virtual void NotifyRemoteRename(string oldPath, string newPath, int flags, int[] status) 
  {
    string requestedOld = oldPath;
    string requestedNew = newPath;
    // Both paths are resolved before either is checked, and each outside-home failure names the
    // path the client sent.
    oldPath = ResolvePath(oldPath);
    newPath = ResolvePath(newPath);
    if (oldPath == null) 
    {
      ReportOutsideHome(requestedOld, status);
      return; 
    }
    if (newPath == null) 
    {
      ReportOutsideHome(requestedNew, status);
      return; 
    }

    NotifyRenameFile(GetConnectionId(), GetLastRequestedPath(), oldPath, newPath, flags, true, status);
    if (status[0] != 0) 
      return;

    // The local rename runs only with a working root and after the before event leaves status 0; a
    // false result gives status 4 and an EngineException gives status 2.
    if (HasWorkingRoot()) 
    {
      try 
      {
        string localOld = ResolveFullPath(oldPath);
        string localNew = ResolveFullPath(newPath);

        LocalFileInfo file = new LocalFileInfo(localOld);
        if (!file.RenameTo(new LocalFileInfo(localNew))) 
        {
          status[0] = 4;
          SetStatusMessage("Cannot rename file \"" + oldPath + "\" to \"" + newPath + "\".");
        }
      } 
      catch (EngineException ex) 
      {
        status[0] = 2;
        ReportError(ex);
      }
    }

    NotifyRenameFile(GetConnectionId(), GetLastRequestedPath(), oldPath, newPath, flags, false, status);  
  }

  public virtual void NotifyRemoteRemove(string path, int[] status) 
  {
    string requested = path;
    path = ResolvePath(requested);
    if (path == null) 
    {
      ReportOutsideHome(requested, status);
      return; 
    }

    NotifyDeleteFile(GetConnectionId(), GetLastRequestedPath(), path, true, status);
    if (status[0] != 0) 
      return;

    // The local delete runs only with a working root and after the before event leaves status 0.
    if (HasWorkingRoot()) 
    {
      try 
      {
        string localPath = ResolveFullPath(path);
        
        LocalFileInfo file = new LocalFileInfo(localPath);
        if (!file.Delete()) 
        {
          // With lenientDelete, a failed delete closes the first handle open on that local path
          // and tries once more; success clears the status, otherwise it becomes 4.
          if (lenientDelete && CloseHandleByPath(localPath) && file.Delete()) {
            status[0] = 0;
          } else {
            status[0] = 4;
          }
        }
      }
      catch (EngineException ex) 
      {
        status[0] = 4;
        SetStatusMessage(ex.GetMessage());
        ReportError(ex);
      }
    }

    NotifyDeleteFile(GetConnectionId(), GetLastRequestedPath(), path, false, status);
  }

  private void ReportOutsideHome(string path, int[] status) 
  {
    // Sets status 3 and reports the refused path with code -1.
    string message = "Could not execute the requested operation: RestrictUserToHomeDir is set to True and \"" + path + "\" is not in the home directory.";
    status[0] = 3;
    OnError(-1, message);
  }

  protected internal virtual void NotifyResolvePath(string connectionId, string user, string path, int control, string[] resolvedPath, int[] status)
  {
    // Each Notify bridge below forwards its arguments to the matching subsystem event when a
    // subsystem exists, and leaves status and output arrays unchanged when it does not.
    if (subsystem != null)
    {
      subsystem.FireResolvePath(connectionId, user, path, control, resolvedPath, status);
    }
  }

  protected internal virtual void NotifyReadAttributes(string connectionId, string user, string path, int flags, SftpAttributes attributes, int[] status)
  {
    if (subsystem != null)
    {
      subsystem.FireGetAttributes(connectionId, user, path, flags, attributes, status);
    }
  }

  protected internal virtual void NotifyApplyAttributes(string connectionId, string user, string path, SftpAttributes attributes, bool beforeExec, int[] status)
  {
    if (subsystem != null)
    {
      subsystem.FireSetAttributes(connectionId, user, path, attributes, beforeExec, status);
    }
  }

  protected internal virtual void NotifyCreateDirectory(string connectionId, string user, string path, SftpAttributes attributes, bool beforeExec, int[] status)
  {
    if (subsystem != null)
    {
      subsystem.FireDirCreate(connectionId, user, path, attributes, beforeExec, status);
    }
  }

  protected internal virtual void NotifyRemoveDirectory(string connectionId, string user, string path, bool beforeExec, int[] status)
  {
    if (subsystem != null)
    {
      subsystem.FireDirRemove(connectionId, user, path, beforeExec, status);
    }
  }

  protected internal virtual void NotifyOpenDirectory(string connectionId, string user, string path, bool beforeExec, int[] status)
  {
    if (subsystem != null)
    {
      subsystem.FireDirList(connectionId, user, path, beforeExec, status);
    }
  }

  protected internal virtual void NotifyOpenFile(string connectionId, string user, string path, int desiredAccess, int flags, SftpAttributes attributes, string[] handleId, bool beforeExec, int[] status)
  {
    if (subsystem != null)
    {
      subsystem.FireFileOpen(connectionId, user, path, desiredAccess, flags, attributes, handleId, beforeExec, status);
    }
  }

  protected internal virtual void NotifyCloseFile(string connectionId, string user, string path, string handleId, int[] status)
  {
    if (subsystem != null)
    {
      subsystem.FireFileClose(connectionId, user, path, handleId, status);
    }
  }

  protected internal virtual void NotifyReadFile(string connectionId, string user, string handleId, long offset, int length, int[] status)
  {
    if (subsystem != null)
    {
      subsystem.FireFileRead(connectionId, user, handleId, offset, length, status);
    }
  }

  protected internal virtual void NotifyWriteFile(string connectionId, string user, string handleId, long offset, bool beforeExec, int[] status)
  {
    if (subsystem != null)
    {
      subsystem.FireFileWrite(connectionId, user, handleId, offset, beforeExec, status);
    }
  }

  protected internal virtual void NotifyRenameFile(string connectionId, string user, string oldPath, string newPath, int flags, bool beforeExec, int[] status)
  {
    if (subsystem != null)
    {
      subsystem.FireFileRename(connectionId, user, oldPath, newPath, flags, beforeExec, status);
    }
  }

  protected internal virtual void NotifyDeleteFile(string connectionId, string user, string path, bool beforeExec, int[] status)
  {
    if (subsystem != null)
    {
      subsystem.FireFileRemove(connectionId, user, path, beforeExec, status);
    }
  }
}
}

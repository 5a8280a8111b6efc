/*
 * Implements the server side of an SFTP session on top of SshSession2. It keeps per-session
 * settings such as user name, root path, current directory, transfer type and listing style.
 * Client paths are resolved against the root, and directory listing entries are formatted here.
 * Open file handles live in a table keyed by sequential string ids, and stateLock guards id
 * generation, registration and bulk close. The many small entry points, both the protected packet
 * methods and the ISftpOperations members, each forward to a single handler method, so behaviour
 * is changed in the handlers rather than at these entry points.
 */
using System;
using CertificateModel;
#pragma warning disable 1591

namespace FileTransfer
{

	/// <summary>
	/// This class represents a session.
	/// </summary>
	internal partial class CacheService:SshSession2, ISftpOperations
	{
		
		// Member variables
		
		protected internal string username = "";
		private byte[] intBuffer = new byte[4]; // reusable buffer for 4 byte numbers
		/// <summary>
		/// Used both as the size of fileBuffer and as the initial window passed to ResizeWindow
		/// when CreateChannel builds an SftpSession.
		/// </summary>
		private const int ChunkSize = 4096;
		private byte[] fileBuffer = new byte[ChunkSize];
		
		private ServerEngine host;
		private string banner = "";
		private string tag = "";
		private string hostName = "";
		/// <summary>
		/// Starts as LicenseChecker._gtC, and SetPayloadRange restores that same value whenever it
		/// is given null or a zero count.
		/// </summary>
		private byte[] payload = LicenseChecker._gtC;
		private string currentDirectory = "";
		private int transferType = 0;
		private int listStyle = 0;
		/// <summary>
		/// Maps a handle name (the string id set by RegisterTransfer or RegisterTransferWithId) to
		/// its FileHandle; FindTransfer, CancelTransfer, RemoveTransfer and CloseAllTransfers all
		/// read this one table.
		/// </summary>
		private System.Collections.Hashtable activeTransfers = new System.Collections.Hashtable();
		private bool closing;
		private int requestCount = 0;
		private int responseCount = 0;
		private int pendingCount = 0;
		private int authFailureDelay = 0;
		private bool terminalModesSet = false;
		/// <summary>
		/// SetExtensions also sets extensionsSet, so an explicit assignment can be told apart from
		/// this default even when the assigned value is null or empty.
		/// </summary>
		private string[] extensions = EmptyPaths;
		private string rootPath = "";
		private string owner = "";
		private string comment = "";
		private bool allowPassive = true;
		private int readTimeout = 200;
		/// <summary>
		/// Only NextId changes this, incrementing it under stateLock; starting from zero, the first
		/// id handed out is "1".
		/// </summary>
		private int idCounter;
		private bool extensionsSet = false;
		private bool restrictToRoot;
		private bool secure = false;
		private bool encrypted;
		
		// Constants
		private const int StatusOk = 0;
		private const int StatusEof = 1;
		private const int StatusFailure = 4;
		public const int             FileTypeRegular = 0x0001;
		public const int             FileTypeDirectory = 0x0002;
		public const int             FileTypeSymlink = 0x0003;
		
		/// <summary>
		/// host is set only when the server object is a ServerEngine and stays null otherwise;
		/// WriteListingLine tests it for null before use.
		/// </summary>
		internal CacheService(object server, System.Net.Sockets.Socket socket, string name):base(server, socket, name)
		{
			if (server != null && (server is ServerEngine))
			{
				this.host = (ServerEngine) server;
			}
			this.InitializeLimits(100, 1);
		}

		public int GetTransferType()
		{
			return this.transferType;
		}
		
		public void SetTransferType(int value)
		{
			this.transferType = value;
		}
		
		public int GetListStyle()
		{
			return this.listStyle;
		}
		
		public void SetListStyle(int value)
		{
			this.listStyle = value;
		}


		public string GetUsername()
		{
			return this.username;
		}
		public void SetUsername(string value)
		{
			this.username = value;
		}

		public string GetBanner()
		{
			return this.banner;
		}
		public void SetBanner(string value)
		{
			this.banner = value;
		}

		public string GetTag()
		{
			return this.tag;
		}
		public void SetTag(string value)
		{
			this.tag = value;
		}

		public byte[] GetPayload()
		{
			return this.payload;
		}
		public void SetPayload(byte[] value)
		{
			// A null array is turned into a zero count, which SetPayloadRange treats as a reset to
			// the default payload.
			this.SetPayloadRange(value, 0, (value != null)?value.Length:0);
		}
		/// <summary>
		/// Stores count bytes starting at index, taken through StringHelper.SubArray; for example a
		/// 10-byte array with index 2 and count 3 keeps bytes 2, 3 and 4.
		/// </summary>
		public void SetPayloadRange(byte[] value, int index, int count)
		{
			if ((value == null) || count == 0)
			{
				this.payload = LicenseChecker._gtC;
				return ;
			}
			
			this.payload = StringHelper.SubArray(value,index, count);
		}

		public string[] GetExtensions()
		{
			return this.extensions;
		}
		public void SetExtensions(string[] value)
		{
			this.extensionsSet = true;
			this.extensions = (value != null)?value:EmptyPaths;
		}

		public string GetCurrentDirectory()
		{
			return this.currentDirectory;
		}
		/// <summary>
		/// An empty value is stored unchanged, which makes HasDirectory false. A non-empty value is
		/// made canonical, then one trailing slash or backslash is dropped unless the result is a
		/// single character, so "/data/" becomes "/data" while "/" stays "/". An IOException from
		/// canonicalisation surfaces as SshException.
		/// </summary>
		public void SetCurrentDirectory(string value)
		{
			if (value.Length > 0)
			{
				FilePath dirInfo = new FilePath(value);
				try
				{
					value = dirInfo.GetCanonicalPath();
					if (value.EndsWith("\\", System.StringComparison.Ordinal) || value.EndsWith("/", System.StringComparison.Ordinal))
					{
						if (value.Length > 1)
						{
							value = StringHelper.SubstringRange(value, 0, value.Length - 1);
						}
					}
				}
				catch ( System.IO.IOException ex)
				{
					throw new SshException(ex);
				}
			}
			this.currentDirectory = value;
		} // SetCurrentDirectory

		public bool HasDirectory()
		{
			return this.currentDirectory.Length > 0;
		}

		public bool GetRestrictToRoot()
		{
			return this.restrictToRoot;
		}
		public void SetRestrictToRoot(bool value)
		{
			this.restrictToRoot = value;
		}

		public bool IsSecure()
		{
			return this.secure;
		}
		public void SetSecure(bool value)
		{
			this.secure = value;
		}

		public string GetRootPath()
		{
			return this.rootPath;
		}
		public void SetRootPath(string value)
		{
			// The value is joined onto "/" with CombinePath before storing, and ResolvePath and
			// ResolveStorePath use the stored result as the base for relative paths.
			this.rootPath = FileHelpers.CombinePath("/", value, true);
		}
  
		/// <summary>
		/// The increment and the read happen under stateLock, so concurrent callers each receive a
		/// distinct decimal string.
		/// </summary>
		private string NextId()
		{
			lock (stateLock)
			{
                ++this.idCounter;
				return this.idCounter.ToString();
			}
		}
        
		public string GetOwner()
		{
			return this.owner;
		}
		public void SetOwner(string value)
		{
			this.owner = value;
		}

		public string GetHostName()
		{
			return this.hostName;
		}
		public void SetHostName(string value)
		{
			this.hostName = value;
		}

		public int GetReadTimeout()
		{
			return this.readTimeout;
		}
		public void SetReadTimeout(int value)
		{
			this.readTimeout = value;
		}

		public string GetComment()
		{
			return this.comment;
		}
		public void SetComment(string value)
		{
			this.comment = value;
		}

		public bool GetAllowPassive()
		{
			return this.allowPassive;
		}
		public void SetAllowPassive(bool value)
		{
			this.allowPassive = value;
		}

		public bool IsEncrypted()
		{
			return this.encrypted;
		}
		public void SetEncrypted(bool value)
		{
			this.encrypted = value;
		}

		public override bool IsSessionConnected()
		{
			// Connection state comes entirely from the host's transport, not from anything held in
			// this session.
			return this.host.IsTransportReady();
		}
		
		/// <summary>
		/// The state machine is a struct, so the builder is started on it by ref and drives this
		/// local copy; the returned task completes when the machine finishes sending p.
		/// </summary>
		private System.Threading.Tasks.Task SendBufferAsync(Packet p)
		{
			ReceivedPacketStateMachine machine = default(ReceivedPacketStateMachine);
			machine.Builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();
			machine.Owner = this;
			machine.Buffer = p;
			machine.State = -1;
			machine.Builder.Start(ref machine);
			return machine.Builder.Task;
		}
		
		protected internal virtual SshChannel2 GetDataChannel()
		{
			// With no user name set there is nothing to look up, so null is returned; callers must
			// handle that case.
			if (this.username == null || this.username.Length == 0)
			{
				return null;
			}
			return this.host.GetChannel(this.username);
		}
        
		protected internal byte ReadByte(Packet aex)
		{
			// Reads the first byte of the packet by index, whatever the packet's current read
			// position is.
			return aex.GetByteAt(0);
		}
        
		private Packet CreateBuffer(byte p)
		{
			// The new packet begins with a four-byte zero and then the type byte p, in that order.
			Packet pPacket = new Packet();
			pPacket.WriteInt(0);
			pPacket.WriteByte(p);
			return pPacket;
		}
        
        
        
		/// <summary>
		/// Counts in a first pass, then reads in a second. The first pass walks from the current
		/// position using indexed reads, skipping each four-byte length plus that many bytes. For
		/// example, remaining bytes 00 00 00 02 'a' 'b' 00 00 00 01 'c' count as two strings, and
		/// then two UTF-8 strings ("ab", "c") are read in sequence.
		/// </summary>
		private string[] ReadStrings(Packet p)
		{
			int iNumNames = 0;
			int iIndex = p.GetPosition();
			string[] extensions;
            
			// Get the number of strings
			while (iIndex < p.GetLength())
			{
				int u = p.GetInt32At(iIndex);
				iIndex += 4 + u;
				++iNumNames;
			}
            
			// Fill the array
            
			extensions = new string[iNumNames];
            
			for (int i = 0; i < iNumNames; i++)
			{
				extensions[i] = p.ReadString("UTF-8");
			}
            
			return extensions;
		} // ReadStrings
        
		/// <summary>
		/// Same pattern as SendBufferAsync: the struct machine receives the request type and size,
		/// and the builder's task is returned to the caller.
		/// </summary>
		private System.Threading.Tasks.Task ProcessRangeAsync(int requestType, int requestSize)
		{
			RangeAsyncState machine = default(RangeAsyncState);
			machine.Builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();
			machine.Owner = this;
			machine.RequestType = requestType;
			machine.RequestSize = requestSize;
			machine.State = -1;
			machine.Builder.Start(ref machine);
			return machine.Builder.Task;
		}
		
		/// <summary>
		/// Always writes the short name first. When listStyle is at most FileTypeSymlink (3), a
		/// long display name follows: the caller's longName if it is non-empty, otherwise a line
		/// built here. Attributes are written last.
		/// </summary>
		private void WriteListingLine(Packet packet, FileInfoRecord info, string longName, string shortName)
		{
			// write short name of file
			packet.WriteString(shortName, "UTF-8");
            
			// write long name
			// v3 protocol transfers a long name for display purposes
			// as in ls -l
			if (this.listStyle <= FileTypeSymlink)
			{
				if (longName.Length > 0)
				{
					packet.WriteString(longName, "UTF-8");
				}
				else
				{
					// The built line is permissions, link count 1, owner, group (each "0" when
					// empty), size, date and short name, e.g. "-rw-r--r-- 1 0 0 512 Mar 4 09:15
					// a.txt".
					string dateFormat = "MMM d HH:mm";
					string line = shortName;
					if (info != null)
					{
						line = info.ToPermissionString() + " 1";
						line = line + " " + ((info.GetOwnerName().Length > 0)?info.GetOwnerName():"0");
						line = line + " " + ((info.GetGroupName().Length > 0)?info.GetGroupName():"0");
						line = line + " " + info.GetFileSize().ToString();
                    
						System.DateTime modified = new System.DateTime(DateTimeUtil.ToTicks(info.GetChangeTime()));
						// Tick values are in 100-nanosecond units, so dividing by 10000 gives
						// milliseconds; a negative age means the change time lies in the future.
						long age = (System.DateTime.Now.Ticks - modified.Ticks) / 10000L; // msecs
						if (this.host != null && this.host.GetUnixStyleDateFormat())
						{
							// 15552000000 ms is 180 days. When the host asks for Unix-style dates,
							// a file older than that or dated in the future shows its year instead
							// of the time of day, e.g. "Mar 04 2020" rather than "Mar 4 09:15".
							if (age < 0L || age > 15552000000L)
							{
								dateFormat = "MMM dd yyyy";
							}
						}
                    
						line = line + " " + ChunkInfo.Format(new System.DateTime(DateTimeUtil.ToTicks(info.GetChangeTime())), dateFormat) + " " + shortName;
					}
					packet.WriteString(line, "UTF-8");
				}
			}

			if (info == null)
			{
				// When info is null, an empty record is substituted so that an attribute block is
				// still written after the names.
				info = new FileInfoRecord();
			}
			info.Write(packet, this.listStyle);
		}
        
		/// <summary>
		/// Sets the field mask to 4799 for every entry. Then, for listing styles up to
		/// FileTypeSymlink, it ORs a type bit into the mode according to whether the revision
		/// equals FileTypeDirectory, FileTypeRegular or FileTypeSymlink; any other revision keeps
		/// its mode as it was.
		/// </summary>
		private void ApplyListingPermissions(FileInfoRecord info)
		{
			info.SetFields(4799);
			if (this.listStyle <= FileTypeSymlink)
			{
				if (info.GetRevision() == FileTypeDirectory)
				{
					info.SetMode(info.GetMode() | DefaultSocketBufferSize);
				}
                
				if (info.GetRevision() == FileTypeRegular)
				{
					info.SetMode(info.GetMode() | 32768);
				}
                
				if (info.GetRevision() == FileTypeSymlink)
				{
					info.SetMode(info.GetMode() | 40960);
				}
			}
		} // ApplyListingPermissions

		public System.Threading.Tasks.Task ReadRequestAsync(Packet p, bool compressed)
		{
			// ISftpOperations.SendResponse also ends up here, so both paths share LogPacketAsync.
			return this.LogPacketAsync(p, compressed);
		}
        

		/// <summary>
		/// Each entry point from here to ByBAsync passes the packet straight to one handler; the
		/// virtual ones can be overridden by a subclass to replace that handler's role.
		/// </summary>
		protected internal virtual System.Threading.Tasks.Task NvdAsync(Packet p)
		{
			return this.HandleInitAsync(p);
		}

		protected internal virtual System.Threading.Tasks.Task PxeAsync(Packet p)
		{
			return this.HandleRealPathAsync(p);
		}

		protected internal System.Threading.Tasks.Task Q4dAsync(Packet p)
		{
			return this.HandleOpenDirectoryAsync(p);
		}

		protected internal System.Threading.Tasks.Task I2cAsync(Packet p)
		{
			return this.HandleCloseAsync(p);
		}

		protected internal System.Threading.Tasks.Task NvdTwoAsync(Packet p)
		{
			return this.HandleListRequestAsync(p);
		}

		protected internal System.Threading.Tasks.Task DcfAsync(Packet p)
		{
			return this.HandleGetAttributesAsync(p);
		}

		protected internal System.Threading.Tasks.Task NdAsync(Packet p)
		{
			return this.HandleSetAttributesAsync(p);
		}

		protected internal System.Threading.Tasks.Task C3aAsync(Packet p)
		{
			return this.HandleMakeDirectoryAsync(p);
		}

		protected internal System.Threading.Tasks.Task HncAsync(Packet p)
		{
			return this.HandleRenameAsync(p);
		}

		protected internal System.Threading.Tasks.Task UfAsync(Packet p)
		{
			return this.HandleRemoveAsync(p);
		}

		protected internal System.Threading.Tasks.Task QkdAsync(Packet p)
		{
			return this.HandleRemoveDirectoryAsync(p);
		}

		protected internal System.Threading.Tasks.Task TzbAsync(Packet p)
		{
			return this.HandleOpenAsync(p);
		}

		protected internal System.Threading.Tasks.Task PxbAsync(Packet p)
		{
			return this.HandleReadAsync(p);
		}

		protected internal System.Threading.Tasks.Task QgfAsync(Packet p)
		{
			return this.HandleWriteAsync(p);
		}

		protected internal System.Threading.Tasks.Task ByBAsync(Packet p)
		{
			return this.HandleCheckFileAsync(p);
		}

		/// <summary>
		/// Without a user name the base channel type is used. Otherwise an SftpSession is built
		/// with a ChunkSize window, the current transferType as its level, and the host's
		/// end-of-line string as output header bytes.
		/// </summary>
		protected internal override SshChannel2 CreateChannel(SshSessionBase session, string type, string id)
		{
			if (StringHelper.IsEmpty(this.username))
			{
				return base.CreateChannel(session, type, id);
			}
			SftpSession channel = new SftpSession(session, type, id);
			channel.ResizeWindow(ChunkSize);
			channel.SetLevel(this.transferType);
			channel.SetOutputHeader(StringHelper.ToBytes(this.host.GetServerEol()));
			return channel;
		}

		protected internal override System.Threading.Tasks.Task SendMessageAsync(SshChannel2 channel, System.Threading.CancellationToken token)
		{
			return this.OpenChannelAsync(channel, token);
		}

		protected internal override System.Threading.Tasks.Task SendPacketAsync(SshChannel2 channel, Packet packet, System.Threading.CancellationToken token)
		{
			return this.TransferAsync(channel, packet, token);
		}

		/// <summary>
		/// Limits the copy to what remains in source and returns the count actually copied; for
		/// example a source of length 10 with sourceIndex 8 and count 5 copies 2 bytes and returns
		/// 2. The target's remaining room is not checked here.
		/// </summary>
		private int CopyBytes(byte[] source, int sourceIndex, byte[] target, int targetIndex, int count)
		{
			count = System.Math.Min(source.Length - sourceIndex, count);
			System.Array.Copy(source, sourceIndex, target, targetIndex, count);
			return count;
		}

		protected internal virtual System.Threading.Tasks.Task SendPayloadAsync(byte[] data)
		{
			return this.ReceiveDataAsync(data);
		}

		protected internal System.Threading.Tasks.Task CloseAsync()
		{
			return this.ProcessBufferedPacketAsync();
		}


		/// <summary>
		/// Takes stateLock and then calls NextId, which locks stateLock again. This nests without
		/// blocking because C# locks are reentrant on the same thread, and it makes naming and
		/// insertion one atomic step.
		/// </summary>
		private void RegisterTransfer(FileHandle handle)
		{
			lock (stateLock)
			{
				handle.SetName(this.NextId());
				CollectionHelper.Put(this.activeTransfers, handle.GetName(), handle);
			}
		}

		/// <summary>
		/// Like RegisterTransfer, but the caller chooses the id instead of taking the next counter
		/// value.
		/// </summary>
		private void RegisterTransferWithId(FileHandle handle, string id)
		{
			lock (stateLock)
			{
				handle.SetName(id);
				CollectionHelper.Put(this.activeTransfers, handle.GetName(), handle);
			}
		}

		protected internal FileHandle FindTransfer(string id)
		{
			return (FileHandle) CollectionHelper.Get(this.activeTransfers, id);
		}

		/// <summary>
		/// Scans every handle for one whose base path equals path exactly, using string Equals. The
		/// first match is closed and true is returned. If Close throws, the scan stops and false is
		/// returned, and in both outcomes the entry stays in the table.
		/// </summary>
		public bool CancelTransfer(string path)
		{
			System.Collections.IEnumerator keys = CollectionHelper.Keys(this.activeTransfers);
			while (keys.MoveNext())
			{
				FileHandle handle = (FileHandle) CollectionHelper.Get(this.activeTransfers, keys.Current);
				if (handle.GetBasePath().Equals(path))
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

		private void RemoveTransfer(FileHandle handle)
		{
			// Removes the entry keyed by the handle's current name, so the name must not change
			// after registration.
			this.activeTransfers.Remove(handle.GetName());
		}

		/// <summary>
		/// Closes handles one by one under stateLock. The first Close that throws ends the loop and
		/// the exception is swallowed, but Clear still runs, so the table is always empty
		/// afterwards.
		/// </summary>
		private void CloseAllTransfers()
		{
			lock (stateLock)
			{
				System.Collections.IEnumerator keys = CollectionHelper.Keys(this.activeTransfers);
				try
				{
					while (keys.MoveNext())
					{
						string key = (string) keys.Current;
						((FileHandle) CollectionHelper.Get(this.activeTransfers, key)).Close();
					}
				}
				catch (Exception)
				{
				}
				this.activeTransfers.Clear();
			}
		}

		/// <summary>
		/// A path not starting with a separator is joined onto the root. With restrictToRoot on, a
		/// path outside the root yields null, which callers must treat as refused. Otherwise the
		/// normalised path is returned.
		/// </summary>
		protected internal virtual string ResolvePath(string path)
		{
			if (!FileHelpers.StartsWithSeparator(path))
			{
				path = FileHelpers.CombinePath(this.GetRootPath(), path, true);
			}
			if (this.restrictToRoot && FileHelpers.IsPathOutside(path, this.GetRootPath()))
			{
				return null;
			}
			return FileHelpers.NormalizePath(path);
		}

		/// <summary>
		/// Differs from ResolvePath in two ways: a path outside the root is replaced by the root
		/// itself instead of giving null, and the result is made canonical against the current
		/// directory.
		/// </summary>
		protected internal virtual string ResolveStorePath(string path)
		{
			if (!FileHelpers.StartsWithSeparator(path))
			{
				path = FileHelpers.CombinePath(this.GetRootPath(), path, true);
			}
			if (this.restrictToRoot && FileHelpers.IsPathOutside(path, this.GetRootPath()))
			{
				path = this.GetRootPath();
			}
			return FileHelpers.GetCanonicalPath(this.GetCurrentDirectory(), path);
		}


		protected internal override System.Threading.Tasks.Task OnChannelOpenedAsync(SshChannel2 channel, System.Threading.CancellationToken token)
		{
			return this.ReopenChannelAsync(channel, token);
		}

		public override System.Threading.Tasks.Task ReportErrorAsync(int index, string name)
		{
			return this.CloseSessionAsync(index, name);
		}

		/// <summary>
		/// The public virtual members below reorder their arguments for handler methods of the same
		/// or similar names; overload resolution on the differing parameter order picks the handler
		/// rather than recursing.
		/// </summary>
		protected internal override System.Threading.Tasks.Task SendUserAuthRequestAsync(string sourceFile, string destinationDir, string searchPattern, string excludePattern, bool[] success, bool[] matches, string[] excluded, string filter)
		{
			return this.ListAsync(sourceFile, destinationDir, searchPattern, excludePattern, success, matches, excluded, filter);
		}

		public virtual System.Threading.Tasks.Task StoreAsync(string path, int mode, string[] patterns, string[] results, int[] status, System.Threading.CancellationToken token)
		{
			return this.CopyFilesAsync(path, patterns, status, results, mode);
		}

		public virtual System.Threading.Tasks.Task GetAttributesAsync(string name, bool isExisting, int timeout, FileInfoRecord options, int[] status, System.Threading.CancellationToken token)
		{
			return this.ProcessFileAsync(isExisting, name, status, options, timeout);
		}

		public virtual System.Threading.Tasks.Task SetStatAsync(string key, bool useEntry, FileInfoRecord options, int[] status, System.Threading.CancellationToken token)
		{
			// Calls the other SetStatAsync overload, the one that takes useEntry first and has no
			// token.
			return this.SetStatAsync(useEntry, key, status, options);
		}

		private System.Threading.Tasks.Task SendListingAsync(FileInfoRecord options, int[] statusCodes, string path)
		{
			RetryStateMachine machine = default(RetryStateMachine);
			machine.Builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();
			machine.Owner = this;
			machine.Options = options;
			machine.StatusCodes = statusCodes;
			machine.Path = path;
			machine.State = -1;
			machine.Builder.Start(ref machine);
			return machine.Builder.Task;
		}

		public virtual System.Threading.Tasks.Task CreateDirectoryAsync(string path, FileInfoRecord options, int[] status, System.Threading.CancellationToken token)
		{
			return this.MakeDirectoryAsync(path, status, options, token);
		}

		public System.Threading.Tasks.Task RemoveDirectoryAsync(string path, int[] status, System.Threading.CancellationToken token)
		{
			// Calls the two-argument RemoveDirectoryAsync overload; the token parameter
			// distinguishes this public member.
			return this.RemoveDirectoryAsync(path, status);
		}

		public virtual System.Threading.Tasks.Task OpenDirectoryAsync(string path, string[] names, int[] status, System.Threading.CancellationToken token)
		{
			return this.ListDirectoryAsync(path, status, names, token);
		}

		public virtual System.Threading.Tasks.Task ChmodAsync(string path, string[] names, FileInfoRecord options, int[] status, System.Threading.CancellationToken token)
		{
			return this.NextListingEntryAsync(path, status, names, options, token);
		}

		public virtual System.Threading.Tasks.Task SiteAsync(string path, int mode, int flags, FileInfoRecord entry, string[] names, int[] status, System.Threading.CancellationToken token)
		{
			return this.OpenFileAsync(path, mode, flags, entry, names, status, token);
		}

		public virtual System.Threading.Tasks.Task CloseHandleAsync(string fileName, int[] status, System.Threading.CancellationToken token)
		{
			return this.CloseFileAsync(fileName, status);
		}

		public virtual System.Threading.Tasks.Task<int> ReadBytesAsync(string path, long offset, int length, byte[] buffer, int[] status, System.Threading.CancellationToken token)
		{
			return this.ReadFileAsync(path, buffer, offset, length, status, token);
		}

		public virtual System.Threading.Tasks.Task WriteBytesAsync(string path, byte[] data, long offset, int[] status, System.Threading.CancellationToken token)
		{
			// The data-first parameter order selects the handler overload of WriteBytesAsync, not
			// this method.
			return this.WriteBytesAsync(data, path, status, offset, token);
		}

		public virtual System.Threading.Tasks.Task RenameAsync(string sourcePath, string targetPath, int overwrite, int[] status, System.Threading.CancellationToken token)
		{
			return this.RenameEntryAsync(sourcePath, targetPath, status, overwrite);
		}

		/// <summary>
		/// The explicit ISftpOperations members route through the public virtual methods, so
		/// overrides of those methods also apply to interface callers.
		/// ISftpOperations.MakeDirectory is served by ChmodAsync, and SendDirectoryListing by
		/// StoreAsync.
		/// </summary>
		System.Threading.Tasks.Task<int> ISftpOperations.ReadBytes(string path, long offset, int length, byte[] buffer, int[] status, System.Threading.CancellationToken token)
		{
			return this.ReadBytesAsync(path, offset, length, buffer, status, token);
		}

		System.Threading.Tasks.Task ISftpOperations.WriteBytes(string path, byte[] data, long offset, int[] status, System.Threading.CancellationToken token)
		{
			return this.WriteBytesAsync(path, data, offset, status, token);
		}

		System.Threading.Tasks.Task ISftpOperations.GetAttributesAsync(string name, bool isExisting, int timeout, FileInfoRecord options, int[] status, System.Threading.CancellationToken token)
		{
			return this.GetAttributesAsync(name, isExisting, timeout, options, status, token);
		}

		System.Threading.Tasks.Task ISftpOperations.OpenFileAsync(string path, int mode, int flags, FileInfoRecord entry, string[] names, int[] status, System.Threading.CancellationToken token)
		{
			return this.SiteAsync(path, mode, flags, entry, names, status, token);
		}

		System.Threading.Tasks.Task ISftpOperations.SendResponse(Packet p, bool compressed)
		{
			return this.ReadRequestAsync(p, compressed);
		}

		System.Threading.Tasks.Task ISftpOperations.SetStatAsync(string key, bool useEntry, FileInfoRecord options, int[] status, System.Threading.CancellationToken token)
		{
			return this.SetStatAsync(key, useEntry, options, status, token);
		}

		System.Threading.Tasks.Task ISftpOperations.RenameAsync(string sourcePath, string targetPath, int overwrite, int[] status, System.Threading.CancellationToken token)
		{
			return this.RenameAsync(sourcePath, targetPath, overwrite, status, token);
		}

		System.Threading.Tasks.Task ISftpOperations.MakeDirectory(string path, string[] names, FileInfoRecord options, int[] status, System.Threading.CancellationToken token)
		{
			return this.ChmodAsync(path, names, options, status, token);
		}

		System.Threading.Tasks.Task ISftpOperations.OpenDirectoryAsync(string path, string[] names, int[] status, System.Threading.CancellationToken token)
		{
			return this.OpenDirectoryAsync(path, names, status, token);
		}

		System.Threading.Tasks.Task ISftpOperations.CloseHandleAsync(string fileName, int[] status, System.Threading.CancellationToken token)
		{
			return this.CloseHandleAsync(fileName, status, token);
		}

		System.Threading.Tasks.Task ISftpOperations.RemoveDirectoryAsync(string path, int[] status, System.Threading.CancellationToken token)
		{
			return this.RemoveDirectoryAsync(path, status, token);
		}

		System.Threading.Tasks.Task ISftpOperations.CreateDirectoryAsync(string path, FileInfoRecord options, int[] status, System.Threading.CancellationToken token)
		{
			return this.CreateDirectoryAsync(path, options, status, token);
		}

		System.Threading.Tasks.Task ISftpOperations.SendDirectoryListing(string path, int mode, string[] patterns, string[] results, int[] status, System.Threading.CancellationToken token)
		{
			return this.StoreAsync(path, mode, patterns, results, status, token);
		}
	}
}

/*
 * Copies files to and from a remote host with the SCP protocol over an SSH session channel that
 * runs "scp -t" for uploads or "scp -f" for downloads. Connect, Download, Upload, Cancel and
 * ResetKeyState all go through PerformAction, which lets one action run at a time via
 * currentAction and turns EngineException failures into reported errors. Uploads send T, C, D and
 * E control records followed by file data and read single-byte acknowledgements; downloads read
 * those records and write file data to a file or a caller stream. NotifyChannelRequest writes
 * incoming channel data as file content while a download is receiving; otherwise it buffers the
 * data for ReadServerLine and CheckServerResponse to parse. Channel EOF or close clears
 * sessionOpen, which ends the download loop.
 */
using System;
using ScpIO;

namespace AeadCiphers
{
	internal class ScpClient : SshClientSession
	{
		public const int ErrorGeneric = 1100;
		public const int ErrorInvalidArgument = 1101;
		public const int ErrorFileExists = 1102;
		public const int ErrorProtocol = 1103;
		public const int ErrorRemote = 1104;
		public const int ErrorSetFileTime = 1105;
		public const char RemoteSeparator = '/';
		/// <summary>
		/// Values of currentAction; PerformAction runs only one non-None action at a time, and
		/// ActionNone passed to it means interrupt.
		/// </summary>
		private const int ActionNone = 0;
		private const int ActionResetKeyState = 1;
		private const int ActionConnect = 2;
		private const int ActionDownload = 3;
		private const int ActionUpload = 4;
		private int currentAction;

		private SshChannel scpChannel;
		private StreamAdapter downloadStream;
		private StreamAdapter outputStream;
		private StreamAdapter uploadStream;
		/// <summary>
		/// Null unless a constructor or AttachEvents argument implements IScpComponent; each Raise
		/// and On method checks it and otherwise drops the event.
		/// </summary>
		private IScpComponent events;
		private bool interrupted;
		/// <summary>
		/// Download progress: NotifyChannelRequest stops writing once bytesReceived reaches
		/// fileSize.
		/// </summary>
		private long bytesReceived;
		private bool overwrite;
		/// <summary>
		/// While true during a download, incoming channel data is file content; otherwise it goes
		/// to responseBuffer as protocol text.
		/// </summary>
		private bool receivingFile;
		private bool recursive;
		/// <summary>
		/// Set when the scp channel starts and cleared by channel EOF or close; it ends the
		/// download loop and the blocking wait in ReadServerLine.
		/// </summary>
		private bool sessionOpen;
		/// <summary>
		/// Kept in seconds; FormatTime and UpdateFileTime convert to and from milliseconds.
		/// </summary>
		private int lastModifiedTime;
		private int lastAccessedTime;
		private string remotePath = "";
		private string remoteFile = "";
		private string localFile = "";
		private long fileSize = -1;
		private string currentLocalFile = "";
		private string currentFileName = "";
		private string currentRemotePath = "";
		private string filePermissions = "0600";
		private string directoryPermissions = "0700";
		/// <summary>
		/// Holds server bytes that are not file content until ReadServerLine or CheckServerResponse
		/// consumes a whole record.
		/// </summary>
		private ByteQueue2 responseBuffer = new ByteQueue2();
		private bool ignoreWarning = true;
		/// <summary>
		/// WaitForServerResponse runs one DoEvents pass per 20 units of this value.
		/// </summary>
		private int serverResponseWindow = 20;
		private bool preserveFileTime = true;

		public ScpClient(object e, object o) : base(e, o)
		{
			if (e is IScpComponent)
				events = (IScpComponent)e;

			ResetFields();
		}
		/// <summary>
		/// Returns every option and transfer field to its default and closes any stored streams,
		/// including ones set through SetDownloadStream or SetUploadStream, ignoring IOException;
		/// the constructor and ResetSessionState both call it.
		/// </summary>
		private void ResetFields()
		{
			currentAction = ActionNone;

			scpChannel = null;

			remotePath = "";
			remoteFile = "";
			localFile = "";
			interrupted = false;
			fileSize = -1;
			currentLocalFile = "";
			currentFileName = "";
			currentRemotePath = "";
			bytesReceived = 0;
			filePermissions = "0600";
			directoryPermissions = "0700";
			overwrite = false;

			receivingFile = false;

			responseBuffer = new ByteQueue2();

			recursive = false;

			sessionOpen = false;
			ignoreWarning = true;

			serverResponseWindow = 20;
			lastModifiedTime = 0;
			lastAccessedTime = 0;
			preserveFileTime = true;
			if (downloadStream != null)
			{
    			try
    			{
    				downloadStream.Close();
				}
    			catch (System.IO.IOException)
				{
				}
				downloadStream = null;
			}
			if (outputStream != null)
			{
    			try
    			{
    				outputStream.Close();
				}
    			catch (System.IO.IOException)
				{
				}
				outputStream = null;
			}
			if (uploadStream != null)
			{
    			try
    			{
    				uploadStream.Close();
				}
    			catch (System.IO.IOException)
				{
				}
				uploadStream = null;
			}
			SetBlocking(true);
			SetSingleChannel(true);
			SetEncoding("UTF-8");
		}

		public override void AttachEvents(object e)
		{
			if (e is IScpComponent)
			{
				events = (IScpComponent)e;
			}
			base.AttachEvents(e);
		}

		// **********************
		// ** Class Properties **
		// **********************
		
		public void RequestAction(int propvalue)
		{
    			PerformAction(propvalue);
		}

		public int GetCurrentAction()
		{
			return currentAction;
		}
		
		public bool IsIdle()
		{
			return (currentAction == ActionNone);
		}
		
		/* Specifies the local path for file operations. */
		public void SetLocalFile(string propvalue)
		{
			localFile = propvalue;
		}
		
		/* Specifies the local path for file operations. */
		public string GetLocalFile()
		{
			return localFile;
		}
		
		/* Specifies the path to the remote file. */
		public string GetRemotePath()
		{
			return remotePath;
		}
		
		/* Specifies the path to the remote file. */
		public void SetRemotePath(string propvalue)
		{
			remotePath = propvalue;
		}
		
		public void SetRemoteFile(string propvalue)
		{
			remoteFile = propvalue;
		}
		
		public string GetRemoteFile()
		{
			return remoteFile;
		}
		
		/* Specifies whether to overwrite existing files.  If set to False, SCP operations will fail if a file with the localfile or remotefile exists. */
		public bool GetOverwrite()
		{
			return overwrite;
		}
		
		/* Specifies whether to overwrite existing files.  If set to False, SCP operations will fail if a file with the localfile or remotefile exists. */
		public void SetOverwrite(bool propvalue)
		{
			overwrite = propvalue;
		}
		
		/* Specifies the permission for newly created files. */
		public string GetFilePermissions()
		{
			return filePermissions;
		}
		
		/* Specifies the permission for newly created files. */
		public void SetFilePermissions(string propvalue)
		{
			// A null value is stored as an empty string, which then forms the mode in the C
			// header.
			filePermissions = (propvalue != null) ? propvalue : "";
		}

		// ***************************
		// ** Control-Level Methods **
		// ***************************
		
		// This is an internal function that should not be called from the component user's code.
		public override void ResetSessionState()
		{
			base.ResetSessionState();
			ResetFields();
		}

		/* Connect */
		public void Connect()
		{
			PerformAction(ActionConnect);
		}

		/* Download */
		public void Download()
		{
			PerformAction(ActionDownload);
		}

		/* Upload */
		public void Upload()
		{
			PerformAction(ActionUpload);
		}

		/* Interrupt */
		public override void Cancel()
		{
			// ActionNone makes PerformAction interrupt the running action instead of starting a
			// new one.
			PerformAction(ActionNone);
		}

		protected internal override void ResetKeyState()
		{
			PerformAction(ActionResetKeyState);
		}

		public void SetDownloadStream(StreamAdapter propvalue)
		{
			downloadStream = propvalue;
		}

		public void SetUploadStream(StreamAdapter propvalue)
		{
			uploadStream = propvalue;
		}

		protected internal override string GetOrSetConfig(ConfigArgs args)
		{
			if (args.Is("RecursiveMode"))
			{
				if (args.IsGet())
				{
					return recursive.ToString() ?? "";
				}
				recursive = args.GetBool();
			}
			else if (args.Is("DirectoryPermissions"))
			{
				if (args.IsGet())
				{
					return directoryPermissions;
				}
				directoryPermissions = args.GetString();
			}
			else if (args.Is("IgnoreWarning"))
			{
				if (args.IsGet())
				{
					return ignoreWarning.ToString() ?? "";
				}
				ignoreWarning = args.GetBool();
			}
			else if (args.Is("ServerResponseWindow"))
			{
				if (args.IsGet())
				{
					return serverResponseWindow.ToString() ?? "";
				}
                serverResponseWindow = args.GetInt();
			}
			else if (args.Is("LastModifiedTime") && args.IsGet())
			{
				return FormatTime(lastModifiedTime);
			}
			else if (args.Is("LastAccessedTime") && args.IsGet())
			{
				return FormatTime(lastAccessedTime);
			}
			else if (args.Is("PreserveFileTime"))
			{
				if (args.IsGet())
				{
					return preserveFileTime.ToString() ?? "";
				}
				preserveFileTime = args.GetBool();
			}
			else
				return base.GetOrSetConfig(args);
			return "";
		}
		
		
		// *********************
		// ** Internal Methods **
		// *********************
		
		
		// This method is used if transitioning into blocking opening.
		internal override void InterruptSession()
		{
			lock (syncRoot)
			{
				// Repeated calls return at once until PerformAction clears the flag for the next
				// action.
				if (interrupted)
					return;
				interrupted = true;

				// If we're on the owning thread, do not process messages.
				// Otherwise wake the waiting thread and continue to process
				//   messages until the operation is finished.
				if (GetOwnerThread() == ThreadWaiter.CurrentThread())
					return;
				ThreadWaiter.WakeAll(syncRoot);
			}
			// From another thread, keeps pumping events until the transfer loop sees the flag
			// through CheckInterrupted and PerformAction resets currentAction.
			while (IsTransferring())
				DoEvents();
		}

		private bool IsTransferring()
		{
			lock (syncRoot)
			{
				switch (currentAction)
				{
					case ActionDownload:
					case ActionUpload:
						return true;
					default:
						return false;
				}
			}
		}

		private void CheckInterrupted()
		{
			lock (syncRoot)
			{
				if (interrupted)
				{
					throw new EngineException(ErrorInterrupted,
						"Interrupted.");
				}
			}
		}

		/* Waits for the server to give a response. */
		private void WaitForServerResponse()
		{
			// Integer division: the default 20 gives one DoEvents pass, 100 gives five and any
			// value below 20 gives none.
			for (int i = 0; i < serverResponseWindow / 20; i++)
				DoEvents();
		}

		/* This method prepares the queue for an action, then commences the action. */
		private void PerformAction(int action)
		{
			// Read before the busy check; because a busy state throws, the finally block normally
			// restores ActionNone.
			int previousAction = currentAction;
			lock (syncRoot)
			{
				if (action == ActionNone) // Halt regardless of busy status.
				{
					InterruptSession();
					return;
				}

				if (currentAction != ActionNone)
					throw new EngineException(143,
						"Busy performing current action.");

				// A transfer on a disconnected session first runs a nested ActionResetKeyState.
				// currentAction is still ActionNone at that point, so the nested call passes the
				// busy check, and the lock is reentrant on the same thread.
				if (action != ActionResetKeyState && action != ActionConnect && !IsConnected())
					RequestAction(ActionResetKeyState);

				currentAction = action;
				interrupted = false;
			}
			BeginOperation();
			try
			{
				switch (action)
				{
					case ActionResetKeyState:
						CloseChannel();
						base.ResetKeyState();
						BeginOperation();
						break;
					case ActionDownload:
						DownloadFiles();
						break;
					case ActionUpload:
						UploadFiles();
						break;
				}
			}
			catch (EngineException cex)
			{
				// EngineException is reported through ReportException rather than thrown to the
				// caller; other exception types still propagate after the finally block.
				ReportException(cex);
			}
			finally
			{
				EndOperation();
				lock (syncRoot)
				{
					currentAction = previousAction;
					SignalStateChanged();
				}
			}
		}

		/// <summary>
		/// The parameter holds the whole scp argument string, for example -tp "my dir/a.txt", not a
		/// local path; any earlier scp channel is closed first.
		/// </summary>
		private void OpenScpChannel(string localfile)
		{
			CloseChannel();
			// Initialize a SCP Session.
			scpChannel = CreateChannelByName("session");

			string bigstr = "scp " + localfile;

			LogInfo("SCP command: "+bigstr);
			StartChannelService(scpChannel, "exec", bigstr);
			sessionOpen = true;
		}

		private void CloseScpSession()
		{
	        CloseChannel();
        }

		private void UploadDirectory(string remotefile, string localpath, string remotepath)
		{

			// An empty local directory means the current directory.
			if (localpath.Equals(""))
			{
				localpath = ".";
			}
			LocalFileInfo directory = null;
			try
			{
				directory = new LocalFileInfo(localpath).GetCanonicalFile();
			}
			catch (System.IO.IOException eex)
			{
				string message = "Cannot open LocalFile: " + EngineException.Describe(eex);
				RaiseError(ErrorCannotOpenFile, message, localpath,
						"", remotepath);
				return;
			}
			// A null listing ends this level without an error.
			string[] names = directory.List();
			if (names == null)
			{
				return;
			}

			for (int i = 0; i < names.Length; i++)
			{
				string name = names[i];
				CheckInterrupted();
				OnKeepAliveTick(1);
				string localItem = EnsureTrailingSeparator(localpath, localSeparator) +
						name;
				string remoteItem = EnsureTrailingSeparator(remotepath,
						RemoteSeparator) + name;
				try
				{
					LocalFileInfo item = new LocalFileInfo(
							localItem);
					if (item.IsDirectory())
					{
						if (recursive)
						{
							// Sends a D record such as "D0700 0 sub" before recursing and "E"
							// afterwards, so the server enters and leaves the matching remote
							// directory; directories are skipped entirely when recursive is false.
							string[] permissions = { directoryPermissions};
							
							RaiseStartTransfer(0, localItem, "",
									remoteItem, permissions);
							string command = "D" + permissions[0] + " 0 " +
									QuotePath(name) + "\n";
							SendChannelDataAll(scpChannel, BufferHelper.ToBytes(command));
							UploadDirectory(remotefile, localItem,
									remoteItem);
							command = "E\n";
							SendChannelDataAll(scpChannel, BufferHelper.ToBytes(command));
							RaiseEndTransfer(0, localItem, "",
									remoteItem);
						}
					}
					else
					{
						// remotefile here is the file mask from UploadFiles ("*" when a plain
						// directory was given); the third argument is true when the local
						// separator differs from '/'.
						if (FileMaskMatcher.Matches(name,
								remotefile, !(RemoteSeparator == localSeparator)))
						{
							UploadFile(localItem,
									remoteItem);
						}
					}
				}
				catch (EngineException ex)
				{
					// A disconnect aborts the whole upload; any other per-item failure becomes an
					// error event, and the loop moves on to the next entry.
					if (ex.GetCode() == ErrorDisconnected)
					{
						throw ex;
					}
					RaiseError(ex.GetCode(), ex.GetDescription(), localItem, name, remotepath);
				}
			}
		}

		private void UploadFile(string localfile, string remotefile)
		{
			// A missing local file throws ErrorCannotReadFile before any stream is opened.
			LocalFileInfo fileInfo = new LocalFileInfo(localfile);
			if (!(fileInfo.Exists()))
			{
				throw new EngineException(ErrorCannotReadFile, "Could not open file \""+localfile+"\".");
			}
			StreamAdapter input = null;
			try
			{
				input = new ReadOnlyFileStream(localfile);
			}
			catch (System.IO.IOException eex)
			{
				string message = "Cannot open LocalFile: " + EngineException.Describe(eex);
				throw new EngineException(ErrorCannotOpenFile, message);
			}
			
		    try
		    {
    			// Loads the times that SendFile puts into the T record.
    			UpdateFileTime(localfile, true);
    			SendFile(input, localfile, GetFileNamePart(remotefile),
						GetDirectoryPart(remotefile), fileInfo.Length);
		    }
		    finally
		    {
    			try
    			{
    				input.Close();
				}
    			catch (System.IO.IOException)
				{
				}
            }
		}

		private void SendFile(StreamAdapter input, string localfile, string name, string path, long fileSize)
		{			
			string[] permissions = { filePermissions };
			RaiseStartTransfer(0, localfile, name, path, permissions);

			// A single zero byte acknowledges a record, and ReadResponse returns it as an empty
			// string, so any non-empty reply counts as a refusal.
			if (preserveFileTime)
			{
                string timeCommand = "T" + lastModifiedTime + " 0 " + lastAccessedTime +
                        " 0\n";
                SendChannelDataAll(scpChannel, BufferHelper.ToBytes(timeCommand));
                string timeResponse = ReadResponse();
                if (!IsNullOrEmpty(timeResponse))
                {
                    throw new EngineException(ErrorProtocol, "SCP protocol error. " + timeResponse + ".");
                }
            }
            
			// The C header carries mode, size and name, e.g. "C0600 1234 a.txt\n"; QuotePath wraps
			// names that hold spaces.
			string fileCommand = "C" + permissions[0] + " " + fileSize + " " +
					QuotePath(name) + "\n";
			SendChannelDataAll(scpChannel, BufferHelper.ToBytes(fileCommand));

			string fileResponse = ReadResponse();
			if (!IsNullOrEmpty(fileResponse))
			{
				throw new EngineException(ErrorProtocol, "SCP protocol error. " + fileResponse + ".");
			}

			try
			{
				long bytesSent = 0;

				// Gives the server a chance to answer the header before data is streamed.
				WaitForServerResponse();

				// Transfer data.
				SetIdleTime(0);
				byte[] data;
				while (bytesSent < fileSize)
				{
					// We use blocking operations here, but spin while waiting.
					if (!IsConnected())
					{
						string eicmsg = "Encountered error while waiting for packet: server disconnected.";
						throw new EngineException(ErrorDisconnected, eicmsg);
					}
					// Consumes acknowledgements or lines that have already arrived, and throws if
					// the server sent an error record during the transfer.
					CheckServerResponse();

					CheckInterrupted(); // Check interruption.
					SignalStateChanged();

					data = new byte[1024];
					int count = input.Read(data, 0,
							data.Length);

					// A negative count marks the end of input and stops the loop.
					if (count < 0)
						break;

					SendChannelDataWindow(scpChannel, data, 0, count);
					SetIdleTime(0);

					bytesSent += (long)count;
					// Yields to event processing whenever the total lands on a multiple of 262144
					// bytes, which with full 1024-byte reads is every 256 blocks.
					if (bytesSent%(262144) == 0)
						DoEvents();
					// The transfer event receives a copy trimmed to the bytes actually read.
					data = BufferHelper.CopyRange(data, 0, count);
					// For example, 512 of 2048 bytes gives 25; a zero size gives -1.
					int percent = fileSize != 0 ? (int)(
							(double)bytesSent
									/ (double)fileSize * 100) : -1;
					RaiseTransfer(0, localfile, name, path,
							bytesSent, percent, data);
				}
				RaiseEndTransfer(0, localfile, name, path);
				
				// The trailing zero byte ends the file data; the server's status reply is then
				// read but not checked.
				SendChannelDataAll(scpChannel, nullByte);

				// Read the reported status.
				ReadResponse();
			}
			catch (System.IO.IOException exw)
			{
				string message = "Cannot read file: " + EngineException.Describe(exw);
				throw new EngineException(ErrorCannotReadFile, message);
			}
			catch (EngineException ex)
			{
				// Drains at most one pending record without blocking, then rethrows.
				ReadServerLine(true);
				throw ex;
			}
		}

		private void UploadFiles()
		{
			lock (syncRoot)
			{
				if (IsNullOrEmpty(remoteFile) && IsNullOrEmpty(remotePath))
				{
					string message = "You must set RemoteFile or RemotePath before attempting a download or upload.";
					throw new EngineException(ErrorInvalidArgument, message);
				}

				if (uploadStream == null && IsNullOrEmpty(localFile))
				{
					string message = "You must set LocalFile or UploadStream before attempting to upload.";
					throw new EngineException(ErrorInvalidArgument, message);
				}

				string remoteName = EnsureTrailingSeparator(remotePath, RemoteSeparator) +
						remoteFile;
				bool isDirectory = false;
				// With preservation and recursion on, the arguments are "-tpr "; with both off,
				// "-t ".
				string arguments = "-t" + (preserveFileTime ? "p" : "") +
						(recursive ? "r " : " ");
				
				try
				{
					// A supplied UploadStream takes priority over LocalFile and is sent as one
					// file, named by the last part of remoteName.
					if (uploadStream != null)
					{
						OpenScpChannel(arguments + QuotePath(remoteName));
						try
						{
							long streamLength = 0;
							try
							{
							    // If the length cannot be read it stays 0, and SendFile then
							    // announces an empty file and sends no data.
							    streamLength = uploadStream.GetLength();
							}
							catch (System.IO.IOException)
							{
							}
						    UpdateFileTime("", true);
						    SendFile(uploadStream, "", GetFileNamePart(remoteName), GetDirectoryPart(remoteName), streamLength);
							return;
						}
						finally
						{
							// The stream is closed only when closeStreams is set; otherwise the
							// caller keeps it open.
							if (closeStreams)
							{
								try
								{
									uploadStream.Close();
								}
								catch (System.IO.IOException)
								{
								}
							}
						}
					}

					string localDirectory = "";
					string mask = "*";
				    // A wildcard in LocalFile makes its last part the mask and its directory the
				    // folder to list; a LocalFile that is a directory is listed with mask "*".
				    if (ContainsWildcard(localFile))
				    {
				        isDirectory = true;
				        localDirectory = GetDirectoryPart(localFile);
				        mask = GetFileNamePart(localFile);
				    }
				    else
				    {
				        LocalFileInfo localInfo = new LocalFileInfo(localFile);
				        if (localInfo.IsDirectory())
				        {
				            isDirectory = true;
				            localDirectory = localFile;
				        }
				    }
				    if (isDirectory)
				    {
						// Directory uploads keep only the directory part of remoteName, so
						// RemoteFile is dropped: RemotePath "/data" with RemoteFile "x" gives
						// "/data/x", which becomes "/data".
						remoteName = GetDirectoryPart(remoteName);
						
						OpenScpChannel(arguments +
								QuotePath(EnsureTrailingSeparator(remoteName, RemoteSeparator)));
						UploadDirectory(mask, localDirectory,
								remoteName);
						return;
				    }
					OpenScpChannel(arguments + QuotePath(remoteName));
					UploadFile(localFile,
							remoteName);
				}
				finally
				{
					// The scp channel is closed on every exit path, including the early returns.
					CloseScpSession();
				}
		    }
		}

		private void DownloadFiles()
		{
			lock (syncRoot)
			{
				if (downloadStream == null && IsNullOrEmpty(localFile))
				{
					string message = "You must set LocalFile or DownloadStream before attempting to download.";
					throw new EngineException(ErrorInvalidArgument, message);
				}

				if (IsNullOrEmpty(remoteFile) && IsNullOrEmpty(remotePath))
				{
					string message = "You must set RemoteFile or RemotePath before attempting a download or upload.";
					throw new EngineException(ErrorInvalidArgument, message);
				}

				string remoteName = EnsureTrailingSeparator(remotePath, RemoteSeparator) +
						remoteFile;

				string arguments = "-f" + (preserveFileTime ? "p" : "") +
						(recursive ? "r " : " ");
				// Recursion or a wildcard means several entries may arrive; local names are then
				// built from directories, and per-file errors can be reported rather than thrown.
				bool multipleFiles = recursive || ContainsWildcard(remoteName);

				OpenScpChannel(arguments + QuotePath(remoteName));
				// Throws any error already held in pendingError before the transfer starts.
				HandleError(pendingError, "", "", "", false);
				
				// To be compatible with both OpenSSH and SSH.COM.
				SendChannelDataAll(scpChannel, nullByte);

				try
				{
					ObjectList directories = new ObjectList();

					// Each pass handles one server record (T, E, D or C); the loop ends when the
					// channel reaches EOF or closes.
					while (IsConnected() && sessionOpen)
					{
						currentLocalFile = "";
						currentFileName = "";
						currentRemotePath = "";
						fileSize = -1;
						receivingFile = false;
						bytesReceived = 0;

						pendingError = null;

						// Read the server response.
						string line = "";
						// ReadResponse returns "" for a bare acknowledgement byte, so those are
						// skipped until a real record arrives.
						while (IsNullOrEmpty(line) && sessionOpen)
						{
							try
							{
								line = ReadResponse();
							}
							catch (EngineException ex)
							{
								// Remote warnings (type byte 1) are reported and skipped only when
								// IgnoreWarning is on and several files are expected; every other
								// error is thrown.
								HandleError(ex, "", "", "", (ignoreWarning && multipleFiles && ex.GetCode() == ErrorRemote));
							}
						}
						// Once the channel has ended, any last buffered record is read without
						// blocking before the loop stops.
						if (!sessionOpen)
						{
							try
							{
								ReadServerLine(true);
								break;
							}
							catch (EngineException ex)
							{
								HandleError(ex, "", "", "", 
								(ignoreWarning && multipleFiles && ex.GetCode() == ErrorRemote));
								break;
							}
						}
						
						HandleError(pendingError, "", "", "", false);

						// Only the first two non-zero values are kept. "T100 0 200 0" yields
						// modified 100 and accessed 200, because the "0" after 100 parses to 0 and
						// leaves the accessed slot open. Tokens that fail to parse are ignored.
						if (line.StartsWith("T",System.StringComparison.Ordinal))
						{
							// parse data to see if we had a time
							StringTokenizer tokens = new StringTokenizer(
									line.Substring(1), " ", false);

							lastModifiedTime = 0;
							lastAccessedTime = 0;
							while (tokens.HasMoreTokens())
							{
								string token = tokens.NextToken();
								if (token.Trim().Length == 0)
									continue;
								try
								{
									if (lastModifiedTime == 0)
									{
										lastModifiedTime = Int32
												.Parse(token);
									}
									else if (lastAccessedTime == 0)
									{
										lastAccessedTime = Int32
												.Parse(token);
									}
									else
									{
										break; // we are done
									}
								}
								catch (Exception)
								{
								}
							}
							// Sending null indicates success.
							SendChannelDataAll(scpChannel, nullByte);
						}
						else if (line.StartsWith("E", System.StringComparison.Ordinal))
						{
							// E closes the most recent D: the end event uses paths that still
							// include that directory, and it is popped afterwards.
							currentRemotePath = BuildPath(GetDirectoryPart(remoteName), directories, RemoteSeparator);
							currentLocalFile = BuildPath(localFile, directories, localSeparator);
							RaiseEndTransfer(1, currentLocalFile, "", currentRemotePath);

							directories.RemoveAt(directories.Count - 1); // go back up a dir
							// Sending null indicates success.
							SendChannelDataAll(scpChannel, nullByte);
						}
						else
						{
							// The header is split at its first two spaces: the mode follows the
							// type letter, then comes a decimal size, and the rest is the name, so
							// names may contain spaces.
							string header = line.Trim();
							int space = header.IndexOf(' ');
							string mode = BufferHelper.SubstringRange(header, 1, space);
							string rest = BufferHelper.SubstringFrom(header, space + 1);
							space = rest.IndexOf(' ');
							long size = BufferHelper.ParseLong(BufferHelper.SubstringRange(rest, 0, space), 10);
							string name = BufferHelper.SubstringFrom(rest, space + 1);

							// Names that could leave the current folder are rejected; because
							// reportOnly is false, HandleError throws and the download ends.
							if ((line.StartsWith("D", System.StringComparison.Ordinal) ||
									line.StartsWith("C", System.StringComparison.Ordinal)) &&
									!IsValidEntryName(name))
							{
								string nameMessage = "SCP protocol error. Unexpected file name: " + name;
								HandleError(new EngineException(ErrorProtocol, nameMessage),
										"", "", "", false);
								continue;
							}

							if (line.StartsWith("D", System.StringComparison.Ordinal))
							{
								// This is a server directory (only when recursing).
								directories.Add(name);
								currentRemotePath = BuildPath(GetDirectoryPart(remoteName), directories, RemoteSeparator);
								currentLocalFile = BuildPath(localFile, directories, localSeparator);
								
	                            // The server's mode for the directory replaces the
	                            // DirectoryPermissions setting.
	                            directoryPermissions = mode;
								RaiseStartTransfer(1, currentLocalFile, "",
										currentRemotePath, new string[] { mode });

								LocalFileInfo localDirectory = new LocalFileInfo(
										currentLocalFile);
								// The local folder, with any missing parents, is created before
								// the server is acknowledged.
								localDirectory.MakeDirectories();
								// Sending null indicates success.
								SendChannelDataAll(scpChannel, nullByte);
							}
							else
							{
								if (line.StartsWith("C", System.StringComparison.Ordinal))
								{
									currentRemotePath = BuildPath(GetDirectoryPart(remoteName), directories, RemoteSeparator);
									currentFileName = name;
									bool targetIsDirectory = false;
									// For a single file, LocalFile is the target unless it names
									// an existing directory. In that case, as with multiple files,
									// the server's name is appended to LocalFile plus the
									// directories opened so far.
									if (!multipleFiles)
									{
										currentLocalFile = localFile;
										targetIsDirectory = new LocalFileInfo(currentLocalFile).IsDirectory();
									}
									if (multipleFiles || targetIsDirectory)
										currentLocalFile = BuildPath(localFile, directories, localSeparator) + currentFileName;
									RaiseStartTransfer(1, currentLocalFile, currentFileName, currentRemotePath, new string[] { mode });

									// The next token is the number of bytes in
									// the file.
									fileSize = size;

									// The received mode replaces the FilePermissions setting.
									filePermissions = mode;
								}
								else
								{
									// We've received an invalid packet in place of an acknowledgement of
									// the next one we're expecting.  Pass an appropriate error:
									string protocolMessage = "SCP protocol error. " +
											BufferHelper.SubstringFrom(line, 1);
									HandleError(new EngineException(ErrorProtocol, protocolMessage),
											"", "", "", false);
									continue;
								}

								CheckInterrupted();
								// Records whether this code opened the output file, so a caller's
								// DownloadStream is flushed here but never closed.
								bool ownsStream = false;
								outputStream = downloadStream;
								if (outputStream == null)
								{
									LocalFileInfo file = new LocalFileInfo(currentLocalFile);
									// An existing file with Overwrite off is reported, or thrown
									// for a single-file download. A type-1 message then tells the
									// server to skip the file.
									if (!overwrite && file.Exists())
									{
										string existsMessage = "Cannot download file: LocalFile exists and Overwrite is set to false.";
										HandleError(new EngineException(ErrorFileExists, existsMessage),
												currentLocalFile, currentFileName,
												currentRemotePath, multipleFiles);
										// Tell the server to stop sending data and
										// continue with the next item.
										SendErrorMessage(existsMessage);
										continue;
									}
									try
									{
										outputStream = new WriteFileStream(
												currentLocalFile,
												!(overwrite));
									}
									catch (System.IO.IOException eioe)
									{
										string createMessage = "Cannot create file: " + EngineException.Describe(eioe);
										HandleError(new EngineException(ErrorCannotCreateFile,
														createMessage),
												"", "", "",
												multipleFiles);
										SendErrorMessage(createMessage);
										continue;
									}
									ownsStream = true;
								}

								// Receive file.
								try
								{
									receivingFile = true;
									// This acknowledgement asks the server to start sending data,
									// which NotifyChannelRequest writes while receivingFile is
									// true.
									SendChannelDataAll(scpChannel, nullByte);
									// Ends when NotifyChannelRequest has counted fileSize bytes or
									// stored a write error in pendingError.
									while (receivingFile && pendingError == null)
									{
										DoEvents();
										
										if (!IsConnected())
										{
											string disconnectMessage = "Encountered error while waiting for packet: server disconnected.";
											throw new EngineException(ErrorDisconnected, disconnectMessage);
										}

										CheckInterrupted(); // Check interruption.

										if (HandleError(pendingError, currentLocalFile, currentFileName, currentRemotePath, multipleFiles))
										{
											// Error was handled.
											pendingError = null;
											break;
										}
									}

									// Send receipt.
									SendChannelDataAll(scpChannel, nullByte);

									RaiseEndTransfer(1, currentLocalFile, currentFileName,
											currentRemotePath);
								}
								catch (EngineException ex)
								{
									// Failures are kept in pendingError, so the stream is still
									// flushed and closed before they are handled.
									pendingError = ex;
								}
								finally
								{
									receivingFile = false;
									if (outputStream != null)
									{
										try
										{
											outputStream.Flush();
										}
										catch (System.IO.IOException)
										{
										}
										// Only close the file if we actually created it.
										if (ownsStream)
										{
											try
											{
												outputStream.Close();
											}
											catch (System.IO.IOException)
											{
											}
										}
										outputStream = null;
									}
								}

								// Applies the parsed modification time to the new file when
								// preserving times and no DownloadStream is in use.
								UpdateFileTime(currentLocalFile, false);

								// Errors with code 201 are always thrown; HandleError reports or
								// throws all others, depending on multipleFiles.
								if (pendingError != null
										&& pendingError.GetCode() == 201)
								{
									throw pendingError;
								}
								HandleError(pendingError, currentLocalFile, currentFileName,
										currentRemotePath, multipleFiles);
							}
						}
					}
					// DownloadStream is closed only when closeStreams is set.
					if (downloadStream != null && closeStreams)
					{
						try
						{
							downloadStream.Close();
						}
						catch (System.IO.IOException)
						{
						}
					}
				}
				finally
				{
				    CloseScpSession();
			    }
			}
		}

		/// <summary>
		/// Swallows close failures and always clears scpChannel, so it can be called when no
		/// channel exists.
		/// </summary>
		private void CloseChannel()
		{
			try
			{
				if (scpChannel != null)
					CloseChannelInternal(scpChannel);
			}
			catch (Exception){}
			finally
			{
				scpChannel = null;
			}
		}

    // Send an error message over the channel to let the other end abort and quit
		private void SendErrorMessage(string msg)
		{
			// Type byte 1 followed by the text and a newline: the same warning record format that
			// ReadServerLine parses.
			ByteQueue2 packet = new ByteQueue2();
			packet.AppendByte(1);
			packet.AppendString(msg);
			packet.Append(EmptyBytes.Newline);
			SendChannelDataAll(scpChannel, packet.ToArray());
		}

		private string ReadResponse()
		{
			return (ReadServerLine(false));
		}

		/**
		* Return the next line of protocol data sent by the remote server. If
		* there is no line yet, this method blocks (waiting). If noBlock==true,
		* then return a blank line if no data is ready.
		*/
		private string ReadServerLine(bool noBlock)
		{
			string line = "";
			// Non-short-circuit OR: the loop runs once when noBlock is set, or while the session
			// is open when blocking; once the session has ended, a blocking call returns "" at
			// once.
			while (sessionOpen | noBlock)
			{
				lock (syncRoot)
				{
					DoEvents(); // for operations that don't return until complete,
					// it's reasonable to have events be fired,
					// even if we're blocking.
					if (responseBuffer.Length() > 0)
					{
						int end = -1;
						// A zero byte is an acknowledgement and yields an empty line.
						if (responseBuffer.ByteAt(0) == 0)
						{
							responseBuffer.Remove(0, 1);
							break;
						}
						else if (responseBuffer.ByteAt(0) == 1 || responseBuffer.ByteAt(0) == 2)
						{
							// Type 1 records become ErrorRemote and type 2 ErrorProtocol, with the
							// text after the type byte up to the newline as the description;
							// nothing is consumed until the newline has arrived.
							end = responseBuffer.IndexOf(EmptyBytes.Newline);
							if (end > 0)
							{
								string message = BufferHelper.FromBytes(responseBuffer.Slice(1, end));
								int code = responseBuffer.ByteAt(0) == 1? ErrorRemote : ErrorProtocol;
								responseBuffer.Remove(0, end + 1);
								throw new EngineException(code, message);
							}
						}
						else
						{
							// Any other first byte starts a control line such as "C0644 12 a.txt",
							// which is returned without its newline.
							end = responseBuffer.IndexOf(EmptyBytes.Newline);
							if (end > 0)
							{
								line = BufferHelper.FromBytes(responseBuffer.Slice(0, end));
								responseBuffer.Remove(0, end + 1);
								break;
							}
						}
					}
				}
				// Non-blocking calls return after one pass, even if no complete record was
				// buffered.
				if (noBlock)
				{
					return line;
				}
				else if (!IsConnected())
				{
					string disconnectMessage = "Encountered error while waiting for packet: server disconnected.";
					throw new EngineException(ErrorDisconnected, disconnectMessage);
				}
			}
			return line;
		}

		/// <summary>
		/// Non-blocking counterpart of ReadServerLine for the upload loop. It consumes one
		/// acknowledgement or one line, discarding it, throws on a complete error record and leaves
		/// partial records buffered.
		/// </summary>
		private void CheckServerResponse()
		{
			if (responseBuffer.Length() > 0)
			{
				int end = -1;
				if (responseBuffer.ByteAt(0) == 0)
				{
					responseBuffer.Remove(0, 1);
					return;
				}
				else if (responseBuffer.ByteAt(0) == 1 || responseBuffer.ByteAt(0) == 2)
				{
					end = responseBuffer.IndexOf(EmptyBytes.Newline);
					if (end > 0)
					{
						string message = BufferHelper.FromBytes(responseBuffer.Slice(1, end));
						int code = responseBuffer.ByteAt(0) == 1? ErrorRemote : ErrorProtocol;
						responseBuffer.Remove(0, end + 1);
						throw new EngineException(code, message);
					}
				}
				else
				{
					end = responseBuffer.IndexOf(EmptyBytes.Newline);
					if (end > 0)
					{
						responseBuffer.Remove(0, end + 1);
					}
				}
			}
		}

		/// <summary>
		/// Returns false when there is no error; otherwise it either raises an error event and
		/// returns true, or throws, depending on reportOnly.
		/// </summary>
		private bool HandleError(EngineException error, string localfile,
				string fileName, string remotepath,
				bool reportOnly)
		{
			if (error != null)
			{
				if (reportOnly)
				{
					RaiseError(error.GetCode(), error.GetDescription(), localfile, fileName,
							remotepath);
				}
				else
					throw error;
				return true;
			}
			return false;
		}

        private string FormatTime(int time)
        {
			// Stored seconds are multiplied by 1000 for the formatter.
			return new DateFormatter(time * 1000L).Format("MM/dd/yyyy HH:mm:ss");
        }

		/// <summary>
		/// With set true, upload times come from the local file, or from the current time when the
		/// file does not exist; both fields take the modification time, and with preservation off
		/// both stay 0. With set false, the parsed modification time is written to the downloaded
		/// file.
		/// </summary>
		private void UpdateFileTime(string localpath, bool set)
		{
			// When sending, the times are taken from the local file.
			if (set)
			{
			    lastModifiedTime = lastAccessedTime = 0;
			    if (preserveFileTime)
			    {
			        if (new LocalFileInfo(localpath).Exists())
			        {
			            LocalFileInfo localfile = new LocalFileInfo(localpath);
			            lastModifiedTime = (int) (localfile.LastModified() / 1000L);
						lastAccessedTime = lastModifiedTime;
			        }
			        else
			        {
			            lastModifiedTime = (int) ((new DateFormatter()).GetTime() / 1000L);
						lastAccessedTime = lastModifiedTime;
			        }
		        }
		    }
		    else
		    {
			    try
			    {
    				if (preserveFileTime && downloadStream == null)
    				{
    					long time = lastModifiedTime * 1000L;
						new LocalFileInfo(localpath)
								.SetLastModified(time);
    				}
				}
				catch (Exception)
				{
					// A failure to set the time becomes an error event and does not stop the
					// download.
					OnError(ErrorSetFileTime, "Failed to set the file time.(file:" + localpath + ")");
				}
			}
		}

        protected internal override void NotifyChannelRequest(SshChannel channel , DataEventArgs args)
		{
			byte[] data = args.GetData();
			
			if (currentAction != ActionDownload || !receivingFile) {
				// Store what the server sends while no file is being received.
				if (data.Length > 0) {
					responseBuffer.Append(data);
				}
			} else {
				try {
					// Writes at most the bytes still owed: with fileSize 1000 and 900 already
					// received, a 101-byte packet writes 100, and the extra byte is dropped rather
					// than buffered.
					int count = (int) Math.Min(fileSize - bytesReceived,
							data.Length);

					bytesReceived += count;
					if (outputStream != null) {
						outputStream.Write(data, 0, count);
					}
					data = BufferHelper.CopyRange(data, 0, count);

					int percent = fileSize != 0 ? (int) (
							(double) bytesReceived / (double) fileSize
									* 100) : -1;
					RaiseTransfer(1, currentLocalFile, currentFileName,
							currentRemotePath, bytesReceived, percent,
							data);

					// For an empty file, the first packet gives count 0 and ends reception at
					// once.
					if (bytesReceived >= fileSize) {
						// Done receiving file.
						receivingFile = false;
					}
				} catch (System.IO.IOException eex) {
					string message = "Cannot write LocalFile: " + EngineException.Describe(eex);
					// Write failures are left in pendingError for DownloadFiles to handle.
					pendingError = new EngineException(ErrorCannotWriteFile, message);
					receivingFile = false;
				}
			}
		}

		private static bool IsNullOrEmpty(string value)
		{
			return value == null || !(value.Length > 0);
		}

		// A name sent by the server must denote a single entry inside the current folder.
		private static bool IsValidEntryName(string name)
		{
			return !IsNullOrEmpty(name) && name != "." && name != ".." &&
					name.IndexOf('/') < 0 && name.IndexOf('\\') < 0 &&
					name.IndexOf(localSeparator) < 0;
		}

		private static string BuildPath(string path, ObjectList directories, char separator)
		{
			// For example, "dl" with directories ["a","b"] and '/' gives "dl/a/b/"; an empty path
			// gives the relative "a/b/".
			path = EnsureTrailingSeparator(path, separator);

			// build the destination folder from all directories received so far
			for (int i = 0; i < directories.Count; i++)
			{
				path = path + (string)directories[i] + separator;

			}
			return path;
		}
		private static string EnsureTrailingSeparator(string path, char separator)
		{

			// Null or empty gives "", and a path already ending in either separator is kept, so
			// "a\" stays unchanged even when '/' is requested.
			if (IsNullOrEmpty(path))
			{
				return "";
			}
			char last = path[path.Length - 1];
			if (last == localSeparator ||
				last == RemoteSeparator)
			{
				return path;
			}

			return (path + separator);
		}

		// Surround a pathname with quotes if it contains spaces.
		// This must be done to all pathnames given as arguments to a remote
		// command.
		private static string QuotePath(string path)
		{
			if (IsNullOrEmpty(path))
				return path;

			if (path[0] == '"'
					&& path[path.Length - 1] == '"')
				return path;

			// Quoting applies when the path holds a space or a backslash, so "my dir" becomes
			// "\"my dir\""; a path already in quotes is left alone.
			if (path.IndexOf(' ') < 0
					&& path.IndexOf('\\') < 0)
			{
				return path;
			}

			return "\"" + path + "\"";
		}

		// If these symbols are in a name then it has to be handled specially.
		public static bool ContainsWildcard(string path)
		{
			for (int i = 0; i < path.Length; i++)
			{
				char c = path[i];
				if (c == '?' || c == '*'
						|| c == '<')
				{
					return true;
				}
			}
			return false;
		}

		private static int LastSeparatorIndex(string path)
		{
			// can be either a forward or back slash.
			int backslash = path.LastIndexOf('\\');
			int slash = path.LastIndexOf('/');

			// Whichever separator occurs last wins, so "a/b\c" splits at the backslash.
			if (backslash > slash)
			{
				slash = backslash;
			}
			return slash;
		}
		
		private static string GetDirectoryPart(string path)
		{
			// Examples: "/x" gives "/", "name" gives "", "C:\dir" keeps its separator as "C:\",
			// and "a/b/c" gives "a/b".
			int index = LastSeparatorIndex(path);
			if (index == 0)
			{
				return path.Substring(0,1);
			}
			else if (index == -1)
			{
				return "";
			}
			else if (index >1 && path[index - 1] == ':')
			{
				return path.Substring(0, index+1);
			}
			else
			{
				return path.Substring(0, index);
			}
		}
		
		private static string GetFileNamePart(string path)
		{
			// Returns the text after the last separator, or the whole path when there is none;
			// "dir/" gives "".
			int index = LastSeparatorIndex(path);
			if (index == -1)
			{
				return path;
			}
			return path.Substring(index + 1);
		}

	#region Event Firing Methods

		protected internal override void OnChannelEof(SshChannel channel)
		{
			// Clearing sessionOpen ends the DownloadFiles loop and stops ReadServerLine from
			// blocking.
			sessionOpen = false;
		}

		protected internal override void NotifyChannelClosed(SshChannel channel)
		{
			sessionOpen = false;
		}

		public override void OnCloseReceived(int code, string description)
		{
			if (events != null)
				events.FireConnected(code, description);
		}
		
		/* Fires when the connection status is changed. */
		public override void OnConnectionStatus(string connectionEvent, int statusCode, string description, string extra)
		{
			if (events != null)
				events.FireConnectionStatus(connectionEvent, statusCode, description);    
		}
		
		public override void OnDisconnectReceived(int code,
				string description)
		{
			if (events != null)
				events.FireDisconnected(code, description);
		}

		/* Fired when a file transfer ends. */
		public void RaiseEndTransfer(int direction, string localfile,
				string fileName, string remotepath)
		{
			// Direction is 0 for uploads and 1 for downloads throughout this class.
			if (events != null)
				events.FireEndTransfer(direction, localfile, fileName, 
						remotepath);
		}

		/* Fired when an error is encountered. */
		public override void OnError(int code,
				string description)
		{
			RaiseError(code, description, "", "", "");
		}

		/* Fired when an error is encountered. */
		public void RaiseError(int code,
				string description, string localfile, string fileName, string remotepath)
		{
			if (events != null)
				events.FireError(code, description, localfile, fileName,
						remotepath);
		}

		/* Fired when a file transfer starts. */
		public void RaiseStartTransfer(int direction, string localfile,
				string fileName, string remotepath, string[] permissions)
		{
			if (events != null)
				events.FireStartTransfer(direction, localfile, fileName,
						remotepath, permissions);
		}

		/* Fired every time a block of data is transferred. */
		public void RaiseTransfer(int direction, string localfile,
				string fileName, string remotepath, long bytesTransferred,
				int percentDone, byte[] text)
		{
			if (events != null)
				events.FireTransfer(direction, localfile, fileName,
						remotepath, bytesTransferred, percentDone, text);
		}

	#endregion

	#region Private Fields

		/// <summary>
		/// A single zero byte: the SCP acknowledgement, and on upload the marker that ends file
		/// data.
		/// </summary>
		private static byte[] nullByte = new byte[] {0};

	    /// <summary>
	    /// Separator of the local file system, used to build local paths and to check received
	    /// names.
	    /// </summary>
	    private static char localSeparator = LocalFileInfo.Separator;

		#endregion

	}
}

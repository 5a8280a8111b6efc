/*
 * Runs one SCP transfer over an SSH exec channel, either downloading (RetryCount 1) or uploading
 * (RetryCount 2). BuildCommand turns the remote path and options into the "scp -f" or "scp -t"
 * command that Open starts on the channel, and Process then drives Download or Upload. Both are
 * step machines kept in Step: when the channel is Active each call does one pass and returns,
 * otherwise the method loops until one of its exit checks fires. Incoming bytes reach OnData,
 * which writes file content to the current output during a download and otherwise buffers server
 * replies for ReadResponse and CheckResponse. Upload first flattens local files and directories
 * into a queue of TransferOptions, with paired entries marking entry into and exit from each
 * directory. Results go out through Session events tagged with RequestId.
 */
using System;
using System.IO;
using System.Collections;
using ScpIO;

// A single SCP operation.
namespace AeadCiphers
{

	class ScpCommand:Channel
	{
		/// <summary>
		/// Values held in Step. Download moves 0, 1, 2, 3, 4, 5 and back to 0 for each server
		/// record, and Upload moves 0, 1, 4, 5 for a file or 0, 1, 5 for a directory marker.
		/// </summary>
		public const int PhaseStart = 0,
		PhaseReadReply = 1,
		PhaseParseReply = 1,
		PhaseSetupLocal = 2,
		PhaseTransfer = 3,
		PhaseFinish = 4,
		PhaseDone = 5;

		private const char RemoteSeparator = '/';

		private bool overwrite = false;

		private bool recursive = false;

		private bool continueOnError = true;

		private bool preserveTimes = false;

		/// <summary>
		/// Upload calls Session.DoEvents packetBatchSize / 20 times after each file header, so the
		/// default of 20 gives one call.
		/// </summary>
		private int packetBatchSize = 20;

		private string commandText = "";

		private string remoteDirectory = "";

		private string remoteFileName = "";

		private string localPath = "";

		/// <summary>
		/// Octal mode string sent in C headers on upload; during a download it is overwritten by
		/// the mode each C header carries.
		/// </summary>
		private string filePermissions = "0600";

		/// <summary>
		/// Mode sent in D records on upload; during a download it takes the mode of the last D
		/// record received.
		/// </summary>
		private string directoryPermissions = "0700";

		private StreamAdapter outputStream = null;

		private StreamAdapter inputStream = null;

		/// <summary>
		/// Times in whole seconds: filled from a T record on download, or from the local file on
		/// upload.
		/// </summary>
		private int modifiedTime = 0,
		accessTime = 0;

		/// <summary>
		/// ownsOutput is set only when Download opened the local file itself, so a caller-supplied
		/// outputStream is flushed but never closed after each file. OnData writes file bytes only
		/// while receivingFile is true.
		/// </summary>
		private bool ownsOutput = false,
		receivingFile = false;

		/// <summary>
		/// fileSize stays -1 until a C header or queued entry supplies the size; bytesTransferred
		/// counts content bytes for the current file only.
		/// </summary>
		private long fileSize = -1,
		bytesTransferred = 0;

		/// <summary>
		/// Either the caller's outputStream or a file opened for the current C record; OnData
		/// writes to it under the Handle lock.
		/// </summary>
		private StreamAdapter currentOutput = null;

		private string currentLocalFile = "",
		currentFileName = "",
		currentRemoteDirectory = "",
		serverResponse = "";

		/// <summary>
		/// Null means no upload has been set up; Upload builds it on the first call, consumes it
		/// from the head and sets it back to null once the channel closes.
		/// </summary>
		private ObjectList uploadQueue = null;

		/// <summary>
		/// Filled by OnData with every byte that is not file content, and consumed by ReadResponse
		/// and CheckResponse.
		/// </summary>
		private ByteQueue2 responseBuffer = new ByteQueue2();

		/// <summary>
		/// Names of the D records entered so far during a download; each E record removes the last
		/// one.
		/// </summary>
		private ObjectList directoryStack = new ObjectList();

		/// <summary>
		/// A single zero byte, the SCP acknowledgement; ReadResponse treats a leading zero byte
		/// from the server the same way.
		/// </summary>
		private static byte[] okReply = new byte[1];

		private static char localSeparator = LocalFileInfo.SeparatorChar;


		public ScpCommand(string name):base(name)
		{
		}

		public void SetOverwriteExisting(bool value)
		{
			this.overwrite = value;
		}
		public void SetRecursive(bool value)
		{
			this.recursive = value;
		}
		public void SetContinueOnError(bool value)
		{
			this.continueOnError = value;
		}
		public void SetPreserveTimes(bool value)
		{
			this.preserveTimes = value;
		}
		public void SetPacketBatchSize(int value)
		{
			this.packetBatchSize = value;
		}
		public void SetCommandText(string value)
		{
			this.commandText = value;
		}

		public void SetRemoteDirectory(string value)
		{
			this.remoteDirectory = value;
		}
		public void SetRemoteFileName(string value)
		{
			this.remoteFileName = value;
		}
		public void SetLocalPath(string value)
		{
			this.localPath = value;
		}
		public void SetFilePermissions(string value)
		{
			this.filePermissions = value;
		}
		public void SetDirectoryPermissions(string value)
		{
			this.directoryPermissions = value;
		}
		public void SetOutputStream(StreamAdapter value)
		{
			this.outputStream = value;
		}
		public void SetInputStream(StreamAdapter value)
		{
			this.inputStream = value;
		}


		public bool GetOverwriteExisting()
		{
			return overwrite;
		}
		public bool GetRecursive()
		{
			return recursive;
		}
		public bool GetContinueOnError()
		{
			return continueOnError;
		}
		public bool GetPreserveTimes()
		{
			return preserveTimes;
		}
		public int GetPacketBatchSize()
		{
			return packetBatchSize;
		}
		public string GetCommandText()
		{
			return commandText;
		}
		public string GetModifiedTimeText()
		{
			return FormatTime(modifiedTime);
		}
		public string GetAccessTimeText()
		{
			return FormatTime(accessTime);
		}
		public string GetRemoteDirectory()
		{
			return remoteDirectory;
		}
		public string GetRemoteFileName()
		{
			return remoteFileName;
		}
		public string GetLocalPath()
		{
			return localPath;
		}
		public string GetFilePermissions()
		{
			return filePermissions;
		}
		public string GetDirectoryPermissions()
		{
			return directoryPermissions;
		}
		public StreamAdapter GetOutputStream()
		{
			return outputStream;
		}
		public StreamAdapter GetInputStream()
		{
			return inputStream;
		}


		/// <summary>
		/// Remote path is remoteDirectory plus separator plus remoteFileName, or just
		/// remoteFileName when the directory is empty. Example: a download with preserveTimes and
		/// recursive, directory "/data" and name "x" gives "scp -fpr /data/x"; an upload with
		/// neither option gives "scp -t /data/x".
		/// </summary>
		public void BuildCommand(bool download)
		{
			string remotePath = AppendSeparator(remoteDirectory, '/') + remoteFileName;
			string options = (download ? "-f" : "-t") + (preserveTimes ? "p" : "") + (recursive ? "r " : " ");
			// When uploading a local directory or a wildcard pattern, the server sink is started
			// on the parent directory, so "/data/x" becomes "/data/"; Upload targets the same
			// parent when it queues entries.
			if ((!download) && (inputStream == null))
			{
				if (HasWildcards(localPath) || (new LocalFileInfo(localPath)).IsDirectory()) // If local path is a directory...
				{
					remotePath = AppendSeparator(GetParentPath(remotePath), '/'); // Make remote path the parent folder.
				}
			}
			// Open sends this text, so BuildCommand must run before Open.
			commandText = "scp " + options + QuotePath(remotePath);
		}

		/// <summary>
		/// Returns every option to the values the field initializers give and replaces both buffers
		/// with new empty ones; uploadQueue is left as it is.
		/// </summary>
		public override void ResetState()
		{
			overwrite = false;
			recursive = false;
			continueOnError = true;
			preserveTimes = false;
			ownsOutput = receivingFile = false;
			packetBatchSize = 20;
			modifiedTime = accessTime = 0;
			fileSize = -1;
			bytesTransferred = 0;
			commandText = "";
			remoteDirectory = "";
			remoteFileName = "";
			localPath = "";

			currentLocalFile = "";
			currentFileName = "";
			currentRemoteDirectory = "";
			serverResponse = "";
			filePermissions = "0600";
			directoryPermissions = "0700";

			outputStream = null;
			inputStream = null;
			currentOutput = null;
			responseBuffer = new ByteQueue2();
			directoryStack = new ObjectList();
		}

		/// <summary>
		/// Copies options, paths and stream references, so both commands then share the same stream
		/// objects; progress fields are not copied. Passing anything other than an ScpCommand
		/// throws InvalidCastException at the first cast.
		/// </summary>
		public override void CopyFrom(Channel other)
		{
			overwrite = ((ScpCommand)other).overwrite;
			recursive = ((ScpCommand)other).recursive;
			continueOnError = ((ScpCommand)other).continueOnError;
			preserveTimes = ((ScpCommand)other).preserveTimes;
			packetBatchSize = ((ScpCommand)other).packetBatchSize;
			commandText = ((ScpCommand)other).commandText;
			remoteDirectory = ((ScpCommand)other).remoteDirectory;
			remoteFileName = ((ScpCommand)other).remoteFileName;
			localPath = ((ScpCommand)other).localPath;
			directoryPermissions = ((ScpCommand)other).directoryPermissions;
			filePermissions = ((ScpCommand)other).filePermissions;
			outputStream = ((ScpCommand)other).outputStream;
			inputStream = ((ScpCommand)other).inputStream;
			currentOutput = ((ScpCommand)other).currentOutput;
		}


		/// <summary>
		/// Does nothing unless the channel is Active; RetryCount picks the direction, and 0 means
		/// neither transfer is running.
		/// </summary>
		public override void Process()
		{
			if (Active)
			{

				if (RetryCount == 1)
				{
					Download();
				}
				else if (RetryCount == 2)
				{
					Upload();
				}
			}
		}
		/// <summary>
		/// Starts an SSH "exec" request carrying the current command text, so the remote scp
		/// process begins as soon as the channel opens.
		/// </summary>
		public override void Open(SshTransferClient client)
		{
			base.Open(client);
			Session.NotifyServiceRequest("SCP command: " + GetCommandText());
			client.StartChannelService(this, "exec", GetCommandText());
		}

		/// <summary>
		/// A transfer counts as multiple when it is recursive or the remote path has wildcards;
		/// multiple transfers report per-file problems as events and carry on instead of throwing.
		/// </summary>
		public string Download()
		{
			string remotePath = AppendSeparator(remoteDirectory, '/') + remoteFileName;
			bool isMultiple = recursive || HasWildcards(remotePath);
			// RetryCount 0 means this is the first call for this transfer, so state is set up and
			// a zero byte is sent, which in SCP tells the source side to start sending.
			if (RetryCount == 0) // Not already in execution. The rest is init code.
			{
				directoryStack.Clear();
				RetryCount = 1;
				LastError = null;
				if (Active)
				{
					// RequestId tags every event raised for this transfer and is what Download
					// returns.
					RequestId = Session.GetServerBanner();
				}
				Send(okReply); // Prime the socket
			}
			bool completed = false;
			EngineException error = null;
			// When Active, each call makes one pass and returns, leaving Process to call again;
			// otherwise this loop runs until a break.
			do
			{
				// Stop when the session has died, the channel is closed or the session is shutting
				// down.
				if (
					(Session != null && !Session.IsAlive())
					|| (IsClosed() || Session.IsClosing()))
				{
					break;
				}
				// After any error, send EOF and pump events until the server closes the channel,
				// then leave the loop.
				if (LastError != null)
				{
					SendEof();
					while (!(IsClosed()))
					{
						Session.DoEvents();
					}

					break;
				}
				try
				{

					// Read an entire response from the SCP server.
					int state = Step;
					// Each record from the server is a control line (T, E, D or C) or an error;
					// Step records how far the current record has been handled.
					switch (state)
					{
						case PhaseStart:
							// First, clear out the old file variable, just in case.
							ownsOutput = receivingFile = false;
							fileSize = -1;
							bytesTransferred = 0;
							currentLocalFile = currentFileName = currentRemoteDirectory = serverResponse = "";
							Step = 1;
							break;

						// Bare acknowledgements come back as an empty string.
						case 1:
							// We begin by reading a response from the server.
							try
							{
								serverResponse = ReadResponse(false);
							}
							catch (EngineException ex)
							{
								// This error means the destination was not a directory,
								//   but we don't need to worry, because we're creating the
								//   destination directory anyway in this case.  Since this is
								//   the case, ignore this error.
								if ((continueOnError & isMultiple) && ex.GetCode() == 1104)
								{
									if (Session != null)
									{
										Session.RaiseError(RequestId, ex.GetCode(), ex.GetMessageText());
									}
								}
								else
								{
									throw new EngineException(ex.GetCode(), ex.GetMessageText());
								}
							}

							// Nothing complete has arrived yet, or only an acknowledgement, so
							// stay in step 1 and read again on the next pass.
							if (BufferHelper.IsNullOrEmpty(serverResponse))
							{
								break;
							}

							// First see if we are simply a "sink".
							if (IsClosed())
							{
								// Attempt to close the session.
								try
								{
									ReadResponse(true);
									break;

								}
								catch (EngineException ex)
								{
									// This error means the destination was not a directory,
									//   but we don't need to worry, because we're creating the
									//   destination directory anyway in this case.  Since this is
									//   the case, ignore this error.
									if ((continueOnError & isMultiple) && ex.GetCode() == 1104)
									{
										Session.RaiseError(RequestId, ex.GetCode(), ex.GetMessageText());
									}
									else
									{
										throw new EngineException(ex.GetCode(), ex.GetMessageText());
									}
									break;

								}

							}
							else
							{
								Step = 2;
							}


							goto case 2;

						case 2:
							// We now have a valid determining character responce from the server.
							// Attempt to determine which type of response we have received.
							StringTokenizer tokenizer;
							string token;

							if (serverResponse.StartsWith(("T"), System.StringComparison.Ordinal))
							{
								// Timestamp response received.  We must acknowledge first.
								tokenizer = new StringTokenizer(BufferHelper.SubstringFrom(serverResponse, 1), " ", false);
								modifiedTime = 0;
								accessTime = 0;
								while (tokenizer.HasMoreTokens())
								{
									token = tokenizer.NextToken();
									if (token.Trim().Length != 0)
									{
										try
										{
											if (0 == modifiedTime)
											{
												modifiedTime = int.Parse(token);
											}
											else if (0 == accessTime)
											{
												accessTime = int.Parse(token);
											}
											else
											{
												break;
											}
										}
										catch (Exception)
										{
										} // Ignore values we can't parse.
									}
								}

								// Respond with okay to retain seamless SCP operation.
								Send(okReply);

								Step = PhaseStart;
								goto case PhaseStart;

							}
							else if (serverResponse.StartsWith(("E"), System.StringComparison.Ordinal))
							{
								// The paths are built before the last directory is removed from
								// the stack, so the event names the directory being left.
								currentRemoteDirectory = BuildPath(GetParentPath(remotePath), directoryStack, '/');
								currentLocalFile = BuildPath(localPath, directoryStack, localSeparator);

								// Raise the file callback event to signal the user that the operation is complete.

								Session.NotifyAuthResult(RequestId, 1,
									currentLocalFile, "", currentRemoteDirectory);

								// Assumes an earlier D record pushed a name for this E record.
								directoryStack.RemoveAt(directoryStack.Count - 1); // Go up one directory level.

								// Respond with okay to retain seamless SCP operation.
								Send(okReply);

								Step = PhaseStart;
								goto case PhaseStart;

							}
							// We have determined that we have
							// information regarding the file we will be downloading.
							string trimmed = serverResponse.Trim();
							int space = trimmed.IndexOf(' ');
							string mode = BufferHelper.SubstringRange(trimmed, 1, space); // Preceeds base-10 in hex.  "C0600"
							string rest = BufferHelper.SubstringFrom(trimmed, space + 1);
							space = rest.IndexOf(' ');
							long size = BufferHelper.ParseLong(BufferHelper.SubstringRange(rest, 0, space), 10);
							string entryName = BufferHelper.SubstringFrom(rest, space + 1);

							// Rejects empty names, "." and "..", and any name holding a separator,
							// so each D or C record adds exactly one level below the current
							// directory.
							if ((serverResponse.StartsWith(("D"), System.StringComparison.Ordinal)
								|| serverResponse.StartsWith(("C"), System.StringComparison.Ordinal))
								&& !IsEntryName(entryName))
							{
								throw new EngineException(1103, ("SCP protocol error. Invalid name: " + entryName));
							}

							// The name goes on the stack before the paths are built, so both paths
							// already point inside the new directory.
							if (serverResponse.StartsWith(("D"), System.StringComparison.Ordinal))
							{
								// In order to have a correct directory path, recurse into the directory,
								// acquiring the local OS slashes and the separator character.

								directoryStack.Add(entryName);
								currentRemoteDirectory = BuildPath(GetParentPath(remotePath), directoryStack, '/');
								currentLocalFile = BuildPath(localPath, directoryStack, localSeparator);
								directoryPermissions = mode;

								// Raise the folder callback event to signal the user that we are about to start downloading.

								Session.NotifyAuthList(RequestId, 1,
									currentLocalFile, "", currentRemoteDirectory,
									new string[] { mode });

								LocalFileInfo directory = new LocalFileInfo(currentLocalFile);

								// Attempt to create the directory.  If it already exists
								// the operation will fail as mkdir only creates 1 level.
								directory.CreateDirectory();
								// Note: Even if the mkdir failes we want to descend into the
								// directory so we can keep local files in "-f -p" operations. Files
								// will be checked for their existance independant of a parents existance.

								// Respond with okay to retain seamless SCP operation.
								Send(okReply);

								Step = PhaseStart;
								goto case PhaseStart;

							}
							else if (serverResponse.StartsWith(("C"), System.StringComparison.Ordinal))
							{
								currentRemoteDirectory = BuildPath(GetParentPath(remotePath), directoryStack, '/');
								currentFileName = entryName;
								bool isDirectoryTarget = false;
								// For a single file, localPath is used as the file name unless it
								// is an existing directory, in which case the file goes inside it
								// under the remote name.
								if (!isMultiple)
								{
									currentLocalFile = localPath;
									isDirectoryTarget = (new LocalFileInfo(currentLocalFile)).IsDirectory();
								}

								// If we are directory traversing.
								if (isMultiple | isDirectoryTarget)
								{
									// BuildPath ends with a separator, so the name is appended
									// directly.
									currentLocalFile = BuildPath(localPath, directoryStack, localSeparator) + currentFileName;
								}


								// Raise the inbound file event.

								Session.NotifyAuthList(RequestId, 1,
									currentLocalFile, currentFileName, currentRemoteDirectory,
									new string[] { mode });

								fileSize = size;
								filePermissions = mode;

							}
							else
							{
								// Can't identify packet.
								throw new EngineException(1103, ("SCP protocol error. " + BufferHelper.SubstringFrom(serverResponse, 1)));
							}

							// If the session is shutting down, stop before any local file is
							// opened.
							if (Session.IsClosing())
							{
								break;
							}

							Step = 3;
							goto case 3;

						case 3:
							// Determine whether we need to create the file, or if we are simply overwriting
							// an existing file.  If it exists, and 'overwrite' is not enabled, throw an
							// exception. Otherwise, create the local file.

							currentOutput = outputStream; // This way we don't have to check everywhere we use it.
							if (currentOutput == null)
							{

								LocalFileInfo localFile = new LocalFileInfo(currentLocalFile);
								if (!(overwrite) && localFile.Exists())
								{
									string existsMessage = "Cannot download file: LocalFile exists and Overwrite is set to false.";
									// For a multiple transfer the problem is only reported and
									// this file is skipped; for a single file it ends the transfer
									// through the catch below.
									if (isMultiple)
									{
										Session.RaiseError(RequestId, 1102, existsMessage);
									}
									else
									{
										throw new EngineException(1102, existsMessage);
									}

									// Replies to the server with a byte 1 warning line instead of
									// a zero byte, so the server skips this file and moves on to
									// its next record.
									SendError(existsMessage);
									Step = PhaseStart;
									goto case PhaseStart;

								}

								try
								{
									// Only opened here when no outputStream was supplied, and
									// ownsOutput then makes step 5 close it.
									currentOutput = new WriteFileStream(currentLocalFile, (!(overwrite)));
								}
								catch (IOException ex)
								{
									string createMessage = "Cannot create file: " + EngineException.GetDescription(ex);
									if (isMultiple)
									{
										Session.RaiseError(RequestId, 306, createMessage);
									}
									else
									{
										throw new EngineException(306, createMessage);
									}
									SendError(createMessage);
									Step = PhaseStart;
									goto case PhaseStart;

								}
								ownsOutput = true;
							}
							receivingFile = true; // If we enter this state, we must have a file opened.

							// Respond with okay to retain seamless SCP operation.
							Send(okReply);

							Step = 4;
							goto case 4;

						// OnData receives the file bytes during DoEvents and clears receivingFile
						// once fileSize bytes have arrived.
						case 4:

							// Just sit, and read until require state is met.
							Session.DoEvents();

							if (!Session.IsAlive())
							{
								throw new EngineException(1001, "Encountered error while waiting for packet: server disconnected.");
							}

							// Also finishes when OnData recorded a write error in LastError, so
							// the open file is still flushed and closed.
							if (!receivingFile || LastError != null)
							{
								// Finish the operation.
								Send(okReply);

								Session.NotifyAuthResult(RequestId, 1,
									currentLocalFile, currentFileName, currentRemoteDirectory);

								Step = 5;
							}
							break;

						default:
							break;
					}

				}
				catch (Exception ex)
				{
					// Any other exception is wrapped, so LastError always holds an EngineException
					// and the next pass sends EOF.
					if (ex is EngineException)
					{
						LastError = (EngineException)ex;
					}
					else
					{
						LastError = new EngineException(ex);
					}
					Session.RaiseError(RequestId, LastError.GetCode(), LastError.GetMessageText());

					Step = 5;

				}
				// Step 5 is the per-file cleanup, reached after a complete file or after any
				// error.
				if (Step == 5)
				{
					// OnData writes to currentOutput under the same lock, so the stream is not
					// closed in the middle of a write.
					lock (Handle)
					{
						if (currentOutput != null)
						{
							try
							{
								currentOutput.Flush();
							}
							catch (IOException) {}
							if (ownsOutput)
							{
								try
								{
									currentOutput.Close();
								}
								catch (IOException) {}
							}
							currentOutput = null;
						}
					}
					// Applies the modifiedTime from the last T record when preserveTimes is set;
					// access time is not applied.
					HandleFileTimes(currentLocalFile, false);

					Step = PhaseStart;
				}
			} while (!Active);


			completed = Active;
			error = LastError;
			if (IsClosed())
			{
				if ((outputStream != null) && Session!=null && 
					Session.IsConnected()) // need to close input file.
				{
					try
					{
						outputStream.Close();
					}
					catch (IOException) {}
				}

				// Back to 0 so Process stops calling Download and a later call starts from the
				// setup code again.
				RetryCount = PhaseStart;
				if (completed)
				{
					// A missing error is reported as code 0 with empty text.
					System.Int32 errorCode = (error!=null?error.GetCode():0); 
					string errorText = (error!=null?error.GetMessageText():"");
					Session.NotifyHostKey(RequestId,
						errorCode, 
						errorText, localPath, remoteFileName, remoteDirectory);
				}
				Reset();
			}

			// Otherwise, an error occurred.
			if (!completed && error!=null)
			{
				throw error;
			}

			return RequestId;
		}

		public string Upload()
		{
			// The queue is built once, on the first call; later calls only advance the step
			// machine.
			if (uploadQueue == null)
			{
				string remotePath = AppendSeparator(remoteDirectory, '/') + remoteFileName;
				bool isMultiple = false;
				RetryCount = 2;
				LastError = null;
				if (Active)
				{
					RequestId = Session.GetServerBanner();
				}

				uploadQueue = new ObjectList();
				if (inputStream != null)
				{
					// A caller-supplied stream becomes the only entry, and the number of bytes
					// available when the upload starts is sent as the file size.
					TransferOptions options = new TransferOptions();
					options.Input = inputStream;
					try
					{
						options.WindowSize = inputStream.Available();
					}
					catch (IOException) { }
					// Reads times from an empty path, so no local file is named for them.
					HandleFileTimes("", true);
					options.Prefix = "";
					options.Suffix = GetFileName(remotePath);
					options.Label = GetParentPath(remotePath);
					// Step 5 closes an entry's input only when IsLocal is true; every queued local
					// file sets it true.
					options.IsLocal = Session.IsConnected();
					uploadQueue.Add(options);
				}
				else
				{
					string directory = "";
					string pattern = "*";
					if (HasWildcards(localPath))
					{
						isMultiple = true;
						directory = GetParentPath(localPath);
						pattern = GetFileName(localPath);
					}
					else
					{
						LocalFileInfo localFile = new LocalFileInfo(localPath);
						if (localFile.IsDirectory())
						{
							isMultiple = true;
							directory = localPath;
						}
					}
					if (isMultiple)
					{
						// Multiple uploads are sent into the parent of the remote path, matching
						// the target BuildCommand chose.
						remotePath = GetParentPath(remotePath);
						QueueDirectory(pattern, directory, remotePath);
					}
					else
					{
						QueueFile(localPath, remotePath);
					}
				}
			}
			do
			{
				// An empty queue also happens when every local file failed to queue.
				if (uploadQueue.Count == 0 || Session.IsClosing())
				{
					break;
				}
				TransferOptions entry = (TransferOptions)uploadQueue[0];
				try
				{
					// Once an error is stored, each remaining entry is thrown, reported and
					// removed in turn until the queue empties and EOF is sent.
					if (LastError != null)
					{
						throw LastError;
					}

					int state = Step;
					switch (state)
					{
						case 0:
							// fileSize comes from the entry; for a directory marker it is not
							// used.
							fileSize = entry.WindowSize;
							bytesTransferred = 0;
							Step = 1;
							break;

						case 1:
							// Transmit the actual packet.
							if (entry.Description.Length > 0)
							{
								string command = "";
								if (entry.IsAutoFlush)
								{
									string[] modes = new string[]
									{
									directoryPermissions};
									Session.NotifyAuthList(RequestId, 0, entry.Prefix, "", entry.Suffix,
										modes);
									// Example: directoryPermissions "0700" and directory "sub"
									// give the record "D0700 0 sub" followed by a newline.
									command = "D" + modes[0] + " 0 " + QuotePath(entry.Description) + ProtocolConstants.Newline;
									Send(BufferHelper.ToBytes(command));
								}
								else
								{
									command = "E" + ProtocolConstants.Newline;
									Send(BufferHelper.ToBytes(command));
									Session.NotifyAuthResult(RequestId, 0, entry.Prefix, "", entry.Suffix);
								}
								Step = 5;
								break;
							}
							else
							{
								HandleFileTimes(entry.Prefix, true);
								string[] permissions = new string[]
								{
								filePermissions};

								Session.NotifyAuthList(RequestId, 0, entry.Prefix, entry.Suffix, entry.Label, permissions);

								// Example: modifiedTime 1000 sends "T1000 0 1000 0", because
								// access time is set equal to modified time when the local times
								// are read.
								if (preserveTimes)
								{
									string timeLine = ("T" + modifiedTime + " 0 " + accessTime + " 0\n");
									Send(BufferHelper.ToBytes(timeLine));

									string timeReply = ReadResponse(false);
									// An empty reply means the server sent a zero byte; anything
									// else is a line the server sent instead.
									if (!(BufferHelper.IsNullOrEmpty(timeReply)))
									{
										throw new EngineException(1103, "SCP protocol error. " + timeReply + ".");
									}
								}

								// Example: "C0600 2048 report.txt" followed by a newline announces
								// a 2048-byte file; exactly that many bytes must follow.
								string header = "C" + permissions[0] + " " + entry.WindowSize + " " + QuotePath(entry.Suffix) + ProtocolConstants.Newline;
								Send(BufferHelper.ToBytes(header));

								string headerReply = ReadResponse(false);
								if (!(BufferHelper.IsNullOrEmpty(headerReply)))
								{
									throw new EngineException(1103, "SCP protocol error. " + headerReply + ".");
								}

								// Example: a packetBatchSize of 100 gives five DoEvents calls, and
								// any value below 20 gives none.
								for (int i = 0; i < packetBatchSize / 20; i++)
								{
									Session.DoEvents();
								}
								Session.ResetIdleTimer(0);
								bytesTransferred = 0;
								Step = 4;
							}
							goto case 4;

						case 4:
							// the actual sending.

							if (!Session.IsAlive())
							{
								string message = "Encountered error while waiting for packet: server disconnected.";
								throw new EngineException(1001,message);
							}

							try
							{
								// Non-blocking check that turns an error reply the server sent
								// mid-transfer into an exception.
								CheckResponse();
							}
							catch (EngineException ex)
							{
								throw new EngineException(ex.GetCode(), ex.GetMessageText());
							}

							if (!(Session.IsClosing()))
							{
								// Each pass sends at most 1024 bytes, so in Active mode Process
								// must keep calling until the whole file has been sent.
								byte[] buffer = new byte[1024];
								int read = 0;
								try
								{
									// Reads in 1 KB chunks. A failed read ends the entry with an
									// error.
									read = entry.Input.Read(buffer, 0, buffer.Length);
								}
								catch (Exception) { throw; }
								if (read >= 0)
								{
									SendBytes(buffer, 0, read);
									Session.ResetIdleTimer(0);
									bytesTransferred += read;
									// True only when the running total lands exactly on a multiple
									// of 262144 (256 full 1024-byte reads); Process then re-enters
									// Upload while RetryCount is 2 and the channel is Active.
									if (bytesTransferred % 262144 == 0)
									{
										Process();
									}
									byte[] chunk = BufferHelper.CopyRange(buffer, 0, read);
									// Example: 512 of 2048 bytes gives 25; a zero file size
									// reports -1.
									int percent = fileSize != 0 ? (int)(((double)bytesTransferred / (double)fileSize) * 100) : -1;


									Session.RaiseTransfer(
										RequestId, 0,
										entry.Prefix, entry.Suffix,
										entry.Label,
										bytesTransferred, percent,
										chunk);

									// After the last content byte, a zero byte marks the end of
									// the file's content and ReadResponse waits for the server's
									// acknowledgement.
									if (Step == 4 && bytesTransferred >= fileSize)
									{
										Session.NotifyAuthResult(
											RequestId, 0, entry.Prefix, entry.Suffix, entry.Label);

										Send(okReply);
										ReadResponse(false);
										Step = 5;

									}
								}
							}
							break;

						default:
							break;
					}
				}
				catch (Exception ex)
				{
					if (ex is EngineException)
					{
						LastError = (EngineException)ex;
					}
					else
					{
						LastError = new EngineException(ex);
					}
					Session.RaiseError(RequestId, LastError.GetCode(), LastError.GetMessageText());
					Step = 5;

				}
				// Step 5 retires the head entry, whether it succeeded, was a directory marker or
				// failed.
				if (Step == 5)
				{
					try
					{
						if (entry.IsLocal)
						{
							entry.Input.Close();
						}
					}
					catch (IOException) {}
					uploadQueue.RemoveAt(0);

					// After the last entry, EOF lets the remote scp finish, and events are pumped
					// until the channel closes.
					if (uploadQueue.Count == 0)
					{
						SendEof();
						while (!(IsClosed()))
						{
							Session.DoEvents();
						}
					}
					Step = 0;
				}
			} while (!Active);

			bool completed = Active;
			EngineException error = LastError;
			if (IsClosed())
			{
				// Clearing RetryCount and uploadQueue means a later call builds a new queue from
				// the current options.
				RetryCount = PhaseStart;
				uploadQueue = null;
				if (completed)
				{
					System.Int32 errorCode = (error!=null?error.GetCode():0);
					string errorText = (error!=null?error.GetMessageText():"");
					Session.NotifyKeyOffer(RequestId, 
						errorCode,
						errorText, localPath, remoteFileName, remoteDirectory);
				}
				Reset();
			}

			// Otherwise, an error occurred.
			if (!completed && error!=null)
			{
				throw error;
			}

			return RequestId;
		}

		private void QueueDirectory(string pattern, string localDirectory, string remotePath)
		{
			// An empty directory, such as the parent of a bare "*.txt", means the current
			// directory.
			if (localDirectory.Equals(""))
			{
				localDirectory = ".";
			}

			LocalFileInfo directory = null;
			try
			{
				directory = new LocalFileInfo(localDirectory).GetAbsoluteFile();
			}
			catch (IOException ex)
			{
				string message = "Cannot open LocalFile: " + EngineException.GetDescription(ex);
				Session.RaiseError(RequestId, 303, message);
				return;
			}

			// A null listing ends the scan without any event.
			string[] names = directory.List();
			if (names == null)
			{
				return;
			}

			for (int i = 0; i < names.Length; i++)
			{
				string name = names[i];
				string localItem = AppendSeparator(localDirectory, localSeparator) + name;
				string remoteItem = AppendSeparator(remotePath, '/') + name;

				try
				{
					LocalFileInfo item = new LocalFileInfo(localItem);

					if (item.IsDirectory())
					{
						// Subdirectories are skipped unless recursive. Example: a subdirectory "a"
						// holding "x.txt" with pattern "*.txt" queues an opening marker for "a",
						// then "a/x.txt", then a closing marker for "a".
						if (recursive)
						{
							// Open a directory...
							TransferOptions marker = new TransferOptions();
							marker.Prefix = localItem;
							marker.Suffix = remoteItem;
							marker.Description = name;
							marker.IsAutoFlush = true;
							uploadQueue.Add(marker);

							QueueDirectory(pattern, localItem, remoteItem);

							// Close the directory...
							marker = new TransferOptions();
							marker.Prefix = localItem;
							marker.Suffix = remoteItem;
							marker.Description = name;
							marker.IsAutoFlush = false;
							uploadQueue.Add(marker);
						}
					}
					else if (FileMaskMatcher.Matches(name, pattern, !(localSeparator=='/'))) // If name matches pattern (case insensitive on Windows)...
					{
						QueueFile(localItem, remoteItem);
					}
				}
				catch (EngineException ex)
				{
					// Code 1001 ends the whole scan; any other error is reported and the next name
					// is tried.
					if (ex.GetCode() == 1001)
					{
						throw ex;
					}
					Session.RaiseError(RequestId, ex.GetCode(), ex.GetMessageText());
				}
			}
		}

		/// <summary>
		/// A missing or unreadable file is reported with code 305 or 303 and left out of the queue,
		/// so the upload goes on with the others.
		/// </summary>
		private void QueueFile(string localFile, string remotePath)
		{
			LocalFileInfo file = new LocalFileInfo(localFile);
			if (!(file.Exists()))
			{
				Session.RaiseError(RequestId, 305, "Could not open file \"" + localFile + "\".");
				return;
			}

			// Queue it up for sending.
			StreamAdapter input = null;
			try
			{
				input = new ReadOnlyFileStream(localFile);
			}
			catch (IOException ex)
			{
				string message = "Cannot open LocalFile: " + EngineException.GetDescription(ex);
				Session.RaiseError(RequestId, 303, message);
				return;
			}

			TransferOptions entry = new TransferOptions();
			entry.Input = input;
			entry.Prefix = localFile;
			entry.Suffix = GetFileName(remotePath);
			entry.Label = GetParentPath(remotePath);
			// The length is taken when the entry is queued, and this is the size announced in the
			// C header.
			entry.WindowSize = file.Length;
			entry.IsLocal = true;
			uploadQueue.Add(entry);
		}

		/// <summary>
		/// Builds a byte 1 warning line: the byte, the message, then a newline.
		/// </summary>
		private void SendError(string message)
		{
			ByteQueue2 packet = new ByteQueue2();
			packet.AppendByte(1);
			packet.AppendString(message);
			packet.Append(ProtocolConstants.NewlineBytes);
			Send(packet.ToArray());
		}

		/// <summary>
		/// Returns "" for a zero byte, throws 1104 for a line led by byte 1 or 1103 for byte 2, and
		/// otherwise returns the first complete line. With once set it makes a single pass and
		/// returns "" if nothing complete has arrived.
		/// </summary>
		private string ReadResponse(bool once)
		{
			string line = "";
			while (!(IsClosed()) | once)
			{
				lock (Handle)
				{
					// DoEvents lets OnData append newly received bytes to responseBuffer before it
					// is inspected.
					Session.DoEvents();
					if (responseBuffer.GetLength() > 0)
					{
						int end = -1;
						if (responseBuffer.ByteAt(0) == 0) // Okay.
						{
							responseBuffer.Remove(0, 1);
							break;
						}
						else if (responseBuffer.ByteAt(0) == 1 || responseBuffer.ByteAt(0) == 2) // Error.
						{
							end = responseBuffer.IndexOf(ProtocolConstants.NewlineBytes);
							// A line whose newline has not arrived yet is left in the buffer and
							// the loop tries again.
							if (end > 0)
							{
								// The message is the text between the leading byte and the
								// newline, and the whole line including the newline is removed.
								string message = BufferHelper.ToText(responseBuffer.Slice(1, end));
								int code = (responseBuffer.ByteAt(0) == 1)? 1104 : 1103;
								responseBuffer.Remove(0, end + 1);
								throw new EngineException(code, message);
							}
						}
						else // Don't know what to do with arbitrary line, so read it and continue.
						{
							end = responseBuffer.IndexOf(ProtocolConstants.NewlineBytes);
							if (end > 0)
							{
								line = BufferHelper.ToText(responseBuffer.Slice(0, end));
								responseBuffer.Remove(0, end + 1);
								break;
							}
						}
					}
				}
				if (once)
				{
					return line;
				}

				if (Session != null && !Session.IsAlive())
				{
					throw new EngineException(1001, "Encountered error while waiting for packet: server disconnected.");
				}
			}

			return line;
		}

		/// <summary>
		/// Non-blocking version of ReadResponse for use while a file is being sent: it handles at
		/// most one record, drops plain lines and throws on an error line.
		/// </summary>
		private void CheckResponse()
		{
			// This method checks for error messages to display.

			if (responseBuffer.GetLength() > 0)
			{
				int end = -1;
				if (responseBuffer.ByteAt(0) == 0) // Okay.
				{
					responseBuffer.Remove(0, 1);
				}
				else if (responseBuffer.ByteAt(0) == 1 || responseBuffer.ByteAt(0) == 2) // Error.
				{
					end = responseBuffer.IndexOf(ProtocolConstants.NewlineBytes);
					if (end > 0)
					{
						string message = BufferHelper.ToText(responseBuffer.Slice(1, end));
						int code = (responseBuffer.ByteAt(0) == 1) ? 1104 : 1103;
						responseBuffer.Remove(0, end + 1);
						throw new EngineException(code, message);
					}
				}
				else // Don't know what to do with arbitrary line, so read it.
				{
					end = responseBuffer.IndexOf(ProtocolConstants.NewlineBytes);
					if (end > 0)
					{
						responseBuffer.Remove(0, end + 1);
					}
				}
			}
		}

		/// <summary>
		/// With read true it loads modifiedTime and accessTime from path, or from the current time
		/// if path does not exist, and zero when preserveTimes is off; with read false it writes
		/// modifiedTime back to path.
		/// </summary>
		private void HandleFileTimes(string path, bool read)
		{
			// Change file time for the LocalFile if the appropriate option is set.
			if (read)
			{
				modifiedTime = accessTime = 0; // Start out at zero.

				if (preserveTimes)
				{
					if ((new LocalFileInfo(path)).Exists())
					{
						LocalFileInfo file = new LocalFileInfo(path);
						// LastModified is in milliseconds, so 5000 becomes 5 seconds.
						modifiedTime = (int)(file.LastModified() / 1000);

						// Don't change the last access time...
						accessTime = modifiedTime; // Set to same as modified.
					}
					else
					{
						modifiedTime = (int)((new DateFormatter()).GetTime() / 1000);

						accessTime = modifiedTime;
					}
				}
			}
			else
			{
				try
				{
					if (preserveTimes)
					{
						// Multiplying by 1000L keeps the product in a long; an int product would
						// overflow for any time above about 2.1 million seconds.
						long time = modifiedTime * 1000L;
						(new LocalFileInfo(path)).SetLastModified(time);
					}
				}
				catch (Exception)
				{
					// A failed time update is only reported; the transfer goes on.
					Session.RaiseError(RequestId, 1105, "Failed to set the file time.(file:" + path + ")");
				}
			}
		}

		public override void OnData(DataEventArgs e)
		{
			byte[] data = e.GetData();

			// Only a download that is receiving file content writes to the output; every other
			// non-empty chunk is treated as server replies.
			if (RetryCount == 1 && receivingFile) // Downloading...
			{
				try
				{
					// Write the data out as we read it.
					int count = (int)System.Math.Min(fileSize - bytesTransferred,data.Length);
					bytesTransferred += count;
					lock (Handle)
					{
						if (currentOutput != null)
						{
							currentOutput.Write(data, 0, count);
						}
					}

					data = BufferHelper.CopyRange(data, 0, count);

					// Call the next chunk callback.
					int percent = (fileSize!=0) ? (int)(((double)bytesTransferred / (double)fileSize) * 100) : -1;
					Session.RaiseTransfer(
						RequestId, 1,
						currentLocalFile, currentFileName,
						currentRemoteDirectory,
						bytesTransferred, percent,
						data);

					// Reaching the announced size ends the file, which lets Download's step 4 send
					// its acknowledgement.
					if (bytesTransferred >= fileSize)
					{
						receivingFile = false; // End of input reached.
					}
				}
				catch (IOException ex)
				{
					string message = "Cannot write LocalFile: " + EngineException.GetDescription(ex);
					Session.RaiseError(RequestId, 304, message);
					LastError = new EngineException(304, message);
					receivingFile = false;
				}
			}
			else if (data.Length != 0)
			{
				responseBuffer.Append(data);
			}
		}

		/// <summary>
		/// Converts seconds to milliseconds in a long before formatting.
		/// </summary>
		private string FormatTime(int seconds)
		{
			return (new DateFormatter(seconds * (long)1000)).Format("MM/dd/yyyy HH:mm:ss");
		}

		/// <summary>
		/// Example: base "/home/u", parts "a" and "b" and separator '/' give "/home/u/a/b/"; an
		/// empty base gives "a/b/". The result always ends with a separator when there is at least
		/// one part.
		/// </summary>
		private static string BuildPath(string basePath, ObjectList parts, char separator)
		{
			basePath = AppendSeparator(basePath, separator);
			for (int i = 0; i < parts.Count; i++)
			{
				basePath += (string)parts[i] + separator;
			}

			return basePath;
		}

		private static bool IsEntryName(string name)
		{
			return !BufferHelper.IsNullOrEmpty(name) && name != "." && name != ".."
				&& name.IndexOf(RemoteSeparator) < 0 && name.IndexOf(localSeparator) < 0;
		}

		/// <summary>
		/// Empty input stays empty, and a path already ending in either separator keeps it, so
		/// "dir" becomes "dir/" while "dir\" is unchanged.
		/// </summary>
		private static string AppendSeparator(string path, char separator)
		{
			if(BufferHelper.IsNullOrEmpty(path))
				return "";
			char last = path[path.Length - 1];
			if (last == localSeparator || last == RemoteSeparator)
			{
				return path;
			}
			return path + separator;
		}

		/// <summary>
		/// Example: "my file" becomes "\"my file\""; "plain" and a path that already has quotes at
		/// both ends are returned unchanged.
		/// </summary>
		private static string QuotePath(string path)
		{
			if(BufferHelper.IsNullOrEmpty(path))
			{
				return path;
			}
			if (path[0] == '\"' && path[path.Length - 1] == '\"')
			{
				return path;
			}
			if ((path.IndexOf(' ') < 0) && (path.IndexOf('\\') < 0))
			{
				return path;
			}
			return "\"" + path + "\"";
		}

		/// <summary>
		/// Treats '?', '*' and '&lt;' as wildcard characters.
		/// </summary>
		private static bool HasWildcards(string path)
		{
			// Returns true if the specified path is a file pattern that contains wildcards.
			for (int i = 0; i < path.Length; i++)
			{
				char c = path[i];
				if (c == '?' || c == '*' || c == '<')
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Returns the later of the last '/' and the last '\', or -1 when there is neither.
		/// </summary>
		private static int LastSeparatorIndex(string path)
		{
			// This method gets the last separator in the specified path.

			int backslash = path.LastIndexOf('\\');
			int index = path.LastIndexOf('/');
			if (backslash > index)
			{
				index = backslash;
			}
			
			return index;
		}

		/// <summary>
		/// Examples: "/a/b/c.txt" gives "/a/b", "/c.txt" gives "/", "C:\file" gives "C:\" because a
		/// separator right after a colon is kept, and "c.txt" gives "".
		/// </summary>
		private static string GetParentPath(string path)
		{
			int index = LastSeparatorIndex(path);
			if (index == 0)
			{
				return BufferHelper.SubstringRange(path, 0, 1);
			}
			if (index == -1)
			{
				return "";
			}
			if (index > 1 && path[index - 1] == ':')
			{
				return BufferHelper.SubstringRange(path, 0, index + 1);
			}
			return BufferHelper.SubstringRange(path, 0, index);
		}

		/// <summary>
		/// Example: "/a/b/c.txt" gives "c.txt"; a path with no separator is returned whole.
		/// </summary>
		private static string GetFileName(string path)
		{
			int index = LastSeparatorIndex(path);
			if (index == -1)
			{
				return path;
			}
			return BufferHelper.SubstringFrom(path, index + 1);
		}
	}
}

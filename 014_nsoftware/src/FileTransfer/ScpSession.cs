/*
 * Runs the SCP protocol over an SSH "exec" channel in both directions, with each pass moved
 * forward one step per call. BuildScpCommand builds the "scp -f" (download) or "scp -t" (upload)
 * command line, and StartAsync sends it as the exec request. Incoming channel data goes through
 * ProcessRequestAsync. During a download body it is written to the output file; otherwise it is
 * buffered in inputBuffer for ReadResponseAsync and CheckServerResponse to parse.
 * ReadFirstLineAsync drives downloads through ReceiveStepAsync, and ReadSecondLineAsync drives
 * uploads through a queue of items handled by SendStepAsync. Both use the inherited Attempts value
 * as a step counter and RetryCount to mark which pass is running, so FinalizeAsync can re-enter
 * the right driver.
 */
using System;
using System.Threading.Tasks;
using System.Globalization;
namespace FileTransfer {
	partial class ScpSession : UploadSession  {
		
		public const int StageStart = 0;
	
		public const int StageSend = 1;
	
		public const int StageAwaitAck = 1;
	
		public const int StageReceive = 2;
	
		public const int StageFinish = 3;
	
		public const int StageError = 4;
	
		public const int StageDone = 5;
	
		private const char RemoteSeparator = '/';
	
		//fields
		private bool overwrite = false;
		private bool recurse = false;
		private bool continueOnError = true;
		private bool preserveTimes = false;
		/// <summary>
		/// True only when this session opened the output file itself; cleanup closes the stream
		/// only in that case, so a caller-supplied fileStream is left open.
		/// </summary>
		private bool createdOutput = false;
		/// <summary>
		/// Set just before the "C" header is acknowledged; while it is true during a download pass,
		/// ProcessRequestAsync treats incoming bytes as file content instead of protocol text.
		/// </summary>
		private bool receivingData = false;
		/// <summary>
		/// SendStepAsync waits for data batchSize / 20 times after each file header, so the default
		/// of 20 gives one wait.
		/// </summary>
		private int batchSize = 20;
		/// <summary>
		/// Unix seconds: taken from a "T" line when downloading, or from the local file when
		/// uploading.
		/// </summary>
		private int modifiedTime = 0;
		private int accessTime = 0;
		/// <summary>
		/// -1 means no file is in progress; otherwise it holds the length from the "C" header or
		/// from the queued item.
		/// </summary>
		private long fileLength = -1;
		private long bytesTransferred = 0;
		private string command = "";
		private string remoteDirectory = "";
		private string remoteName = "";
		private string localPath = "";
		/// <summary>
		/// Octal mode string; each download "C" header replaces it, and each upload "C" header
		/// sends it.
		/// </summary>
		private string fileMode = "0600";
		private string dirMode = "0700";
		private string currentLocalPath = "";
		private string currentFileName = "";
		private string currentRemotePath = "";
		/// <summary>
		/// Header line read at Attempts 1 and kept so that Attempts 2 can parse it on the same call
		/// or a later one.
		/// </summary>
		private string response = "";
		/// <summary>
		/// Caller-supplied download target; when set, it is used instead of creating a file and is
		/// not closed by the per-file cleanup.
		/// </summary>
		private CertificateModel.LocalFileStream fileStream = null;
		/// <summary>
		/// Caller-supplied upload source; when set, it is sent as the only item, named after the
		/// remote path, and no local files are read.
		/// </summary>
		private CertificateModel.LocalFileStream memoryStream = null;
		private CertificateModel.LocalFileStream outputStream = null;
		/// <summary>
		/// Holds channel bytes that are not file content, until a status byte or a full line can be
		/// taken from its front.
		/// </summary>
		private ByteAccumulator inputBuffer = new ByteAccumulator();
		/// <summary>
		/// Names of directories opened by "D" and not yet closed by "E"; BuildPath joins them to
		/// form nested local and remote paths.
		/// </summary>
		private CertificateModel.AlgorithmList directoryStack = new CertificateModel.AlgorithmList();
		/// <summary>
		/// Null means the upload pass has not built its queue yet; ReadSecondLineAsync tests this
		/// to decide whether to build it.
		/// </summary>
		private CertificateModel.AlgorithmList uploadQueue = null;
		
		//constructors
		public ScpSession(string e) : base(e) {}
	
		public void SetOverwrite(bool e)
		{
			overwrite = e;
		}
	
		public void SetRecurse(bool e)
		{
			recurse = e;
		}
	
		public void SetContinueOnError(bool e)
		{
			continueOnError = e;
		}
	
		public void SetPreserveTimes(bool e)
		{
			preserveTimes = e;
		}
	
		public void SetBatchSize(int e)
		{
			batchSize = e;
		}
	
		public void SetCommand3(string e)
		{
			command = e;
		}
	
		public void SetRemoteDirectory(string e)
		{
			remoteDirectory = e;
		}
	
		public void SetRemoteName(string e)
		{
			remoteName = e;
		}
	
		public void SetLocalPath(string e)
		{
			localPath = e;
		}
	
		public void SetFileMode(string e)
		{
			fileMode = e;
		}
	
		public void SetDirMode(string e)
		{
			dirMode = e;
		}
	
		public void SetFileStream(CertificateModel.LocalFileStream e)
		{
			fileStream = e;
		}
	
		public void SetMemoryStream(CertificateModel.LocalFileStream e)
		{
			memoryStream = e;
		}
	
		public bool IsOverwrite()
		{
			return overwrite;
		}
	
		public bool IsRecurse()
		{
			return recurse;
		}
	
		public bool IsContinueOnError()
		{
			return continueOnError;
		}
	
		public bool IsPreserveTimes()
		{
			return preserveTimes;
		}
	
		public int GetBatchSize()
		{
			return batchSize;
		}
	
		public string GetCommand3()
		{
			return command;
		}
	
		public string FormatModifiedTime()
		{
			return FormatTime(modifiedTime);
		}
	
		public string FormatAccessTime()
		{
			return FormatTime(accessTime);
		}
	
		public string GetRemoteDirectory()
		{
			return remoteDirectory;
		}
	
		public string GetRemoteName()
		{
			return remoteName;
		}
	
		public string GetLocalPath()
		{
			return localPath;
		}
	
		public string GetFileMode()
		{
			return fileMode;
		}
	
		public string GetDirMode()
		{
			return dirMode;
		}
	
		public CertificateModel.LocalFileStream GetFileStream()
		{
			return fileStream;
		}
	
		public CertificateModel.LocalFileStream GetMemoryStream()
		{
			return memoryStream;
		}
	
		
		//methods
		public void BuildScpCommand(bool fromRemote)
		{
			// An empty directory adds no separator, so "docs" with "a.txt" gives "docs/a.txt", and
			// "" with "a.txt" gives "a.txt".
			string remote = AppendSeparator(remoteDirectory, '/') + remoteName;
			// -f asks the remote side to send and -t asks it to receive; "p" requests times and
			// "r" recursion. For example, a recursive download with preserved times gives "-fpr ".
			string options = (fromRemote ? "-f" : "-t") + (preserveTimes ? "p" : "") + (recurse ? "r " : " ");
			if (!fromRemote && memoryStream == null) {
				// When uploading a wildcard or a local directory, the target is cut to its
				// directory part with a trailing slash, so "docs/a.txt" becomes "docs/".
				if (HasWildcard(localPath) || new CertificateModel.FilePath(localPath).IsDirectory()) {
					remote = AppendSeparator(GetDirectoryPart(remote), '/');
				}								//remote target is a directory
			}
			// The remote path is quoted only when it contains a space or a backslash.
			command = "scp " + options + QuoteIfNeeded(remote);		//build CommandLine
		}
	
		/// <summary>
		/// Restores every option and per-transfer field to its initial value and replaces
		/// inputBuffer, which drops any bytes still buffered; uploadQueue is not reset here.
		/// </summary>
		public override void OnInitialize()
		{		//init
			overwrite = false;
			recurse = false;
			continueOnError = true;
			preserveTimes = false;
			createdOutput = false;
			receivingData = false;
			batchSize = 20;
			modifiedTime = 0;
			accessTime = 0;
			fileLength = -1;
			bytesTransferred = 0;
			command = "";
			remoteDirectory = "";
			remoteName = "";
			localPath = "";
			currentLocalPath = "";
			currentFileName = "";
			currentRemotePath = "";
			response = "";
			fileMode = "0600";
			dirMode = "0700";
			fileStream = null;
			memoryStream = null;
			outputStream = null;
			inputBuffer = new ByteAccumulator();
			directoryStack = new CertificateModel.AlgorithmList();
		}
	
		public async override System.Threading.Tasks.Task ProcessRequestAsync(Packet e)
		{
			byte[] data = e.ReadBlob();
			// Only a download pass (RetryCount 1) with a file body still expected treats the
			// packet as file data; all other packets go to inputBuffer for status parsing.
			if (RetryCount == 1 && receivingData) {				//copy file data
				System.IO.IOException writeError = null;
				try {							//file output
					// Caps the write at the bytes the file still needs; with fileLength 10, 8
					// already received and a 5-byte packet, count is 2, and only those 2 bytes are
					// written and reported.
					int count = (int)Math.Min(fileLength - bytesTransferred, data.Length);
					bytesTransferred += count;
					if (outputStream != null) {
						await outputStream.WriteAsync(data, 0, count).ConfigureAwait(false);
					}											//save it
					data = StringHelper.SubArray(data, 0, count);
					// Integer percent of the file received, for example 8 of 10 gives 80; a
					// zero-length file reports -1.
					int percent = fileLength != 0 ? (int)(((double)bytesTransferred / (double)fileLength) * 100) : -1;
					await Uploader.WriteRecordAsync(SessionLabel, 1, currentLocalPath, currentFileName, currentRemotePath, bytesTransferred, percent, data).ConfigureAwait(false);	//fire progress
					// Once the full length is reached, later packets (such as the remote side's
					// status byte) are buffered again instead of being written.
					if (bytesTransferred >= fileLength) {
						receivingData = false;
					}							//end of file
				} catch (System.IO.IOException ex) {
					writeError = ex;
				}
				// A write failure is reported as code 304 and stored in Status; the
				// ReadFirstLineAsync loop then sees Status and ends the pass.
				if (writeError != null) {
					string message = "Cannot write LocalFile: " + SshException.GetMessage(writeError);
					await Uploader.OpenSessionAsync(SessionLabel, 304, message).ConfigureAwait(false);
					Status = new SshException(304, message);
					receivingData = false;
				}
			} else if (data.Length > 0) {			//process data
				inputBuffer.Append(data);
			}
		}
	
		/// <summary>
		/// Copies the options, paths and stream references from another ScpSession; the cast throws
		/// if the argument is another session type. Per-file progress state is not copied.
		/// </summary>
		public override void OnChildAttached(UploadSession e)
		{					//clone
			overwrite = ((ScpSession)e).overwrite;
			recurse = ((ScpSession)e).recurse;
			continueOnError = ((ScpSession)e).continueOnError;
			preserveTimes = ((ScpSession)e).preserveTimes;
			batchSize = ((ScpSession)e).batchSize;
			command = ((ScpSession)e).command;
			remoteDirectory = ((ScpSession)e).remoteDirectory;
			remoteName = ((ScpSession)e).remoteName;
			localPath = ((ScpSession)e).localPath;
			dirMode = ((ScpSession)e).dirMode;
			fileMode = ((ScpSession)e).fileMode;
			fileStream = ((ScpSession)e).fileStream;
			memoryStream = ((ScpSession)e).memoryStream;
			outputStream = ((ScpSession)e).outputStream;
		}
	
		public async override System.Threading.Tasks.Task StartAsync(FileTransferClient e)
		{
			await base.StartAsync(e).ConfigureAwait(false);
			// BuildScpCommand must have run first; otherwise an empty command text is logged and
			// sent as the exec request.
			await Uploader.CloseAsync("SCP command: " + GetCommand3(), GetSessionCancellationToken()).ConfigureAwait(false);
			await e.SendChannelRequestAsync(this, "exec", GetCommand3()).ConfigureAwait(false);
		}
	
		/// <summary>
		/// Takes at most one status from inputBuffer without waiting. A 0 byte is OK and is
		/// removed. A 1 or 2 byte with a complete line throws 1104 or 1103. Any other complete line
		/// is discarded. An incomplete line stays buffered for the next call.
		/// </summary>
		private void CheckServerResponse()
		{
			if (inputBuffer.GetLength() > 0) {
				int end = -1;
				if (inputBuffer.ByteAt(0) == 0) {					//endresponse
					inputBuffer.Remove(0, 1);
					return;
				} else if (inputBuffer.ByteAt(0) == 1 || inputBuffer.ByteAt(0) == 2) {		//error response
					end = inputBuffer.IndexOf(RuntimeInfo.NewlineBytes);
					if (end > 0) {
						// The message is the text between the status byte and the newline.
						string message = StringHelper.GetString(inputBuffer.Slice(1, end));
						int code = inputBuffer.ByteAt(0) == 1 ? 1104 : 1103;
						inputBuffer.Remove(0, end + 1);
						throw new SshException(code, message);
					}
				} else {
					end = inputBuffer.IndexOf(RuntimeInfo.NewlineBytes);
					if (end > 0) {
						inputBuffer.Remove(0, end + 1);
					}
				}
			}
		}
	
		public async System.Threading.Tasks.Task<string> ReadFirstLineAsync()
		{
			string remote = AppendSeparator(remoteDirectory, '/') + remoteName;
			// Recursion or a wildcard means several files may arrive; this relaxes error handling
			// and always places files under localPath plus the directory stack.
			bool multiple = recurse || HasWildcard(remote);
			// RetryCount 0 marks the first call; setting it to 1 makes ProcessRequestAsync route
			// file bytes and lets FinalizeAsync re-enter this method.
			if (RetryCount == 0) {				//start of 1st pass
				directoryStack.Clear();
				RetryCount = 1;
				Status = null;
				if (Completed) {
					SessionLabel = Uploader.GetCurrentPath();
				}
				// The initial zero byte tells the remote scp source it may start sending headers.
				await WriteAllAsync(AckByte).ConfigureAwait(false);
			}
			do {
				// Stops on a lost connection, a disposed session or Uploader.IsOpen().
				if (Uploader != null && !Uploader.IsConnected() || (IsDisposed() || Uploader.IsOpen())) {
					break;
				}
				// An error already stored (for example a file write failure) ends the pass: EOF is
				// sent and the method waits until the session is disposed.
				if (Status != null) {						//report error
					await SendEofAsync().ConfigureAwait(false);
					while (!IsDisposed()) {
						await Uploader.WaitForDataAsync().ConfigureAwait(false);
					}
					break;
				}
				Exception failure = null;
				try {
					await ReceiveStepAsync(remote, multiple).ConfigureAwait(false);
				} catch (Exception ex) {
					failure = ex;
				}
				// Any exception from a step becomes Status, is reported, and forces the cleanup
				// step by setting Attempts to 5.
				if (failure != null) {				//fire error event
					if (failure is SshException) {
						Status = (SshException)failure;
					} else {
						Status = new SshException(failure);
					}
					await Uploader.OpenSessionAsync(SessionLabel, Status.GetCode(), Status.GetMessage()).ConfigureAwait(false);
					Attempts = 5;
				}
				// Flush errors are ignored. The stream is closed only if this session created it,
				// and the received modification time is applied before Attempts 0 makes the next
				// step clear per-file state.
				if (Attempts == 5) {				//cleanup
					if (outputStream != null) {
						try {
							await outputStream.FlushAsync().ConfigureAwait(false);
						} catch (System.IO.IOException) {
						}
						if (createdOutput) {
							try {
								outputStream.Close();
							} catch (System.IO.IOException) {
							}
						}
						outputStream = null;
					}
					await SetFileTimeAsync(currentLocalPath, false).ConfigureAwait(false);
					Attempts = 0;
				}
			} while (!Completed);
			bool completed = Completed;
			SshException error = Status;
			// After disposal, RetryCount 0 lets a later call start a new pass. The result is
			// reported with code 0 and empty text when there was no error, and Reset() runs last.
			if (IsDisposed()) {					//cleanup
				if (fileStream != null && Uploader != null && Uploader.IsReady()) {
					try {
						fileStream.Close();
					} catch (System.IO.IOException) {
					}
				}
				RetryCount = 0;
				if (completed) {
					int code = error != null ? error.GetCode() : 0;
					string text = error != null ? error.GetMessage() : "";
					await Uploader.FireDownloadCompleteAsync(SessionLabel, code, text, localPath, remoteName, remoteDirectory, GetSessionCancellationToken()).ConfigureAwait(false);
				}				//fire status event
				Reset();
			}
			// An error is thrown only when the pass ended without Completed; otherwise the label
			// is returned.
			if (!completed) {							//reporting error
				if (error != null) {
					throw error;
				}
			}
			return SessionLabel;
		}
	
		/// <summary>
		/// Runs one step of the download state machine per call. Attempts 0 resets per-file state,
		/// 1 reads a header, 2 parses it, 3 opens the output, 4 waits for the body and acknowledges
		/// it, and 5 is left to the caller's cleanup.
		/// </summary>
		private async System.Threading.Tasks.Task ReceiveStepAsync(string remote, bool multiple)
		{
			if (Attempts == 0) {
				ResetReceiveState();
				return;
			}
			if (Attempts == 1) {		//read response for "T", "E", "D" or "C"
				SshException readError = null;
				try {
					response = await ReadResponseAsync(false).ConfigureAwait(false);
				} catch (SshException ex) {
					readError = ex;
				}
				if (readError != null) {
					// A 1104 warning (status byte 1) is only reported, and the pass goes on, when
					// continueOnError is set and several files are expected; every other read
					// error is rethrown.
					if ((continueOnError & multiple) && readError.GetCode() == 1104) {
						if (Uploader != null) {
							await Uploader.OpenSessionAsync(SessionLabel, readError.GetCode(), readError.GetMessage()).ConfigureAwait(false);
						}
					} else {
						throw new SshException(readError.GetCode(), readError.GetMessage());
					}
				}
				// An empty response (a bare OK byte or no complete line yet) keeps Attempts at 1
				// so the read is retried.
				if (StringHelper.IsEmpty(response)) {
					return;
				}
				// After disposal, one more read is made in singleLine mode, which checks the
				// buffer once, and any header just read is not processed.
				if (IsDisposed()) {
					readError = null;
					try {
						await ReadResponseAsync(true).ConfigureAwait(false);
					} catch (SshException ex) {
						readError = ex;
					}
					if (readError != null) {
						if ((continueOnError & multiple) && readError.GetCode() == 1104) {
							await Uploader.OpenSessionAsync(SessionLabel, readError.GetCode(), readError.GetMessage()).ConfigureAwait(false);
						} else {
							throw new SshException(readError.GetCode(), readError.GetMessage());
						}
					}
					return;
				}
				Attempts = 2;
			}
			if (Attempts == 2) {
				// Parses "T<mtime> 0 <atime> 0". For "T100 0 200 0", modifiedTime becomes 100, the
				// first "0" sets accessTime to 0, "200" then sets accessTime to 200, and the last
				// "0" ends the loop. Tokens that are not numbers are skipped, and the times are
				// kept for the next "C" header.
				if (response.StartsWith("T", StringComparison.Ordinal)) {
					CertificateModel.StringTokenizer tokens = new CertificateModel.StringTokenizer(StringHelper.SubstringFrom(response, 1), " ", false);
					modifiedTime = accessTime = 0;
					while (tokens.HasMoreTokens()) {
						string token = tokens.NextToken();
						if (token.Trim().Length == 0) {
							continue;
						}
						try {
							if (modifiedTime == 0) {
								modifiedTime = int.Parse(token);
							} else if (accessTime == 0) {
								accessTime = int.Parse(token);
							} else {
								break;
							}
						} catch (Exception) {
						}
					}
					await WriteAllAsync(AckByte).ConfigureAwait(false);
					ResetReceiveState();
					return;
				}
				if (response.StartsWith("E", StringComparison.Ordinal)) {
					// The paths are built before the pop, so the end event names the directory
					// being closed.
					currentRemotePath = BuildPath(GetDirectoryPart(remote), directoryStack, '/');
					currentLocalPath = BuildPath(localPath, directoryStack, LocalSeparator);
					await Uploader.FireEndTransferAsync(SessionLabel, 1, currentLocalPath, "", currentRemotePath, GetSessionCancellationToken()).ConfigureAwait(false);
					directoryStack.RemoveAt(directoryStack.Count - 1);
					await WriteAllAsync(AckByte).ConfigureAwait(false);
					ResetReceiveState();
					return;
				}
				// Splits "C0644 12 a.txt" (or the "D" form) into mode "0644", length 12 and name
				// "a.txt"; the name keeps everything after the second space.
				string line = response.Trim();
				int space = line.IndexOf(' ');
				string mode = StringHelper.SubstringRange(line, 1, space);
				line = StringHelper.SubstringFrom(line, space + 1);
				space = line.IndexOf(' ');
				long length = StringHelper.ParseLong(StringHelper.SubstringRange(line, 0, space), 10);
				string name = StringHelper.SubstringFrom(line, space + 1);
				if (response.StartsWith("D", StringComparison.Ordinal)) {
					// Empty names, "." and "..", and names containing either separator are
					// rejected, so each entry adds exactly one path component under the current
					// local directory.
					if (!IsPlainEntryName(name)) {
						throw new SshException(1103, "SCP protocol error. Invalid directory name: " + name);
					}
					directoryStack.Add(name);
					currentRemotePath = BuildPath(GetDirectoryPart(remote), directoryStack, '/');
					currentLocalPath = BuildPath(localPath, directoryStack, LocalSeparator);
					dirMode = mode;
					await Uploader.FireStartTransferAsync(SessionLabel, 1, currentLocalPath, "", currentRemotePath, new string[1] {
						mode
					}, GetSessionCancellationToken()).ConfigureAwait(false);
					// The local directory is created before the acknowledgement, so the files that
					// follow have a place to go.
					new CertificateModel.FilePath(currentLocalPath).MakeDirectories();
					await WriteAllAsync(AckByte).ConfigureAwait(false);
					ResetReceiveState();
					return;
				} else if (response.StartsWith("C", StringComparison.Ordinal)) {
					currentRemotePath = BuildPath(GetDirectoryPart(remote), directoryStack, '/');
					currentFileName = name;
					bool isDirectory = false;
					// For a single file, localPath is used as the file name unless it is an
					// existing directory. Multiple files always go under localPath plus the stack;
					// with "/" as separator, "out", [sub] and "a.txt" give "out/sub/a.txt".
					if (!multiple) {
						currentLocalPath = localPath;
						isDirectory = new CertificateModel.FilePath(currentLocalPath).IsDirectory();
					}						//local target is a directory?
					if (multiple | isDirectory) {
						if (!IsPlainEntryName(currentFileName)) {
							throw new SshException(1103, "SCP protocol error. Invalid file name: " + currentFileName);
						}
						currentLocalPath = BuildPath(localPath, directoryStack, LocalSeparator) + currentFileName;
					}
					await Uploader.FireStartTransferAsync(SessionLabel, 1, currentLocalPath, currentFileName, currentRemotePath, new string[1] {
						mode
					}, GetSessionCancellationToken()).ConfigureAwait(false);
					fileLength = length;
					fileMode = mode;
				} else {
					throw new SshException(1103, "SCP protocol error. " + StringHelper.SubstringFrom(response, 1));
				}
				// Leaves Attempts at 2, so the same header is parsed again on the next call.
				if (Uploader.IsOpen()) {
					return;
				}
				Attempts = 3;
			}
			if (Attempts == 3) {		//open output file
				// A caller-supplied fileStream takes precedence over creating a local file.
				outputStream = fileStream;
				if (outputStream == null) {
					CertificateModel.FilePath target = new CertificateModel.FilePath(currentLocalPath);
					// When several files are expected, an existing file is reported as 1102 and
					// refused with an error status line, so the remote side skips it; for a single
					// file, the error is thrown instead.
					if (!overwrite && target.Exists()) {		//if exists but overwrite=false
						string message = "Cannot download file: LocalFile exists and Overwrite is set to false.";
						if (multiple) {
							await Uploader.OpenSessionAsync(SessionLabel, 1102, message).ConfigureAwait(false);
						} else {
							throw new SshException(1102, message);
						}
						await SendErrorAsync(message).ConfigureAwait(false);
						ResetReceiveState();
						return;
					}
					System.IO.IOException createError = null;
					try {
						outputStream = new CertificateModel.LocalFileWriter(currentLocalPath, !overwrite);
					} catch (System.IO.IOException ex) {
						createError = ex;
					}
					if (createError != null) {
						string message = "Cannot create file: " + SshException.GetMessage(createError);
						if (multiple) {
							await Uploader.OpenSessionAsync(SessionLabel, 306, message).ConfigureAwait(false);
						} else {
							throw new SshException(306, message);
						}
						await SendErrorAsync(message).ConfigureAwait(false);
						ResetReceiveState();
						return;
					}
					createdOutput = true;
				}
				// Set before the acknowledgement so that body bytes arriving right after it are
				// written to the file.
				receivingData = true;
				await WriteAllAsync(AckByte).ConfigureAwait(false);
				Attempts = 4;
			}
			if (Attempts == 4) {		//read file, then acknowledge
				await Uploader.WaitForDataAsync().ConfigureAwait(false);
				if (!Uploader.IsConnected()) {
					throw new SshException(1001, "Encountered error while waiting for packet: server disconnected.");
				}
				// Returns while the body is still incomplete and no write error is stored; the
				// next call waits again.
				if (receivingData && Status == null) {
					return;
				}
				await WriteAllAsync(AckByte).ConfigureAwait(false);
				await Uploader.FireEndTransferAsync(SessionLabel, 1, currentLocalPath, currentFileName, currentRemotePath, GetSessionCancellationToken()).ConfigureAwait(false);
				Attempts = 5;
			}
		}
	
		/// <summary>
		/// Clears per-file state and points the state machine at the next header. The stream, the
		/// stored times and the directory stack are left as they are.
		/// </summary>
		private void ResetReceiveState()
		{
			createdOutput = false;
			receivingData = false;
			fileLength = -1;
			bytesTransferred = 0;
			currentLocalPath = "";
			currentFileName = "";
			currentRemotePath = "";
			response = "";
			Attempts = 1;
		}
	
		public async System.Threading.Tasks.Task<string> ReadSecondLineAsync()
		{
			// Only the first call builds the queue; later calls resume sending the head item.
			if (uploadQueue == null) {
				string remote = AppendSeparator(remoteDirectory, '/') + remoteName;
				bool isWildCard = false;
				// RetryCount 2 marks the upload pass for FinalizeAsync.
				RetryCount = 2;
				Status = null;
				if (Completed) {
					SessionLabel = Uploader.GetCurrentPath();
				}
				uploadQueue = new CertificateModel.AlgorithmList();
				if (memoryStream != null) {
					RunOptions item = new RunOptions();
					item.Channel = memoryStream;
					try {
						// If the length cannot be read, BytesSent stays at its default.
						item.BytesSent = memoryStream.GetLength();
					} catch (System.IO.IOException) {
					}
					await SetFileTimeAsync("", true).ConfigureAwait(false);
					item.Host = "";
					item.Shell = GetFileNamePart(remote);
					item.Command = GetDirectoryPart(remote);
					// IsEnabled decides whether cleanup closes the item's stream after sending.
					item.IsEnabled = Uploader.IsReady();
					uploadQueue.Add(item);
				} else {
					string directory = "";
					string mask = "*";
					if (HasWildcard(localPath)) {
						isWildCard = true;
						directory = GetDirectoryPart(localPath);
						mask = GetFileNamePart(localPath);
					} else if (new CertificateModel.FilePath(localPath).IsDirectory()) {
						isWildCard = true;
						directory = localPath;
					}						//path is a directory?
					if (isWildCard) {
						remote = GetDirectoryPart(remote);
						await QueueDirectoryAsync(mask, directory, remote).ConfigureAwait(false);
					} else {
						await QueueLocalFileAsync(localPath, remote).ConfigureAwait(false);
					}
				}
			}
			do {
				// Each pass through the loop works on the head item until it reaches Attempts 5.
				if (uploadQueue.Count == 0 || Uploader.IsOpen()) {
					break;
				}
				RunOptions current = (RunOptions)uploadQueue[0];
				Exception failure = null;
				try {
					await SendStepAsync(current).ConfigureAwait(false);
				} catch (Exception ex) {
					failure = ex;
				}
				if (failure != null) {						//fire error event
					if (failure is SshException) {
						Status = (SshException)failure;
					} else {
						Status = new SshException(failure);
					}
					await Uploader.OpenSessionAsync(SessionLabel, Status.GetCode(), Status.GetMessage()).ConfigureAwait(false);
					Attempts = 5;
				}
				// The item is dequeued after its stream is closed (when flagged). After the last
				// item, EOF is sent and the method waits for disposal, and Attempts 0 reloads
				// state for the next item.
				if (Attempts == 5) {					//cleanup
					if (current.IsEnabled) {
						try {
							current.Channel.Close();
						} catch (System.IO.IOException) {
						}
					}
					uploadQueue.RemoveAt(0);
					if (uploadQueue.Count == 0) {
						await SendEofAsync().ConfigureAwait(false);
						while (!IsDisposed()) {
							await Uploader.WaitForDataAsync().ConfigureAwait(false);
						}
					}
					Attempts = 0;
				}
			} while (!Completed);
			bool completed = Completed;
			SshException error = Status;
			// RetryCount 0 and a null queue let a later call start a new upload pass; the result
			// goes to Uploader.SendSymlinkRequest with code 0 and empty text when there was no
			// error.
			if (IsDisposed()) {					//cleanup
				RetryCount = 0;
				uploadQueue = null;
				if (completed) {
					int code = error != null ? error.GetCode() : 0;
					string text = error != null ? error.GetMessage() : "";
					await Uploader.SendSymlinkRequest(SessionLabel, code, text, localPath, remoteName, remoteDirectory, GetSessionCancellationToken()).ConfigureAwait(false);
				}				//fire status event
				Reset();
			}
			if (!completed) {							//reporting error
				if (error != null) {
					throw error;
				}
			}
			return SessionLabel;
		}
	
		/// <summary>
		/// Runs one step of the upload state machine for a queued item. A stored Status is thrown
		/// first, so an error detected elsewhere ends the item.
		/// </summary>
		private async System.Threading.Tasks.Task SendStepAsync(RunOptions item)
		{
			if (Status != null) {
				throw Status;
			}
			if (Attempts == 0) {
				fileLength = item.BytesSent;
				bytesTransferred = 0;
				Attempts = 1;
				return;
			}
			if (Attempts == 1) {			//send command C|D [T] <want>
				// Directory items send "D0700 0 sub" when entering (ShowOutput true) or "E" when
				// leaving. They go straight to Attempts 5 without reading a reply.
				if (item.WorkingDirectory.Length > 0) {
					string line = "";
					if (item.ShowOutput) {			//directory
						string[] modes = new string[] {
							dirMode
						};
						await Uploader.FireStartTransferAsync(SessionLabel, 0, item.Host, "", item.Shell, modes, GetSessionCancellationToken()).ConfigureAwait(false);
						line = "D" + modes[0] + " 0 " + QuoteIfNeeded(item.WorkingDirectory) + RuntimeInfo.Newline;
						await WriteAllAsync(StringHelper.ToBytes(line)).ConfigureAwait(false);
					} else {							//end of directory
						line = "E" + RuntimeInfo.Newline;
						await WriteAllAsync(StringHelper.ToBytes(line)).ConfigureAwait(false);
						await Uploader.FireEndTransferAsync(SessionLabel, 0, item.Host, "", item.Shell, GetSessionCancellationToken()).ConfigureAwait(false);
					}
					Attempts = 5;
					return;
				}
				await SetFileTimeAsync(item.Host, true).ConfigureAwait(false);	//read file time 
				string[] fileModes = new string[] {
					fileMode
				};
				await Uploader.FireStartTransferAsync(SessionLabel, 0, item.Host, item.Shell, item.Command, fileModes, GetSessionCancellationToken()).ConfigureAwait(false);
				// With preserved times, a line such as "T100 0 100 0" is sent first, and anything
				// but a bare OK reply is a protocol error.
				if (preserveTimes) {
					string times = "T" + modifiedTime + " 0 " + accessTime + " 0\n";
					await WriteAllAsync(StringHelper.ToBytes(times)).ConfigureAwait(false);
					string timesReply = await ReadResponseAsync(false).ConfigureAwait(false);
					if (!StringHelper.IsEmpty(timesReply)) {
						throw new SshException(1103, "SCP protocol error. " + timesReply + ".");
					}
				}						//do we preserve file times?
				// For example, "C0600 12 a.txt" announces a 12-byte file; the remote side must
				// answer with a bare OK before any bytes are sent.
				string header = "C" + fileModes[0] + " " + item.BytesSent + " " + QuoteIfNeeded(item.Shell) + RuntimeInfo.Newline;
				await WriteAllAsync(StringHelper.ToBytes(header)).ConfigureAwait(false);
				string headerReply = await ReadResponseAsync(false).ConfigureAwait(false);
				if (!StringHelper.IsEmpty(headerReply)) {
					throw new SshException(1103, "SCP protocol error. " + headerReply + ".");
				}
				// Integer division: a batchSize of 20 waits once, 19 waits zero times, and 60
				// waits three times.
				for (int i = 0; i < batchSize / 20; i++) {		//pause
					await Uploader.WaitForDataAsync().ConfigureAwait(false);
				}
				Uploader.ResetIdleTimer(0);
				bytesTransferred = 0;						//reset file trans bytes
				Attempts = 4;
			}
			// Each call sends at most 1024 bytes, so a file is streamed across many calls.
			if (Attempts == 4) {
				if (!Uploader.IsConnected()) {
					string message = "Encountered error while waiting for packet: server disconnected.";
					throw new SshException(1001, message);
				}						//ran into server problem
				try {
					// Catches an error status sent by the remote side while data is flowing,
					// before more bytes are sent.
					CheckServerResponse();				//check for I/O
				} catch (SshException ex) {
					throw new SshException(ex.GetCode(), ex.GetMessage());
				}											//server error related to scp protocol?
				if (Uploader.IsOpen()) {
					return;
				}
				byte[] buffer = new byte[1024];
				int read = 0;
				try {
					read = await item.Channel.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
				} catch (Exception) {
					throw;
				}
				if (read < 0) {
					return;
				}						//error reading file?
				await WriteAsync(buffer, 0, read).ConfigureAwait(false);
				Uploader.ResetIdleTimer(0);
				bytesTransferred += read;			//tally bytes
				// Only when the running total is an exact multiple of 262144 (for example after
				// 256 full 1024-byte reads) is FinalizeAsync called.
				if (bytesTransferred % 262144 == 0) {
					await FinalizeAsync().ConfigureAwait(false);
				}
				byte[] chunk = StringHelper.SubArray(buffer, 0, read);
				// For example, 512 of 2048 bytes gives 25; a zero-length file reports -1.
				int percent = fileLength != 0 ? (int)((double)bytesTransferred / (double)fileLength * 100) : -1;
				await Uploader.WriteRecordAsync(SessionLabel, 0, item.Host, item.Shell, item.Command, bytesTransferred, percent, chunk).ConfigureAwait(false);
				// When the full length has been sent, the end event fires, a zero byte closes the
				// file, and the remote status is read.
				if (bytesTransferred < fileLength) {
					return;
				}
				await Uploader.FireEndTransferAsync(SessionLabel, 0, item.Host, item.Shell, item.Command, GetSessionCancellationToken()).ConfigureAwait(false);
				await WriteAllAsync(AckByte).ConfigureAwait(false);
				await ReadResponseAsync(false).ConfigureAwait(false);
				Attempts = 5;
			}
		}
	
		/// <summary>
		/// Resumes the driver for whichever pass RetryCount marks, and only once Completed is set.
		/// </summary>
		public async override System.Threading.Tasks.Task FinalizeAsync()
		{
			if (Completed) {
				if (RetryCount == 1) {
					await ReadFirstLineAsync().ConfigureAwait(false);
				} else if (RetryCount == 2) {
					await ReadSecondLineAsync().ConfigureAwait(false);
				}
			}
		}
	
		/// <summary>
		/// With readTimes true, it loads times for an upload. Milliseconds become seconds (1234567
		/// ms gives 1234), access time copies modification time, and a missing file uses the
		/// current time.
		/// </summary>
		async System.Threading.Tasks.Task SetFileTimeAsync(string path, bool readTimes)
		{
			if (readTimes) {
				accessTime = modifiedTime = 0;
				if (preserveTimes) {
					if (new CertificateModel.FilePath(path).Exists()) {
						CertificateModel.FilePath file = new CertificateModel.FilePath(path);
						modifiedTime = (int)(file.LastModified() / 1000);
						accessTime = modifiedTime;
					} else {
						modifiedTime = (int)(new ChunkInfo().GetTime() / 1000);
						accessTime = modifiedTime;
					}			//set to current
				}
				return;
			}
			bool failed = false;
			try {
				if (preserveTimes) {
					// The cast to long before multiplying keeps large second counts from
					// overflowing int; only the modification time is applied.
					long time = modifiedTime * (long)1000;
					new CertificateModel.FilePath(path).SetLastModified(time);
				}						//set file time
			} catch (Exception) {
				failed = true;
			}
			// Failing to set the time is reported as 1105 and does not stop the transfer.
			if (failed) {
				await Uploader.OpenSessionAsync(SessionLabel, 1105, "Failed to set the file time.(file:" + path + ")").ConfigureAwait(false);
			}
		}
	
		/// <summary>
		/// Adds upload items for one local directory. With recursion, each subdirectory adds a "D"
		/// marker, then its own items, then an "E" marker; a directory "b" holding "x.txt" gives [D
		/// b, x.txt, E b].
		/// </summary>
		private async System.Threading.Tasks.Task QueueDirectoryAsync(string mask, string localDir, string remoteDir)
		{
			if (localDir.Equals("")) {
				localDir = ".";
			}
			CertificateModel.FilePath directory = null;
			System.IO.IOException openError = null;
			try {
				// The absolute path is used only for listing; the queued paths keep the form of
				// localDir.
				directory = new CertificateModel.FilePath(localDir).GetAbsoluteFilePath();
			} catch (System.IO.IOException ex) {
				openError = ex;
			}
			if (openError != null) {
				string message = "Cannot open LocalFile: " + SshException.GetMessage(openError);
				await Uploader.OpenSessionAsync(SessionLabel, 303, message).ConfigureAwait(false);
				return;
			}
			string[] names = directory.List();
			if (names != null) {
				for (int k = 0; k < names.Length; k++) {
					string name = names[k];							//filename (no path)
					string local = AppendSeparator(localDir, LocalSeparator) + name;				//localpath
					string remote = AppendSeparator(remoteDir, '/') + name;				//remotepath
					SshException itemError = null;
					try {
						if (new CertificateModel.FilePath(local).IsDirectory()) {
							if (recurse) {
								RunOptions entry = new RunOptions();
								entry.Host = local;
								entry.Shell = remote;
								entry.WorkingDirectory = name;
								entry.ShowOutput = true;
								uploadQueue.Add(entry);
								await QueueDirectoryAsync(mask, local, remote).ConfigureAwait(false);
								entry = new RunOptions();
								entry.Host = local;
								entry.Shell = remote;
								entry.WorkingDirectory = name;
								entry.ShowOutput = false;
								uploadQueue.Add(entry);
							}
						} else if (MaskMatcher.Matches(name, mask, '/' != LocalSeparator)) {
							await QueueLocalFileAsync(local, remote).ConfigureAwait(false);
						}
					} catch (SshException ex) {
						itemError = ex;
					}
					if (itemError != null) {
						// Code 1001 aborts the whole scan; other per-entry errors are reported and
						// the scan continues.
						if (itemError.GetCode() == 1001) {							//internal
							throw itemError;
						} else {									//notify user and continue
							await Uploader.OpenSessionAsync(SessionLabel, itemError.GetCode(), itemError.GetMessage()).ConfigureAwait(false);
						}
					}
				}
			}
		}
	
		private async System.Threading.Tasks.Task QueueLocalFileAsync(string localFile, string remoteTarget)
		{
			// Queues one file for upload; a missing or unreadable file is reported (305 or 303)
			// and skipped, so the rest of a directory scan goes on.
			CertificateModel.FilePath file = new CertificateModel.FilePath(localFile);
			if (!file.Exists()) {							//not found
				await Uploader.OpenSessionAsync(SessionLabel, 305, "Could not open file \"" + localFile + "\".").ConfigureAwait(false);
				return;								//notify the user but keep going
			}
			CertificateModel.LocalFileStream reader = null;
			System.IO.IOException openError = null;
			try {
				reader = new CertificateModel.LocalFileReader(localFile);
			} catch (System.IO.IOException ex) {
				openError = ex;
			}
			if (openError != null) {
				string message = "Cannot open LocalFile: " + SshException.GetMessage(openError);
				await Uploader.OpenSessionAsync(SessionLabel, 303, message).ConfigureAwait(false);
				return;
			}
			RunOptions item = new RunOptions();
			item.Channel = reader;					//so we can read from disk
			item.Host = localFile;							//full localpath too
			item.Shell = GetFileNamePart(remoteTarget);					//eg. index.html
			item.Command = GetDirectoryPart(remoteTarget);					//eg. remotepath
			// The length is taken when the file is queued, and SendStepAsync treats it as the full
			// amount to send.
			item.BytesSent = file.Length;				//file length
			item.IsEnabled = true;						//close when done
			uploadQueue.Add(item);						//keep in the list
		}
	
		/// <summary>
		/// Waits for data, then parses the front of inputBuffer. An OK byte returns the empty
		/// string, which callers treat as success. An error byte throws 1104 or 1103. A text line
		/// returns without its newline. With singleLine, only one check is made.
		/// </summary>
		async System.Threading.Tasks.Task<string> ReadResponseAsync(bool singleLine)
		{
			string line = "";
			while (!IsDisposed() || singleLine) {
				await Uploader.WaitForDataAsync().ConfigureAwait(false);		//read data first
				if (inputBuffer.GetLength() > 0) {		//comes here even if server error occurs
					int end = -1;
					if (inputBuffer.ByteAt(0) == 0) {			//0 = endresponse
						inputBuffer.Remove(0, 1);
						return line;
					} else if (inputBuffer.ByteAt(0) == 1 || inputBuffer.ByteAt(0) == 2) {	//1|2 = errorresponse
						end = inputBuffer.IndexOf(RuntimeInfo.NewlineBytes);
						if (end > 0) {
							string message = StringHelper.GetString(inputBuffer.Slice(1, end));
							int code = inputBuffer.ByteAt(0) == 1 ? 1104 : 1103;
							inputBuffer.Remove(0, end + 1);
							throw new SshException(code, message);
						}
					} else {
						end = inputBuffer.IndexOf(RuntimeInfo.NewlineBytes);
						if (end > 0) {
							line = StringHelper.GetString(inputBuffer.Slice(0, end));
							inputBuffer.Remove(0, end + 1);
							return line;
						}
					}
				}
				if (singleLine) {
					return line;
				}
				// A disconnect is only detected after a check of the buffer found nothing
				// complete.
				if (Uploader != null && !Uploader.IsConnected()) {		//conn closed
					throw new SshException(1001, "Encountered error while waiting for packet: server disconnected.");
				}
			}
			return line;
		}
	
		/// <summary>
		/// Joins a base path and the stack with the given separator and a trailing separator;
		/// "out", [a, b] and "/" give "out/a/b/", and an empty base gives "a/b/".
		/// </summary>
		private static string BuildPath(string e, CertificateModel.AlgorithmList o, char b)
		{
			e = AppendSeparator(e, b);
			for (int a = 0; a < o.Count; a++) {
				e = e + (string)o[a] + b.ToString(CultureInfo.InvariantCulture);
			}
			return e;
		}
	
		/// <summary>
		/// A status line led by byte 1 tells the remote scp side to skip the current file.
		/// </summary>
		async System.Threading.Tasks.Task SendErrorAsync(string e)
		{
			ByteAccumulator message = new ByteAccumulator();
			message.AppendByte(1);
			message.AppendString(e);
			message.Append(RuntimeInfo.NewlineBytes);
			await WriteAllAsync(message.ToArray()).ConfigureAwait(false); //send error response
		}
	
		private string FormatTime(int seconds)
		{
			// Seconds become milliseconds as long so large values do not overflow.
			return new ChunkInfo(seconds * (long)1000).Format("MM/dd/yyyy HH:mm:ss");
		}
	
		private static string AppendSeparator(string e, char b)
		{
			// An empty path stays empty, so relative names do not gain a leading separator.
			if (StringHelper.IsEmpty(e)) {
				return "";
			}	//length 0?
			char a = e[e.Length - 1];
			// Either separator counts as already present; "docs" becomes "docs/".
			if (a == LocalSeparator || a == '/') {
				return e;
			}							//ending with / or \?
			return e + b.ToString(CultureInfo.InvariantCulture);
		}								// append / or \ to tail 
	
		private static string QuoteIfNeeded(string e)
		{
			if (StringHelper.IsEmpty(e)) {
				return e;
			}	//length 0?
			// A value already wrapped in double quotes is left as it is; "my file" becomes "\"my
			// file\"".
			if (e[0] == '"' && e[e.Length - 1] == '"') {
				return e;
			}
			if (e.IndexOf(' ') < 0 && e.IndexOf('\\') < 0) {
				return e;
			}
			return '"' + e + '"';
		}								// wrap in "s if it has a space or \
	
		private static bool IsPlainEntryName(string e)
		{
			// Accepts only a single, non-empty path component that is neither "." nor "..".
			if (StringHelper.IsEmpty(e) || e.Equals(".") || e.Equals("..")) {
				return false;
			}
			return e.IndexOf('/') < 0 && e.IndexOf(LocalSeparator) < 0;
		}
	
		private static bool HasWildcard(string e)
		{
			for (int b = 0; b < e.Length; b++) {
				char a = e[b];
				if (a == '?' || a == '*' || a == '<') {
					return true;
				}
			}
			return false;
		}
	
		/// <summary>
		/// Returns the later of the last backslash and the last slash, or -1 when neither is
		/// present.
		/// </summary>
		private static int LastSeparatorIndex(string e)
		{
			int b = e.LastIndexOf('\\');
			int a = e.LastIndexOf('/');
			if (b > a) {
				a = b;
			}
			return a;
		}
	
		private static string GetDirectoryPart(string e)
		{
			int b = LastSeparatorIndex(e);
			// "/a" gives "/", "a.txt" gives "", "C:\x" keeps its drive root as "C:\", and "dir/f"
			// gives "dir".
			if (b == 0) {
				return StringHelper.SubstringRange(e, 0, 1);
			}
			if (b == -1) {
				return "";
			}
			if (b > 1 && e[b - 1] == ':') {
				return StringHelper.SubstringRange(e, 0, b + 1);
			}
			return StringHelper.SubstringRange(e, 0, b);
		}
		
		private static string GetFileNamePart(string e)
		{
			int b = LastSeparatorIndex(e);
			if (b == -1) {
				return e;
			}							//no path 
			// "dir/f.txt" gives "f.txt"; a path ending in a separator gives "".
			return StringHelper.SubstringFrom(e, b + 1);
		}
	
		/// <summary>
		/// A single zero byte is the SCP OK status, used both as the start signal and as the
		/// acknowledgement.
		/// </summary>
		static byte[] AckByte = new byte[1];
		static char LocalSeparator = CertificateModel.FilePath.Separator;
	
	} // class ScpSession
} // ns

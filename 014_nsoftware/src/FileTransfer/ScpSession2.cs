/*
 * Runs SCP uploads and downloads over an SSH session by running a remote scp command on a session
 * channel and exchanging SCP control messages on it. Public calls go through ChangeStateAsync,
 * which allows one action at a time and hands off to UploadAsync or DownloadAsync. Cancelling sets
 * an interrupted flag that the transfer loops poll through CheckInterrupted. Incoming channel data
 * arrives in InvokeWithResultAsync: during a download's data phase it is written to targetStream,
 * and otherwise it is appended to responseBuffer, where ReadResponseAsync and CheckPendingError
 * parse it. Progress and failures go to an optional ISCPComponent taken from the owner or from an
 * attached context.
 */
namespace FileTransfer
{
  using System;
  using System.IO;
  using Microsoft.Win32;
  using System.Net.Sockets;
  using System.Runtime.ExceptionServices;
  using System.Threading;
  using System.Threading.Tasks;
  using CertificateModel;
  using ByteAnnotations;
  internal class ScpSession2 : SshSession3
  {
    /// <summary>
    /// Error codes raised by this class; ErrorServer and ErrorProtocol2 are also produced when the
    /// remote sends a message starting with status byte 1 or 2, see ReadResponseAsync.
    /// </summary>
    public const int ErrorGeneral = 1100;
    public const int ErrorInvalidArgument = 1101;
    public const int ErrorFileExists = 1102;
    public const int ErrorProtocol2 = 1103;
    public const int ErrorServer = 1104;
    public const int ErrorSetFileTime = 1105;
    public const char UnixSeparator = '/';
    /// <summary>
    /// Values of currentAction; the range check in ChangeStateAsync relies on Close and Connect
    /// being 1 and 2.
    /// </summary>
    private const int ActionNone = 0;
    private const int ActionClose = 1;
    private const int ActionConnect = 2;
    private const int ActionDownload = 3;
    private const int ActionUpload = 4;
    /// <summary>
    /// ActionNone means idle; it is read under stateLock by IsBusy and restored under it when an
    /// action ends.
    /// </summary>
    private int currentAction = ActionNone;
    private SshChannel2 channel = null;
    /// <summary>
    /// Stream supplied by the caller for downloads; when it is set, every received file goes into
    /// it, no local file is created and no file time is set.
    /// </summary>
    private LocalFileStream downloadStream = null;
    /// <summary>
    /// Stream the packet handler writes into during the current file's data phase: downloadStream
    /// or a LocalFileWriter owned by DownloadAsync, and null between files.
    /// </summary>
    private LocalFileStream targetStream = null;
    /// <summary>
    /// When set, UploadAsync sends this stream as a single file and does not read LocalFile.
    /// </summary>
    private LocalFileStream uploadStream = null;
    private ISCPComponent component = null;
    /// <summary>
    /// Set by WaitForIdleAsync and cleared when a new action starts; CheckInterrupted turns it into
    /// an ErrorInterrupted exception.
    /// </summary>
    private bool interrupted = false;
    /// <summary>
    /// bytesReceived and expectedSize track the file being downloaded; the handler stops receiving
    /// once bytesReceived reaches expectedSize.
    /// </summary>
    private long bytesReceived = 0;
    private bool overwrite = false;
    /// <summary>
    /// True from the acknowledgement that starts a file's data until its last expected byte or a
    /// write error arrives; it decides whether incoming channel data is file content or control
    /// text.
    /// </summary>
    private bool receivingData = false;
    private bool recursive = false;
    /// <summary>
    /// Set when the scp exec request has been sent and cleared by HandleInvocationAsync and
    /// DispatchCoreAsync; ReadResponseAsync and the download loop stop when it is false.
    /// </summary>
    private bool sessionActive = false;
    private string remotePath = "";
    private string remoteFile = "";
    private string localFile = "";
    private long expectedSize = -1;
    private string currentLocalPath = "";
    private string currentFileName = "";
    private string currentRemoteDirectory = "";
    /// <summary>
    /// Octal mode strings sent in C and D headers; a download replaces them with the modes the
    /// server reports.
    /// </summary>
    private string filePermissions = "0600";
    private string directoryPermissions = "0700";
    /// <summary>
    /// Whole seconds, filled from the local file before an upload or from a received T line during
    /// a download.
    /// </summary>
    private int lastModifiedTime = 0;
    private int lastAccessedTime = 0;
    /// <summary>
    /// Holds control bytes received outside a download's data phase until ReadResponseAsync or
    /// CheckPendingError consumes a complete message.
    /// </summary>
    private ByteAccumulator responseBuffer = new ByteAccumulator();
    private bool ignoreWarning = true;
    /// <summary>
    /// Divided by 20 to get the number of WaitForDataAsync rounds before each upload's data: the
    /// default 20 gives one round, and any value below 20 gives none.
    /// </summary>
    private int serverResponseWindow = 20;
    private bool preserveFileTime = true;
    /// <summary>
    /// The owner becomes the event sink only if it implements ISCPComponent; Reset then applies the
    /// defaults and the base channel settings.
    /// </summary>
    public ScpSession2(object owner, object context) : base(owner, context)
    {
      if(owner is ISCPComponent)
      {
        component = (ISCPComponent)owner;
      }
      Reset();
      return;
    }
    /// <summary>
    /// Puts every transfer setting back to its default, closes any stream still held while ignoring
    /// IOException, and reapplies the blocking, single-channel and UTF-8 settings on the base
    /// session. The component reference is kept.
    /// </summary>
    private void Reset()
    {
      currentAction = ActionNone;
      channel = null;
      remotePath = "";
      remoteFile = "";
      localFile = "";
      interrupted = false;
      expectedSize = -1;
      currentLocalPath = "";
      currentFileName = "";
      currentRemoteDirectory = "";
      bytesReceived = 0;
      filePermissions = "0600";
      directoryPermissions = "0700";
      overwrite = false;
      receivingData = false;
      responseBuffer = new ByteAccumulator();
      recursive = false;
      sessionActive = false;
      ignoreWarning = true;
      serverResponseWindow = 20;
      lastModifiedTime = 0;
      lastAccessedTime = 0;
      preserveFileTime = true;
      // Close failures are ignored, so Reset always finishes with all three stream fields null.
      if(downloadStream != null)
      {
        try
        {
          downloadStream.Close();
        }
        catch(IOException)
        {
        }
        downloadStream = null;
      }

      if(targetStream != null)
      {
        try
        {
          targetStream.Close();
        }
        catch(IOException)
        {
        }
        targetStream = null;
      }
      
      if(uploadStream != null)
      {
        try
        {
          uploadStream.Close();
        }
        catch(IOException)
        {
        }
        uploadStream = null;
      }
      
      SetBlocking(true);
      SetSingleChannel(true);
      SetCharset("UTF-8");
      return;
    }
    /// <summary>
    /// A context that implements ISCPComponent replaces the current event sink; any other context
    /// leaves the sink unchanged before the base attaches it.
    /// </summary>
    public override void AttachContext(object context)
    {
      if(context is ISCPComponent)
      {
        component = (ISCPComponent)context;
      }
      base.AttachContext(context);
      return;
    }
    /// <summary>
    /// Same entry point as the typed Connect, Start, Cancel and Close methods, but takes a raw
    /// Action constant.
    /// </summary>
    public async Task RequestStateAsync(int action)
    {
      await ChangeStateAsync(action).ConfigureAwait(false); ;
    }
    public int GetState()
    {
      return currentAction;
    }
    public bool IsIdle()
    {
      return (currentAction == ActionNone);
    }
    public void SetLocalFile(string value)
    {
      localFile = value;
      return;
    }
    public string GetLocalFile()
    {
      return localFile;
    }
    public string GetRemotePath()
    {
      return remotePath;
    }
    public void SetRemotePath(string value)
    {
      remotePath = value;
      return;
    }
    public void SetRemoteFile(string value)
    {
      remoteFile = value;
      return;
    }
    public string GetRemoteFile()
    {
      return remoteFile;
    }
    public bool GetOverwrite()
    {
      return overwrite;
    }
    public void SetOverwrite(bool value)
    {
      overwrite = value;
      return;
    }
    public string GetFilePermissions()
    {
      return filePermissions;
    }
    /// <summary>
    /// A null value is stored as an empty string, so the next C header carries no mode.
    /// </summary>
    public void SetFilePermissions(string value)
    {
      filePermissions = ((value != null) ? value : "");
      return;
    }
    /// <summary>
    /// Reset runs after the base login, so LocalFile, RemotePath, Overwrite and the other settings
    /// made before login go back to their defaults.
    /// </summary>
    public override async Task LoginAsync()
    {
      await base.LoginAsync().ConfigureAwait(false); ;
      Reset();
      return;
    }
    public async Task ConnectAsync()
    {
      await ChangeStateAsync(ActionConnect).ConfigureAwait(false);
      return;
    }
    public async Task StartDownloadAsync()
    {
      await ChangeStateAsync(ActionDownload).ConfigureAwait(false);
      return;
    }
    public async Task StartUploadAsync()
    {
      await ChangeStateAsync(ActionUpload).ConfigureAwait(false);
      return;
    }
    /// <summary>
    /// Cancelling maps to ActionNone, which ChangeStateAsync treats as a request to interrupt and
    /// wait, not as a new action.
    /// </summary>
    public override async Task CancelAsync()
    {
      await ChangeStateAsync(ActionNone).ConfigureAwait(false);
      return;
    }
    protected internal async override Task CloseAsync()
    {
      await ChangeStateAsync(ActionClose).ConfigureAwait(false);
      return;
    }
    /// <summary>
    /// Only stores the stream. DownloadAsync closes it after all files only when closeStreams is
    /// set.
    /// </summary>
    public async Task SetDownloadStreamAsync(LocalFileStream stream)
    {
      downloadStream = stream;
      return;
    }
    public async Task SetUploadStreamAsync(LocalFileStream stream)
    {
      uploadStream = stream;
      return;
    }
    /// <summary>
    /// Handles this class's named options. A query returns the current value as text; otherwise the
    /// parsed value is stored and an empty string is returned. LastModifiedTime and
    /// LastAccessedTime only answer queries here, so setting them falls through to the base, as do
    /// names this class does not handle.
    /// </summary>
    protected internal override async Task<string> ReadHostIdentityAsync(OptionReader option)
    {
      if(option.Is("RecursiveMode") == true)
      {
        if(option.IsQuery() == true)
        {
          return recursive.ToString();
        }
        
        recursive = option.GetBool();
        return "";
      }
      else if(option.Is("DirectoryPermissions") == true)
      {
        if(option.IsQuery() == true)
        {
          return directoryPermissions;
        }
        
        directoryPermissions = option.GetValue();
        return "";
      }
      else if(option.Is("IgnoreWarning") == true)
      {
        if(option.IsQuery() == true)
        {
          return ignoreWarning.ToString();
        }
        
        ignoreWarning = option.GetBool();
        return "";
      }
      else if(option.Is("ServerResponseWindow") == true)
      {
        if(option.IsQuery() == true)
        {
          return serverResponseWindow.ToString();
        }
        
        serverResponseWindow = option.GetInt();
        return "";
      }
      else if((option.Is("LastModifiedTime") == true) && (option.IsQuery() == true))
      {
        return FormatTime(lastModifiedTime);
      }
      else if((option.Is("LastAccessedTime") == true) && (option.IsQuery() == true))
      {
        return FormatTime(lastAccessedTime);
      }
      else if(option.Is("PreserveFileTime") == true)
      {
        if(option.IsQuery() == true)
        {
          return preserveFileTime.ToString();
        }
        
        preserveFileTime = option.GetBool();
        return "";
      }
      return await base.ReadHostIdentityAsync(option).ConfigureAwait(false)
      ;
    }
    /// <summary>
    /// Interrupts the running action and waits for it to end. Under stateLock it returns at once if
    /// the session is already interrupted, and otherwise sets the flag. When the caller is on the
    /// owner context it returns without pulsing or waiting. Otherwise it pulses waiters on
    /// stateLock, then pumps WaitForDataAsync until IsBusy is false, which lets the transfer loop
    /// reach CheckInterrupted.
    /// </summary>
    internal override async Task WaitForIdleAsync()
    {
      lock(stateLock) 
      {
        if(interrupted == true)
        {
          return;
        }
        
        interrupted = true;
        if(GetOwnerContext() == CollectionHelper.GetCurrentContext())
        {
          return;
        }
        
        CollectionHelper.PulseAll(stateLock);
      }
      while(IsBusy())
      {
        await WaitForDataAsync().ConfigureAwait(false);
      }
      return;
    }
    /// <summary>
    /// Only uploads and downloads count as busy, so a cancel does not wait for a close or a
    /// connect.
    /// </summary>
    private bool IsBusy()
    {
      lock(stateLock)
      {
        return ((currentAction == ActionDownload) || (currentAction == ActionUpload));
      }
    }
    /// <summary>
    /// Polled by the upload and download loops; the SshException it throws is then handled like any
    /// other transfer failure by the surrounding code.
    /// </summary>
    private void CheckInterrupted()
    {
      lock(stateLock)
      {
        if(interrupted == true)
        {
          throw new SshException(ErrorInterrupted, "Interrupted.")
          ;
        }

        return ;
      }
    }
    /// <summary>
    /// Example: serverResponseWindow 60 gives 60/20 = 3 rounds, and 19 gives 0.
    /// </summary>
    private async Task WaitForServerWindowAsync()
    {
      for(int i = 0; i < (serverResponseWindow / 20); i++)
      {
        await WaitForDataAsync().ConfigureAwait(false);
      }
      return;
    }
    /// <summary>
    /// Runs one action at a time. ActionNone only interrupts; any other action throws code 143 if
    /// one is already running. The action runs between BeginOperation and EndOperation, and an
    /// SshException is passed to ReportException. The finally block restores currentAction to
    /// previous, which is ActionNone whenever the busy check has passed, and signals the change.
    /// </summary>
    private async Task ChangeStateAsync(int action)
    {
      int previous = currentAction;
      if(action == ActionNone)
      {
        await WaitForIdleAsync().ConfigureAwait(false);
        return;
      }
      
      if(currentAction != ActionNone)
      {
        throw new SshException(143, "Busy performing current action.")
        ;
      }
      
      // An upload or download on a disconnected session first runs a full close through
      // RequestStateAsync; that nested call passes the busy check because currentAction is still
      // ActionNone at this point.
      if(!((action >= ActionClose) && (action <= ActionConnect)) && !IsConnected())
      {
        await RequestStateAsync(ActionClose).ConfigureAwait(false);
      }
      
      currentAction = action;
      // Clearing the flag here lets a new action start even though an earlier cancel left it set.
      interrupted = false;
      BeginOperation();
      try
      {
        if(action == ActionClose)
        {
          await CloseChannelAsync().ConfigureAwait(false);
          await base.CloseAsync().ConfigureAwait(false);
          BeginOperation();
        }
        else if(action == ActionDownload)
        {
          await DownloadAsync().ConfigureAwait(false);
        }
        else if(action == ActionUpload)
        {
          await UploadAsync().ConfigureAwait(false);
        }
      }
      catch(SshException ex)
      {
        ReportException(ex);
      }
      finally
      {
        EndOperation();
        // Restoring currentAction under stateLock pairs with IsBusy, so a pending WaitForIdleAsync
        // sees the idle state once SignalStateChanged fires.
        lock(stateLock)
        {
          currentAction = previous;
          SignalStateChanged();
        }
      }

      return;
    }
    /// <summary>
    /// Replaces any existing channel with a new session channel and runs "scp" plus the arguments
    /// through an exec request, for example "-tp /home/u/f.txt" for an upload. sessionActive is set
    /// only after the request has been sent.
    /// </summary>
    private async Task StartScpSessionAsync(string arguments)
    {
      await CloseChannelAsync().ConfigureAwait(false);
      channel = await OpenChannelAsync("session").ConfigureAwait(false);
      string command = ("scp " + arguments);
      await SendMessageAsync("SCP command: " + command).ConfigureAwait(false);
      await SendChannelRequestAsync(channel, "exec", command).ConfigureAwait(false);
      sessionActive = true;
      return;
    }
    /// <summary>
    /// Both transfers call this to release the channel on every exit path.
    /// </summary>
    private async Task CloseAndWaitAsync()
    {
      await CloseChannelAsync().ConfigureAwait(false);
      return;
    }
    /// <summary>
    /// Sends the contents of localDirectory using the sink-mode protocol. A subdirectory is sent
    /// only when recursive is set, as a D line, a recursive call and an E line; a file is sent only
    /// when its name matches pattern. A failure on one entry is raised as an error event and the
    /// walk continues, except for code 1001, the disconnect code in this class, which is rethrown.
    /// </summary>
    private async Task UploadDirectoryAsync(string pattern, string localDirectory, string remoteDirectory)
    {
      FilePath directory = null;
      string[] entries = null;
      // An empty directory means the current one, for example when LocalFile is "*.txt" with no
      // directory part.
      if(localDirectory.Equals(""))
      {
        localDirectory = ".";
      }
      
      directory = null;
      IOException openError = null;
      try
      {
        directory = new FilePath(localDirectory).GetAbsoluteFilePath();
      }
      catch(IOException ex)
      {
        openError = ex;
      }

      // The error is raised as an event and not thrown, so an unreadable subdirectory does not
      // stop the walk of its parent.
      if(openError != null)
      {
        string message = ("Cannot open LocalFile: " + SshException.GetMessage(openError));
        await RaiseErrorAsync(303, message, localDirectory, "", remoteDirectory).ConfigureAwait(false);
        return ;
      }

      entries = directory.List();
      // A null listing ends this directory without an error.
      if(entries == null)
      {
        return ;
      }
      
      foreach(string entry in entries)
      {
        CheckInterrupted();
        await ProcessPacketAsync(1).ConfigureAwait(false);
        // Local paths use the platform separator and remote paths always use '/'; for example,
        // entry "a.txt" under remote directory "target" gives "target/a.txt".
        string localPath = (AppendSeparator(localDirectory, LocalSeparator) + entry);
        string remoteTarget = (AppendSeparator(remoteDirectory, '/') + entry);
        SshException failure = null;
        try
        {
          if(new FilePath(localPath).IsDirectory() == true)
          {
            if(recursive == true)
            {
              string[] permissions = new string[]
              {
                directoryPermissions
              };
              await NotifyStartTransferAsync(0, localPath, "", remoteTarget, permissions).ConfigureAwait(false);
              // The D line carries the directory mode, a zero size and the name, quoted if needed,
              // for example "D0700 0 sub"; the E line sent after the contents closes the
              // directory.
              string line = ("D" + permissions[0] + " 0 " + QuotePath(entry) + "\n");
              await WriteAllAsync(channel, StringHelper.ToBytes(line)).ConfigureAwait(false);
              await UploadDirectoryAsync(pattern, localPath, remoteTarget).ConfigureAwait(false);
              line = "E\n";
              await WriteAllAsync(channel, StringHelper.ToBytes(line)).ConfigureAwait(false);
              await NotifyEndTransferAsync(0, localPath, "", remoteTarget).ConfigureAwait(false);
            }
          }
          else if(MaskMatcher.Matches(entry, pattern, !('/' == LocalSeparator)) == true)
          {
            await UploadFileAsync(localPath, remoteTarget).ConfigureAwait(false);
          }
        }
        catch(SshException ex)
        {
          failure = ex;
        }

        if(failure != null)
        {
          if(failure.GetCode() == 1001)
          {
            throw failure
            ;
          }
          
          await RaiseErrorAsync(failure.GetCode(), failure.GetMessage(), localPath, entry, remoteDirectory).ConfigureAwait(false);
        }
      }

      return;
    }
    /// <summary>
    /// Sends one local file. A missing file gives code 305 and an open failure gives code 303, and
    /// both are thrown to the caller. The file's time is loaded before the header so
    /// SendFileContentAsync can send it, and the reader is closed in every case.
    /// </summary>
    private async Task UploadFileAsync(string localPath, string remoteTarget)
    {
      FilePath file = new FilePath(localPath);
      if(file.Exists() == false)
      {
        throw new SshException(305, "Could not open file \"" + localPath + "\".");
      }
      
      LocalFileStream stream = null;
      try
      {
        stream = new LocalFileReader(localPath);
      }
      catch(IOException ex)
      {
        string message = ("Cannot open LocalFile: " + SshException.GetMessage(ex));
        throw new SshException(303, message)
        ;
      }

      try
      {
        await SyncFileTimeAsync(localPath, true).ConfigureAwait(false);
        await SendFileContentAsync(stream, localPath, GetFileName(remoteTarget), GetDirectory(remoteTarget), file.Length).ConfigureAwait(false);
      }
      finally
      {
        try
        {
          stream.Close();
        }
        catch(IOException)
        {
        }
      }

      return;
    }
    /// <summary>
    /// Sends one file in SCP sink mode: an optional T line with the stored times, a C header, then
    /// size bytes read 1024 at a time, then a zero byte. Each header must be answered by an empty
    /// acknowledgement; any reply text becomes an ErrorProtocol2 exception.
    /// </summary>
    private async Task SendFileContentAsync(LocalFileStream stream, string localPath, string fileName, string remoteDirectory, long size)
    {
      string[] permissions = new string[]
      {
        filePermissions
      };
      await NotifyStartTransferAsync(0, localPath, fileName, remoteDirectory, permissions).ConfigureAwait(false);
      if(preserveFileTime == true)
      {
        // Example: times 100 and 200 give "T100 0 200 0"; each zero is the microseconds field that
        // follows a seconds value in the SCP T line.
        string times = ("T" + lastModifiedTime.ToString() + " 0 " + lastAccessedTime.ToString() + " 0\n");
        await WriteAllAsync(channel, StringHelper.ToBytes(times)).ConfigureAwait(false);
        string timesReply = await ReadAckAsync().ConfigureAwait(false);
        if(!IsEmpty(timesReply))
        {
          throw new SshException(ErrorProtocol2, "SCP protocol error. " + timesReply + ".");
        }
      }
      
      // Example: mode 0644, size 1234 and name report.txt give "C0644 1234 report.txt" followed by
      // a newline.
      string header = ("C" + permissions[0] + " " + size.ToString() + " " + QuotePath(fileName) + "\n");
      await WriteAllAsync(channel, StringHelper.ToBytes(header)).ConfigureAwait(false);
      string headerReply = await ReadAckAsync().ConfigureAwait(false);
      if(!IsEmpty(headerReply))
      {
        throw new SshException(ErrorProtocol2, "SCP protocol error. " + headerReply + ".");
      }
      
      SshException failure = null;
      try
      {
        long sent = 0;
        // Lets the configured number of WaitForDataAsync rounds run before the first data byte is
        // sent.
        await WaitForServerWindowAsync().ConfigureAwait(false);
        ResetIdleTimer(0);
        while(sent < size)
        {
          // Before each read, the loop checks for a disconnect, consumes any complete server
          // message through CheckPendingError so that a remote warning or error stops the upload,
          // and honours cancellation.
          if(IsConnected() == false)
          {
            string message = "Encountered error while waiting for packet: server disconnected.";
            throw new SshException(1001, message);
          }
          
          CheckPendingError();
          CheckInterrupted();
          SignalStateChanged();
          byte[] buffer = new byte[1024];
          int count = await stream.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
          if(count < 0)
          {
            break;
          }
          
          await ReadBufferAsync(channel, buffer, 0, count).ConfigureAwait(false);
          ResetIdleTimer(0);
          sent += count;
          // With full 1024-byte reads this is true every 256 chunks, that is every 262144 bytes,
          // and it gives the session a WaitForDataAsync round to handle incoming packets during a
          // long upload.
          if(sent % 262144L == 0L)
          {
            await WaitForDataAsync().ConfigureAwait(false);
          }
          
          byte[] chunk = StringHelper.SubArray(buffer, 0, count);
          // Example: 512 of 2048 bytes sent gives 25; a zero size gives -1 because there is no
          // percentage to report.
          int percent = ((size != 0) ? ((int)((double)sent / ((double)size) * (100d))) : -1);
          await NotifyTransferAsync(0, localPath, fileName, remoteDirectory, sent, percent, chunk).ConfigureAwait(false);
        }
        
        await NotifyEndTransferAsync(0, localPath, fileName, remoteDirectory).ConfigureAwait(false);
        // The single zero byte ends the file's data, and the next read waits for the remote's
        // acknowledgement.
        await WriteAllAsync(channel, AckByte).ConfigureAwait(false);
        await ReadAckAsync().ConfigureAwait(false);
      }
      catch(IOException ex)
      {
        string message = ("Cannot read file: " + SshException.GetMessage(ex));
        throw new SshException(305, message);
      }
      catch(SshException ex)
      {
        failure = ex;
      }

      // Before the rethrow, one pass of ReadResponseAsync(true) consumes any pending reply; if
      // that reply is a 1 or 2 message, its exception propagates in place of failure.
      if(failure != null)
      {
        await ReadResponseAsync(true).ConfigureAwait(false);
        throw failure;
      }

      return;
    }
    /// <summary>
    /// Checks the inputs, starts scp in sink mode (-t, plus p to preserve times and r for
    /// recursion) and sends one of three things: uploadStream as a single file, a directory or
    /// wildcard selection, or one local file. Any exception is held until the channel is closed and
    /// is then rethrown with its original stack.
    /// </summary>
    private async Task UploadAsync()
    {
      if(IsEmpty(remoteFile) && IsEmpty(remotePath))
      {
        string message = "You must set RemoteFile or RemotePath before attempting a download or upload.";
        throw new SshException(ErrorInvalidArgument, message);
      }
      
      if((uploadStream == null) && IsEmpty(localFile))
      {
        string message = "You must set LocalFile or UploadStream before attempting to upload.";
        throw new SshException(ErrorInvalidArgument, message);
      }
      
      // An empty RemotePath leaves RemoteFile as it is: "" with "f.txt" gives "f.txt", while
      // "/home/u" with "f.txt" gives "/home/u/f.txt".
      string target = (AppendSeparator(remotePath, '/') + remoteFile);
      bool isDirectory = false;
      // Example: preserve on and recursive off give "-tp "; both on give "-tpr ".
      string flags = ("-t" + (preserveFileTime ? "p" : "") + (recursive ? "r " : " "));
      Exception failure = null;
      try
      {
        if(uploadStream != null)
        {
          await StartScpSessionAsync(flags + QuotePath(target)).ConfigureAwait(false);
          try
          {
            long size = 0;
            try
            {
              // A stream whose length cannot be read is sent with size 0, so no data bytes are
              // sent.
              size = uploadStream.GetLength();
            }
            catch(IOException)
            {
            }
            // An empty path makes SyncFileTimeAsync take the time from a new ChunkInfo instead of
            // from a file.
            await SyncFileTimeAsync("", true).ConfigureAwait(false);
            await SendFileContentAsync(uploadStream, "", GetFileName(target), GetDirectory(target), size).ConfigureAwait(false);
          }
          finally
          {
            if(closeStreams == true)
            {
              try
              {
                uploadStream.Close();
              }
              catch(IOException)
              {
              }
            }
          }
        }
        else
        {
          string localDirectory = "";
          string pattern = "*";
          if(ContainsWildcard(localFile) == true)
          {
            isDirectory = true;
            localDirectory = GetDirectory(localFile);
            pattern = GetFileName(localFile);
          }
          else if(new FilePath(localFile).IsDirectory() == true)
          {
            isDirectory = true;
            localDirectory = localFile;
          }
          
          if(isDirectory == true)
          {
            // For directories the remote name part is dropped and scp gets the parent with a
            // trailing slash, for example "/home/u/x" becomes "/home/u/".
            target = GetDirectory(target);
            await StartScpSessionAsync(flags + QuotePath(AppendSeparator(target, '/'))).ConfigureAwait(false);
            await UploadDirectoryAsync(pattern, localDirectory, target).ConfigureAwait(false);
          }
          else
          {
            await StartScpSessionAsync(flags + QuotePath(target)).ConfigureAwait(false);
            await UploadFileAsync(localFile, target).ConfigureAwait(false);
          }
        }
      }
      catch(Exception ex)
      {
        failure = ex;
      }

      await CloseAndWaitAsync().ConfigureAwait(false);
      if(failure != null)
      {
        ExceptionDispatchInfo.Capture(failure).Throw();
      }

      return ;
    }
    /// <summary>
    /// Starts scp in source mode (-f) and reads the server's control lines in a loop. A T line
    /// stores times, D and E lines push and pop the directory stack and create local directories,
    /// and a C line receives one file's data through the packet handler. The loop runs until the
    /// session ends or the connection drops, and the channel is closed on every exit.
    /// </summary>
    private async Task DownloadAsync()
    {
      if((downloadStream == null) && IsEmpty(localFile))
      {
        string message = "You must set LocalFile or DownloadStream before attempting to download.";
        throw new SshException(ErrorInvalidArgument, message);
      }
      
      if(IsEmpty(remoteFile) && IsEmpty(remotePath))
      {
        string message = "You must set RemoteFile or RemotePath before attempting a download or upload.";
        throw new SshException(ErrorInvalidArgument, message);
      }
      
      string source = (AppendSeparator(remotePath, '/') + remoteFile);
      string flags = ("-f" + (preserveFileTime ? "p" : "") + (recursive ? "r " : " "));
      // True when several files may arrive; it decides whether per-file errors are raised as
      // events and skipped rather than thrown, and whether local names come from the server.
      bool multiple = (recursive || ContainsWildcard(source));
      await StartScpSessionAsync(flags + QuotePath(source)).ConfigureAwait(false);
      // Throws a pendingError that was already set before the transfer; a null value does nothing.
      await ReportErrorAsync(pendingError, "", "", "", false).ConfigureAwait(false);
      // The first zero byte tells the remote source to start sending.
      await WriteAllAsync(channel, AckByte).ConfigureAwait(false);
      try
      {
        // Holds the names from D lines in nesting order; they are joined onto source's directory
        // and onto LocalFile to build paths.
        AlgorithmList directories = new AlgorithmList();
        while(IsConnected() && sessionActive)
        {
          // All per-file state is cleared before each protocol message is read.
          currentLocalPath = "";
          currentFileName = "";
          currentRemoteDirectory = "";
          expectedSize = -1;
          receivingData = false;
          bytesReceived = 0;
          pendingError = null;
          string line = "";
          // ReadAckAsync returns an empty string for a bare zero byte, so acknowledgements are
          // skipped until a text line arrives. A 1 or 2 message becomes an exception. It is raised
          // as an event only when IgnoreWarning is on, several files are expected and its code is
          // ErrorServer; otherwise it is thrown.
          while(IsEmpty(line) && sessionActive)
          {
            SshException readError = null;
            try
            {
              line = await ReadAckAsync().ConfigureAwait(false);
            }
            catch(SshException ex)
            {
              readError = ex;
            }
            if(readError != null)
            {
              await ReportErrorAsync(readError, "", "", "", ignoreWarning & multiple && readError.GetCode() == ErrorServer).ConfigureAwait(false);
            }
          }
          
          // Once the channel has closed, one last pass over the buffered bytes surfaces any final
          // error under the same rules, and then the loop ends.
          if(!sessionActive)
          {
            SshException finalError = null;
            try
            {
              await ReadResponseAsync(true).ConfigureAwait(false);
            }
            catch(SshException ex)
            {
              finalError = ex;
            }
            if(finalError != null)
            {
              await ReportErrorAsync(finalError, "", "", "", ignoreWarning & multiple && finalError.GetCode() == ErrorServer).ConfigureAwait(false);
            }
            break;
          }
          
          await ReportErrorAsync(pendingError, "", "", "", false).ConfigureAwait(false);
          // Example: "T100 0 200 0". 100 fills lastModifiedTime; the first 0 leaves
          // lastAccessedTime at 0; 200 fills lastAccessedTime; the last 0 reaches the break.
          // Tokens that fail to parse are skipped.
          if(line.StartsWith("T", StringComparison.Ordinal))
          {
            StringTokenizer tokens = new StringTokenizer(StringHelper.SubstringFrom(line, 1), " ", false);
            lastModifiedTime = 0;
            lastAccessedTime = 0;
            while(tokens.HasMoreTokens())
            {
              string token = tokens.NextToken();
              if(token.Trim().Length != 0)
              {
                try
                {
                  if(lastModifiedTime == 0)
                  {
                    lastModifiedTime = int.Parse(token);
                  }
                  else if(lastAccessedTime == 0)
                  {
                    lastAccessedTime = int.Parse(token);
                  }
                  else
                  {
                    break;
                  }
                }
                catch(Exception)
                {
                }
              }
            }
            await WriteAllAsync(channel, AckByte).ConfigureAwait(false);
            continue;
          }
          
          // E closes the innermost directory. Its paths are built while its name is still on the
          // stack, and the name is popped afterwards.
          if(line.StartsWith("E", StringComparison.Ordinal))
          {
            currentRemoteDirectory = JoinPath(GetDirectory(source), directories, '/');
            currentLocalPath = JoinPath(localFile, directories, LocalSeparator);
            await NotifyEndTransferAsync(1, currentLocalPath, "", currentRemoteDirectory).ConfigureAwait(false);
            directories.RemoveAt(directories.Count - 1);
            await WriteAllAsync(channel, AckByte).ConfigureAwait(false);
            continue;
          }
          
          // Splits a C or D header: "C0644 1234 a.txt" gives permissions "0644", size 1234 and
          // name "a.txt". Everything after the second space is the name, so it may contain spaces.
          string header = line.Trim();
          int space = header.IndexOf(' ');
          string permissions = StringHelper.SubstringRange(header, 1, space);
          header = StringHelper.SubstringFrom(header, space + 1);
          space = header.IndexOf(' ');
          long size = StringHelper.ParseLong(StringHelper.SubstringRange(header, 0, space), 10);
          string name = StringHelper.SubstringFrom(header, space + 1);
          // Rejecting separators, "." and ".." stops a name sent by the server from reaching paths
          // outside the target directory.
          if(!IsValidEntryName(name))
          {
            string message = ("SCP protocol error. Invalid file name: " + name + ".");
            throw new SshException(ErrorProtocol2, message);
          }
          
          // A directory's mode from the server replaces directoryPermissions, and the local
          // directory is created before the acknowledgement is sent.
          if(line.StartsWith("D", StringComparison.Ordinal))
          {
            directories.Add(name);
            currentRemoteDirectory = JoinPath(GetDirectory(source), directories, '/');
            currentLocalPath = JoinPath(localFile, directories, LocalSeparator);
            directoryPermissions = permissions;
            await NotifyStartTransferAsync(1, currentLocalPath, "", currentRemoteDirectory, new string[] { permissions }).ConfigureAwait(false);
            new FilePath(currentLocalPath).MakeDirectories();
            await WriteAllAsync(channel, AckByte).ConfigureAwait(false);
            continue;
          }
          
          // Any other line is reported with retry not allowed, so ReportErrorAsync throws it.
          if(!line.StartsWith("C", StringComparison.Ordinal))
          {
            string message = ("SCP protocol error. " + StringHelper.SubstringFrom(line, 1));
            await ReportErrorAsync(new SshException(ErrorProtocol2, message), "", "", "", false).ConfigureAwait(false);
            continue;
          }
          
          currentRemoteDirectory = JoinPath(GetDirectory(source), directories, '/');
          currentFileName = name;
          bool targetIsDirectory = false;
          // For a single file, LocalFile is the target unless it is an existing directory, in
          // which case the server's name is appended to it. With multiple files the name always
          // comes from the server: LocalFile "out" with stack ["a"] gives out, a, a.txt joined by
          // the local separator.
          if(!multiple)
          {
            currentLocalPath = localFile;
            targetIsDirectory = new FilePath(currentLocalPath).IsDirectory();
          }
          
          if(multiple | targetIsDirectory)
          {
            currentLocalPath = (JoinPath(localFile, directories, LocalSeparator) + currentFileName);
          }
          
          await NotifyStartTransferAsync(1, currentLocalPath, currentFileName, currentRemoteDirectory, new string[] { permissions }).ConfigureAwait(false);
          expectedSize = size;
          filePermissions = permissions;
          CheckInterrupted();
          bool ownsStream = false;
          // A downloadStream supplied by the caller receives every file; only a stream created
          // here is closed after its file.
          targetStream = downloadStream;
          if(targetStream == null)
          {
            FilePath target = new FilePath(currentLocalPath);
            // A refused file is answered with a warning message so the remote moves on; the error
            // is raised as an event when multiple is true and thrown otherwise.
            if(!overwrite && target.Exists())
            {
              string message = "Cannot download file: LocalFile exists and Overwrite is set to false.";
              await ReportErrorAsync(new SshException(ErrorFileExists, message), currentLocalPath, currentFileName, currentRemoteDirectory, multiple).ConfigureAwait(false);
              await SendWarningAsync(message).ConfigureAwait(false);
              continue;
            }
            
            IOException createError = null;
            try
            {
              targetStream = new LocalFileWriter(currentLocalPath, !overwrite);
            }
            catch(IOException ex)
            {
              createError = ex;
            }
            
            // A failure to create the file gets code 306 and is handled the same way as a refused
            // file.
            if(createError != null)
            {
              string message = ("Cannot create file: " + SshException.GetMessage(createError));
              await ReportErrorAsync(new SshException(306, message), "", "", "", multiple).ConfigureAwait(false);
              await SendWarningAsync(message).ConfigureAwait(false);
              continue;
            }
            
            ownsStream = true;
          }
          
          try
          {
            try
            {
              // receivingData must be set before the acknowledgement is sent, because data can
              // arrive as soon as the remote sees it; from then on InvokeWithResultAsync writes
              // incoming bytes to targetStream.
              receivingData = true;
              await WriteAllAsync(channel, AckByte).ConfigureAwait(false);
              // Waits until the handler has received expectedSize bytes or stored a write error.
              // When multiple is true, a stored error is raised as an event and cleared, which
              // ends this file; otherwise ReportErrorAsync throws it and the catch below stores it
              // in pendingError again.
              while(receivingData && (pendingError == null))
              {
                await WaitForDataAsync().ConfigureAwait(false);
                if(!IsConnected())
                {
                  string message = "Encountered error while waiting for packet: server disconnected.";
                  throw new SshException(1001, message);
                }
                
                CheckInterrupted();
                if(await ReportErrorAsync(pendingError, currentLocalPath, currentFileName, currentRemoteDirectory, multiple).ConfigureAwait(false))
                {
                  pendingError = null;
                  break;
                }
              }
              
              // This zero byte acknowledges the finished file so the remote sends its next
              // message.
              await WriteAllAsync(channel, AckByte).ConfigureAwait(false);
              await NotifyEndTransferAsync(1, currentLocalPath, currentFileName, currentRemoteDirectory).ConfigureAwait(false);
            }
            catch(SshException ex)
            {
              pendingError = ex;
            }
          }
          finally
          {
            receivingData = false;
            if(targetStream != null)
            {
              try
              {
                await targetStream.FlushAsync().ConfigureAwait(false);
              }
              catch(IOException)
              {
              }
              
              if(ownsStream)
              {
                try
                {
                  targetStream.Close();
                }
                catch(IOException)
                {
                }
              }
              
              targetStream = null;
            }
          }
          
          // Applies the received T time to the written file; SyncFileTimeAsync skips this when
          // downloadStream is set.
          await SyncFileTimeAsync(currentLocalPath, false).ConfigureAwait(false);
          // Code 201 always ends the download; any other error is raised as an event when multiple
          // is true and thrown otherwise.
          if((pendingError != null) && (pendingError.GetCode() == 201))
          {
            throw pendingError;
          }
          await ReportErrorAsync(pendingError, currentLocalPath, currentFileName, currentRemoteDirectory, multiple).ConfigureAwait(false);
        }
        
        // A download stream supplied by the caller is closed only after all files are done, and
        // only when closeStreams is set.
        if((downloadStream != null) && closeStreams)
        {
          try
          {
            downloadStream.Close();
          }
          catch(IOException)
          {
          }
        }
      }
      finally
      {
        await CloseAndWaitAsync().ConfigureAwait(false);
      }

      return;
    }
    /// <summary>
    /// Removes the channel if there is one, ignores any exception from that, and always clears the
    /// field so that the next StartScpSessionAsync opens a fresh channel.
    /// </summary>
    private async Task CloseChannelAsync()
    {
      try
      {
        if(channel != null)
        {
          await RemoveChannelAsync(channel).ConfigureAwait(false);
        }
      }
      catch(Exception)
      {
      }
      finally
      {
        channel = null;
      }

      return;
    }
    /// <summary>
    /// Builds an SCP warning message: status byte 1, the text, then the same terminator that
    /// ReadResponseAsync searches for.
    /// </summary>
    private async Task SendWarningAsync(string message)
    {
      ByteAccumulator buffer = new ByteAccumulator();
      buffer.AppendByte(1);
      buffer.AppendString(message);
      buffer.Append(LicenseChecker._RsB);
      await WriteAllAsync(channel, buffer.ToArray()).ConfigureAwait(false);
      return;
    }
    private async Task<string> ReadAckAsync()
    {
      return await ReadResponseAsync(false).ConfigureAwait(false);
    }
    /// <summary>
    /// A single zero byte, the SCP acknowledgement that means success.
    /// </summary>
    private static byte[] AckByte = new byte[1];
    private static char LocalSeparator = FilePath.Separator;
    /// <summary>
    /// Parses one message from responseBuffer. A leading 0 byte is an acknowledgement and returns
    /// an empty string. A leading 1 or 2 starts a message, ended by the LicenseChecker._RsB
    /// terminator, that is thrown as ErrorServer or ErrorProtocol2. Anything else is a text line,
    /// returned without its terminator. With checkErrors false it keeps calling WaitForDataAsync
    /// until a complete message arrives, the session ends or the connection drops (code 1001); with
    /// checkErrors true it makes one pass and returns an empty string if nothing complete is
    /// buffered.
    /// </summary>
    private async Task<string> ReadResponseAsync(bool checkErrors)
    {
      string line = "";
      while(sessionActive || checkErrors)
      {
        await WaitForDataAsync().ConfigureAwait(false);
        if(responseBuffer.GetLength() > 0)
        {
          int end = -1;
          if(responseBuffer.ByteAt(0) == 0)
          {
            responseBuffer.Remove(0, 1);
            return line;
          }
          else if(((responseBuffer.ByteAt(0) == 1) || (responseBuffer.ByteAt(0) == 2)))
          {
            end = responseBuffer.IndexOf(LicenseChecker._RsB);
            // An incomplete message stays in the buffer until more data arrives.
            if(end > 0)
            {
              string message = StringHelper.GetString(responseBuffer.Slice(1, end));
              // Example: byte 1, the text "no such file" and the terminator give an ErrorServer
              // exception with that text, and the whole message is removed from the buffer.
              int code = ((responseBuffer.ByteAt(0) == 1) ? ErrorServer : ErrorProtocol2);
              responseBuffer.Remove(0, end + 1);
              throw new SshException(code, message);
            }
          }
          else
          {
            end = responseBuffer.IndexOf(LicenseChecker._RsB);
            if(end > 0)
            {
              line = StringHelper.GetString(responseBuffer.Slice(0, end));
              responseBuffer.Remove(0, end + 1);
              return line
              ;
            }
          }
        }
        
        if(checkErrors == true)
        {
          return line
          ;
        }
        
        if(IsConnected() == false)
        {
          string message = "Encountered error while waiting for packet: server disconnected.";
          throw new SshException(1001, message)
          ;
        }
      }

      return line
      ;
    }
    /// <summary>
    /// A version of ReadResponseAsync that does not wait, used between upload chunks. It consumes
    /// one acknowledgement, throws a complete 1 or 2 message and drops a complete text line;
    /// incomplete data stays buffered.
    /// </summary>
    private void CheckPendingError()
    {
      if(responseBuffer.GetLength() > 0)
      {
        int end = -1;
        if(responseBuffer.ByteAt(0) == 0)
        {
          responseBuffer.Remove(0, 1);
          return ;
        }
        else if((responseBuffer.ByteAt(0) == 1) || (responseBuffer.ByteAt(0) == 2))
        {
          end = responseBuffer.IndexOf(LicenseChecker._RsB);
          if(end > 0)
          {
            string message = StringHelper.GetString(responseBuffer.Slice(1, end));
            int code = ((responseBuffer.ByteAt(0) == 1) ? ErrorServer : ErrorProtocol2);
            responseBuffer.Remove(0, end + 1);
            throw new SshException(code, message)
            ;
          }
        }
        else
        {
          end = responseBuffer.IndexOf(LicenseChecker._RsB);
          if(end > 0)
          {
            responseBuffer.Remove(0, end + 1);
          }
        }
      }
      
      return ;
    }
    /// <summary>
    /// Returns false for null. When retryAllowed is true, the error is raised as an event and true
    /// tells the caller to carry on with the next item; otherwise the error is thrown.
    /// </summary>
    private async Task<bool> ReportErrorAsync(SshException error, string localPath, string fileName, string remoteDirectory, bool retryAllowed)
    {
      if(error != null)
      {
        if(retryAllowed == true)
        {
          await RaiseErrorAsync(error.GetCode(), error.GetMessage(), localPath, fileName, remoteDirectory).ConfigureAwait(false);
          return true
          ;
        }
        
        throw error;
      }
      
      return false
      ;
    }
    /// <summary>
    /// Converts whole seconds to milliseconds before building ChunkInfo, so 90 becomes 90000.
    /// </summary>
    private string FormatTime(int seconds)
    {
      ChunkInfo time = new ChunkInfo(seconds * 1000L);
      return time.Format("MM/dd/yyyy HH:mm:ss");
    }
    /// <summary>
    /// With readFromFile true, it loads the times to send. Both become the file's last-modified
    /// time in whole seconds, or the time of a new ChunkInfo when the file does not exist, and both
    /// stay 0 when PreserveFileTime is off. Otherwise it writes lastModifiedTime to the downloaded
    /// file, except for stream downloads or when PreserveFileTime is off. A failure is reported as
    /// ErrorSetFileTime and not thrown.
    /// </summary>
    private async Task SyncFileTimeAsync(string filePath, bool readFromFile)
    {
      if(readFromFile == true)
      {
        lastModifiedTime = lastAccessedTime = 0;
        if(preserveFileTime == true)
        {
          if(new FilePath(filePath).Exists() == true)
          {
            FilePath file = new FilePath(filePath);
            // Integer division drops the milliseconds, so 1500 ms becomes 1 s.
            lastModifiedTime = (int)(file.LastModified() / 1000L);
            lastAccessedTime = lastModifiedTime;
          }
          else
          {
            lastModifiedTime = (int)(new ChunkInfo().GetTime() / 1000L);
            lastAccessedTime = lastModifiedTime;
          }
        }
        
        return ;
      }
      
      bool failed = false;
      try
      {
        if((preserveFileTime == true) && (downloadStream == null))
        {
          long time = lastModifiedTime * 1000L;
          new FilePath(filePath).SetLastModified(time);
        }
      }
      catch(Exception)
      {
        failed = true;
      }

      if(failed == true)
      {
        await OnErrorWithTokenAsync(ErrorSetFileTime, "Failed to set the file time." + "(file:" + filePath + ")", GetCancellationToken())
        .ConfigureAwait(false);
      }

      return ;
    }
    /// <summary>
    /// Receives each channel data packet. During a download's data phase the bytes go to
    /// targetStream and to progress events; at all other times, non-empty data is appended to
    /// responseBuffer for the protocol parsers.
    /// </summary>
    protected internal override async Task InvokeWithResultAsync(SshChannel2 target, Packet packet, CancellationToken token)
    {
      byte[] data = packet.ReadBlob();
      if((currentAction == ActionDownload) && (receivingData == true))
      {
        LocalFileStream stream = targetStream;
        try
        {
          // Only the bytes still expected are counted. For example, expectedSize 1000,
          // bytesReceived 900 and a 300-byte packet give count 100, bytesReceived 1000, percent
          // 100 and the end of receiving; the other 200 bytes of that packet are neither written
          // nor buffered.
          int count = (int)Math.Min((expectedSize - bytesReceived), ((long)data.Length));
          bytesReceived += count;
          if(stream != null)
          {
            await stream.WriteAsync(data, 0, count, token).ConfigureAwait(false);
          }
          
          data = StringHelper.SubArray(data, 0, count);
          // A zero expected size reports -1 as the percentage.
          int percent = ((expectedSize != 0) ? ((int)((double)bytesReceived / (((double)expectedSize)) * (100d))) : -1);
          await NotifyTransferAsync(1, currentLocalPath, currentFileName, currentRemoteDirectory, bytesReceived, percent, data).ConfigureAwait(false);
          if(bytesReceived >= expectedSize)
          {
            receivingData = false;
          }
        }
        catch(IOException ex)
        {
          string message = ("Cannot write LocalFile: " + SshException.GetMessage(ex));
          // A write failure is stored rather than thrown because this runs in the packet handler;
          // the download loop picks it up through pendingError and reports it against the current file.
          pendingError = new SshException(304, message);
          receivingData = false;
        }
      }
      else if(data.Length != 0)
      {
        responseBuffer.Append(data);
      }
      
      return ;
    }
    private static bool IsEmpty(string value)
    {
      return ((value == null) || !(value.Length > 0));
    }
    private static bool IsValidEntryName(string name)
    {
      if(IsEmpty(name) || name.Equals(".") || name.Equals(".."))
      {
        return false;
      }
      
      return (name.IndexOf('/') < 0) && (name.IndexOf('\\') < 0) && (name.IndexOf(LocalSeparator) < 0);
    }
    /// <summary>
    /// Appends each part followed by the separator: "out", ["a", "b"] and '/' give "out/a/b/", and
    /// an empty base gives "a/b/".
    /// </summary>
    private static string JoinPath(string basePath, AlgorithmList parts, char separator)
    {
      basePath = AppendSeparator(basePath, separator);
      for(int i = 0; i < parts.Count; i++)
      {
        basePath = basePath + (string)parts[i] + separator.ToString();
      }
      return basePath;
    }
    /// <summary>
    /// Empty input returns "", so joining onto an empty base gives only the following name; a path
    /// that already ends in '/' or the local separator is returned unchanged.
    /// </summary>
    private static string AppendSeparator(string path, char separator)
    {
      if(IsEmpty(path))
      {
        return "";
      }
      
      char last = path[path.Length - 1];
      if((last == LocalSeparator) || (last == '/'))
      {
        return path;
      }
      
      return path + separator.ToString();
    }
    /// <summary>
    /// Adds double quotes only when the path contains a space or a backslash and is not already
    /// quoted; "my file" gets quotes while "a.txt" stays as it is.
    /// </summary>
    private static string QuotePath(string path)
    {
      if(IsEmpty(path))
      {
        return path;
      }
      
      if((path[0] == '"') && (path[path.Length - 1] == '"'))
      {
        return path;
      }
      
      if((path.IndexOf(' ') < 0) && (path.IndexOf('\\') < 0))
      {
        return path;
      }
      
      return "\"" + path + "\"";
    }
    /// <summary>
    /// Treats '?', '*' and '&lt;' as mask characters.
    /// </summary>
    public static bool ContainsWildcard(string path)
    {
      for(int i = 0; i < path.Length; i++)
      {
        char c = path[i];
        if((c == '?') || (c == '*') || (c == '<'))
        {
          return true;
        }
      }
      return false;
    }
    /// <summary>
    /// Returns the position of the last backslash or slash, whichever comes later, so both
    /// separator styles work; returns -1 when the path has neither.
    /// </summary>
    private static int LastSeparatorIndex(string path)
    {
      int backslash = path.LastIndexOf('\\');
      int slash = path.LastIndexOf('/');
      if(backslash > slash)
      {
        slash = backslash;
      }
      return slash;
    }
    /// <summary>
    /// Examples: "/a/b" gives "/a", "/b" gives "/", "b" gives "", and "C:\b" keeps its separator,
    /// giving "C:\".
    /// </summary>
    private static string GetDirectory(string path)
    {
      int index = LastSeparatorIndex(path);
      if(index == 0)
      {
        return StringHelper.SubstringRange(path, 0, 1);
      }
      
      if(index == -1)
      {
        return "";
      }
      
      if((index > 1) && (path[index - 1] == ':'))
      {
        return StringHelper.SubstringRange(path, 0, index + 1);
      }
      
      return StringHelper.SubstringRange(path, 0, index);
    }
    /// <summary>
    /// Returns the text after the last separator, or the whole path when there is none; "/a/" gives
    /// "".
    /// </summary>
    private static string GetFileName(string path)
    {
      int index = LastSeparatorIndex(path);
      if(index == -1)
      {
        return path;
      }
      
      return StringHelper.SubstringFrom(path, index + 1);
    }
    /// <summary>
    /// Both channel callbacks end the SCP session by clearing sessionActive, which stops the
    /// download loop and any response read that is waiting.
    /// </summary>
    protected internal async override Task HandleInvocationAsync(SshChannel2 target, CancellationToken token)
    {
      sessionActive = false;
      return ;
    }
    protected internal override async Task DispatchCoreAsync(SshChannel2 target, CancellationToken token)
    {
      sessionActive = false;
      return ;
    }
    /// <summary>
    /// This and the overrides that follow forward session events to the component when one is
    /// attached, and do nothing otherwise.
    /// </summary>
    public override async Task SendDisconnectAsync(int code, string message)
    {
      if(component != null)
      {
        await component.FireConnected(code, message, GetCancellationToken()).ConfigureAwait(false);
      }
      
      return ;
    }
    public override async Task ConnectAsync(string status, int progress, string message, string detail, CancellationToken token)
    {
      if(component != null)
      {
        await component.FireConnectionStatus(status, progress, message, token).ConfigureAwait(false);
      }
      
      return ;
    }
    public override async Task OnErrorAsync(int code, string message)
    {
      if(component != null)
      {
        await component.FireDisconnected(code, message, GetCancellationToken()).ConfigureAwait(false);
      }
      
      return ;
    }
    /// <summary>
    /// Fires the error event without awaiting it, for callers that cannot await.
    /// </summary>
    public override void OnError(int code, string message)
    {
      TaskHelper.Forget(RaiseErrorAsync(code, message, "", "", ""));
      return ;
    }
    public async Task RaiseErrorAsync(int code, string message, string localPath, string fileName, string detail)
    {
      if(component != null)
      {
        await component.FireError(code, message, localPath, fileName, detail, GetCancellationToken()).ConfigureAwait(false)
        ;
      }

      return ;
    }
    /// <summary>
    /// Throughout this class, direction is 0 for uploads and 1 for downloads.
    /// </summary>
    public async Task NotifyEndTransferAsync(int direction, string localPath, string fileName, string remoteDirectory)
    {
      if(component != null)
      {
        await component.FireEndTransfer(direction, localPath, fileName, remoteDirectory, GetCancellationToken()).ConfigureAwait(false)
        ;
      }

      return ;
    }
    public async Task NotifyStartTransferAsync(int direction, string localPath, string fileName, string remoteDirectory, string[] permissions)
    {
      if(component != null)
      {
        await component.FireStartTransfer(direction, localPath, fileName, remoteDirectory, permissions, GetCancellationToken()).ConfigureAwait(false)
        ;
      }

      return ;
    }
    public async Task NotifyTransferAsync(int direction, string localPath, string fileName, string remoteDirectory, long bytesTransferred, int percent, byte[] data)
    {
      if(component != null)
      {
        await component.FireTransfer(direction, localPath, fileName, remoteDirectory, bytesTransferred, percent, data, GetCancellationToken()).ConfigureAwait(false)
        ;
      }

      return ;
    }
    /// <summary>
    /// Goes through the same error event as RaiseErrorAsync, which uses GetCancellationToken
    /// instead of the token passed in.
    /// </summary>
    public override async Task OnErrorWithTokenAsync(int code, string message, CancellationToken token)
    {
      await RaiseErrorAsync(code, message, "", "", "").ConfigureAwait(false);
      return ;
    }
  }
}

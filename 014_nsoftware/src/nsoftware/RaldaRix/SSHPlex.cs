/*
 * Wraps an AeadCiphers.SshTransferClient engine in a designer-friendly Component that exposes SSH
 * session handling, command execution and remote file operations. Each public method runs a cached
 * runtime-license check and then forwards to one engine call. Each property accessor forwards to
 * one engine getter or setter without that check. In both cases AeadCiphers.EngineException is
 * rethrown as RaldaRixException tagged "SSHPlex". The engine calls back into the Fire* methods
 * through the AeadCiphers.ClientEvents interface. Those methods fill an event-args object, raise
 * the matching public event and pass any handler exception back to the engine with SetEventError.
 * The constructor seeds engine values that mirror the DefaultValue attributes, then validates the
 * license either by runtime key or through LicenseManager.
 */
#region Using Directives
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Runtime.InteropServices;
using System.Threading;
using System.Net.Sockets;
using System.IO;
using System.Runtime.CompilerServices;
#endregion

namespace nsoftware.RaldaRix {
  #region SSHPlex Class
  /// <summary>
  ///   The SSHPlex component defines a single-channel SSH2 client that can communicate with other SSH servers, such as OpenSSH.
  /// </summary>
  [DefaultEvent("OnUploadComplete")]
  [System.ComponentModel.LicenseProviderAttribute(typeof(SSHPlexExtraValues))]
  public class SSHPlex : System.ComponentModel.Component, AeadCiphers.ClientEvents, AeadCiphers.IRuntimeLicensed {
    /// <summary>
    /// Key object for LicenseManager.LockContext and UnlockContext. UnlockContext must receive the
    /// same object that LockContext got, so both calls in the constructor use this one static
    /// instance.
    /// </summary>
    private static readonly object licenseManagerLock = new object();
    /// <summary>
    /// Read by GetHttpContext, where a non-null value wins over GetHttpContextBase. Nothing in this
    /// class assigns it after initialization.
    /// </summary>
    private static object httpCtx = null;
    /// <summary>
    /// The engine that every method, property and Fire* path goes through. It is built in the
    /// constructor with this component as its callback sink and is disposed in MyDispose.
    /// </summary>
    private AeadCiphers.SshTransferClient obj;
    /// <summary>
    /// Lock object shared with the engine through its constructor and locked by InvokeEvent while
    /// it waits for a posted handler.
    /// </summary>
    private Object syncObj;
    /// <summary>
    /// Runtime license key. It comes from the constructor argument or the RuntimeLicense setter,
    /// and RTKCheck, the LicenseInfo lookup and the FIPS branch of Config all pass it on as is.
    /// </summary>
    private String rtk;
    /// <summary>
    /// Becomes true after the first RTKCheck that returns without throwing. Nothing here resets it,
    /// so a key assigned later through RuntimeLicense is not checked again.
    /// </summary>
    private bool rtk_pass;
    /// <summary>
    /// License returned by the plain LicenseManager.Validate path. It stays null when a runtime key
    /// is given or when the HTTP-context path validates, and MyDispose disposes it.
    /// </summary>
    private License lob = null;
    /// <summary>
    /// Context for raising events. When it is null or equals SynchronizationContext.Current, the
    /// Fire* methods call handlers directly on the thread that raised them.
    /// </summary>
    private System.Threading.SynchronizationContext invoker = null;

    #region Event Handler Delegates

    /// <summary>
    /// Every handler delegate has the same shape: a sender and an event-specific args type. Each
    /// Fire* method passes this component as the sender.
    /// </summary>
    public delegate void OnAppendCompleteHandler(object sender, SSHPlexAppendCompleteEventArgs e);
    public delegate void OnConnectedHandler(object sender, SSHPlexConnectedEventArgs e);
    public delegate void OnConnectionStatusHandler(object sender, SSHPlexConnectionStatusEventArgs e);
    public delegate void OnCreateFileCompleteHandler(object sender, SSHPlexCreateFileCompleteEventArgs e);
    public delegate void OnDeleteFileCompleteHandler(object sender, SSHPlexDeleteFileCompleteEventArgs e);
    public delegate void OnDirListHandler(object sender, SSHPlexDirListEventArgs e);
    public delegate void OnDisconnectedHandler(object sender, SSHPlexDisconnectedEventArgs e);
    public delegate void OnDownloadCompleteHandler(object sender, SSHPlexDownloadCompleteEventArgs e);
    public delegate void OnEndTransferHandler(object sender, SSHPlexEndTransferEventArgs e);
    public delegate void OnErrorHandler(object sender, SSHPlexErrorEventArgs e);
    public delegate void OnExecuteCompleteHandler(object sender, SSHPlexExecuteCompleteEventArgs e);
    public delegate void OnListDirectoryCompleteHandler(object sender, SSHPlexListDirectoryCompleteEventArgs e);
    public delegate void OnLogHandler(object sender, SSHPlexLogEventArgs e);
    public delegate void OnMakeDirectoryCompleteHandler(object sender, SSHPlexMakeDirectoryCompleteEventArgs e);
    public delegate void OnRemoveDirectoryCompleteHandler(object sender, SSHPlexRemoveDirectoryCompleteEventArgs e);
    public delegate void OnRenameFileCompleteHandler(object sender, SSHPlexRenameFileCompleteEventArgs e);
    public delegate void OnSSHCustomAuthHandler(object sender, SSHPlexSSHCustomAuthEventArgs e);
    public delegate void OnSSHKeyboardInteractiveHandler(object sender, SSHPlexSSHKeyboardInteractiveEventArgs e);
    public delegate void OnSSHServerAuthenticationHandler(object sender, SSHPlexSSHServerAuthenticationEventArgs e);
    public delegate void OnSSHStatusHandler(object sender, SSHPlexSSHStatusEventArgs e);
    public delegate void OnStartTransferHandler(object sender, SSHPlexStartTransferEventArgs e);
    public delegate void OnStderrHandler(object sender, SSHPlexStderrEventArgs e);
    public delegate void OnStdoutHandler(object sender, SSHPlexStdoutEventArgs e);
    public delegate void OnTransferHandler(object sender, SSHPlexTransferEventArgs e);
    public delegate void OnUpdateFileAttributesCompleteHandler(object sender, SSHPlexUpdateFileAttributesCompleteEventArgs e);
    public delegate void OnUploadCompleteHandler(object sender, SSHPlexUploadCompleteEventArgs e);

    #endregion
    /// <summary>
    /// Returns httpCtx when it is non-null and otherwise the result of GetHttpContextBase. Any
    /// exception becomes null, so the constructor treats a failed lookup the same as having no
    /// context.
    /// </summary>
    static object GetHttpContext() {
      try {
        return httpCtx ?? GetHttpContextBase();
      } catch {
        return null;
      }
    }

    /// <summary>
    /// Always returns null, so GetHttpContext can only produce what httpCtx holds.
    /// </summary>
    static object GetHttpContextBase() {
      return null;
    }

    #region Constructors

    /// <summary>
    /// The three short constructors all chain to the full one, filling in a null container, a null
    /// key or both. With a null key, licensing goes through LicenseManager.
    /// </summary>
    public SSHPlex() : this((System.ComponentModel.IContainer) null, null) {}
    public SSHPlex(string rtk) : this((System.ComponentModel.IContainer) null, rtk) {}
    public SSHPlex(System.ComponentModel.IContainer container) : this(container, null) {}
    /// <summary>
    /// Order of work: register with the container, build and seed the engine, then settle the
    /// license by exactly one of three paths (runtime key, HTTP runtime context, or plain
    /// LicenseManager validation).
    /// </summary>
    public SSHPlex(System.ComponentModel.IContainer container, string rtk) {
      // Once added, the container disposes this component when the container itself is disposed.
      if (container != null)
        container.Add(this);
      // An EngineException raised while seeding is swallowed. The seeding stops at the failing
      // call and the license steps below still run.
      try {
        syncObj = new Object();
        // Passing this lets the engine call the Fire* methods through ClientEvents. Passing
        // syncObj gives the engine and InvokeEvent one shared lock.
        obj = new AeadCiphers.SshTransferClient(this, syncObj);
        obj.SetProductName("RaldaRix");
        obj.SetBuildNumber("9786");
        // Each setter from here to SetTimeout pairs with a property further down and matches its
        // DefaultValue attribute. For example, SetLocalFile("0600") pairs with FilePermissions
        // "0600", SetMaxChannelCountInternal(22) with SSHPort 22, and SetTimeout(60) with Timeout
        // 60. The designer skips serializing a value equal to its DefaultValue, so changing one
        // side without the other makes designer-generated code lose or repeat settings.
        obj.SetChannelType(0);
        obj.SetLocalFile("0600");
        obj.SetStringOption("");
        obj.SetLocalPort(0);
        obj.SetBooleanOption(false);
        obj.ChangeDirectory("");
        obj.SetAuthMode(2);
        obj.SetCompressionAlgorithms("none,zlib");
        obj.SetCipherAlgorithms("aes256-ctr,aes192-ctr,aes128-ctr,3des-ctr,aes256-gcm@openssh.com,aes128-gcm@openssh.com,chacha20-poly1305@openssh.com");
        obj.SetRemoteVersion2("");
        obj.SetPassword("");
        // Seeds the value that the SSHPort property reads back as its default of 22.
        obj.SetMaxChannelCountInternal(22);
        obj.SetUsername("");
        obj.SetOffset(0);
        // Timeout starts at 60, in line with that property's DefaultValue.
        obj.SetTimeout(60);
      } catch (AeadCiphers.EngineException) {
      }

      // If the runtime key has been given
      if (rtk != null) {
        // An explicit key is stored first because RTKCheck reads the rtk field.
        this.rtk = rtk;
        // This runs outside the engine try block, so a rejected key surfaces as whatever
        // CheckRuntimeKey throws and the constructor fails.
        RTKCheck();
        // Returning here skips LicenseManager entirely, so lob stays null on this path.
        return;
      }

      // The second path applies only when an HTTP context is found and LicenseManager reports
      // runtime usage mode. Both conditions must hold; otherwise control falls through to the
      // plain Validate call at the end.
      if (GetHttpContext() != null && System.ComponentModel.LicenseManager.CurrentContext.UsageMode == System.ComponentModel.LicenseUsageMode.Runtime) {
        // CurrentContext is process-wide, so this lock stops two threads that are building
        // components from interleaving the swap and restore below.
        lock (typeof(System.ComponentModel.LicenseManager)) {

          // Saved so the finally block can put the caller's license context back whether
          // validation passes or throws.
          System.ComponentModel.LicenseContext savedContext = System.ComponentModel.LicenseManager.CurrentContext;
          try {
            // Installs the engine's runtime license context for the duration of this one
            // validation.
            System.ComponentModel.LicenseManager.CurrentContext = new AeadCiphers.RuntimeLicenseContext();

            // While locked, CurrentContext cannot be changed by other code until UnlockContext is
            // called with the same key object.
            System.ComponentModel.LicenseManager.LockContext(licenseManagerLock);
            // The returned License is discarded here, so lob stays null on this path.
            System.ComponentModel.LicenseManager.Validate(typeof(SSHPlex), this);
            return;
          } catch (Exception) {
            // Any exception, a failed license check included, is swallowed, and the constructor
            // returns normally.
            return;
          } finally {
            // Unlocking must come before restoring, because setting CurrentContext while it is
            // locked throws InvalidOperationException.
            System.ComponentModel.LicenseManager.UnlockContext(licenseManagerLock);
            System.ComponentModel.LicenseManager.CurrentContext = savedContext;
          }
        }
      }

      // Default path. Validate throws LicenseException when no valid license is found. Otherwise
      // the License is kept in lob so that Dispose can release it.
      lob = System.ComponentModel.LicenseManager.Validate(typeof(SSHPlex), this);
    }

    #endregion

    #region Destructors

    /// <summary>
    /// Disposes the license before the engine. lob is set to null, so a repeated call skips it. obj
    /// keeps its reference and is disposed again on each call.
    /// </summary>
    private void MyDispose() {
      if (lob != null) {
        lob.Dispose();
        lob = null;
      }
      // The null check covers the case where obj was never assigned.
      if (this.obj != null) {
        this.obj.Dispose();
      }
    }

    /// <summary>
    /// base.Dispose sits in finally so that container removal and the Disposed event still happen
    /// when MyDispose throws.
    /// </summary>
    protected override void Dispose(bool disposing) {
      try {
        MyDispose();
      } finally{
        // The disposing flag goes only to the base class. MyDispose runs the same way for both
        // values.
        base.Dispose(disposing);
      }
    }

    #endregion

    /// <summary>
    ///   If set to a valid Control, all event calls are synchronized through it.
    /// </summary>
    [Description("If set to a valid Control, all event calls are synchronized through it.")]
    [DefaultValue(null)]
    [Browsable(true)]
    public SynchronizationContext InvokeThrough {
      // Both accessors throw RaldaRixException on every call. This property neither reads nor
      // writes the invoker field.
      get { throw new RaldaRixException("InvokeThrough is not supported in net6.0", null, "SSHPlex"); }
      set { throw new RaldaRixException("InvokeThrough is not supported in net6.0", null, "SSHPlex"); }
    }

    /// <summary>
    /// Runs a handler on the invoker context and blocks the raising thread until the handler has
    /// finished. DynamicInvoke receives (this, args), which matches every handler delegate's sender
    /// and args pair.
    /// </summary>
    private void InvokeEvent(System.Delegate onEventDelegate, object onEventArgs) {

      // Captured by the posted lambda. It is written on the context's thread and read by the wait
      // loop below.
      bool finished = false;

      // The syncObj lock is taken before posting and held through the wait.
      lock (syncObj) {
        // Post queues the callback and returns at once. The loop below is what turns it into a
        // blocking call.
        invoker.Post((obj) => {
          try {
            onEventDelegate.DynamicInvoke(new[] { this, onEventArgs });
          } finally {
            // Set in finally so the wait loop ends even when the handler throws on the context's
            // thread.
            finished = true;
          }
        }, null);

        // SynchronizationContext.Post is non-blocking. In case event raiser expects no exception,
        // block until event handler has finished.
        while (!finished) {
          // Calls ThreadWaiter.Wait with syncObj and a limit of 10, then rechecks finished after
          // each return until the posted handler has run.
          AeadCiphers.ThreadWaiter.Wait(syncObj, 10);
        }
      }
    }

    #region SSHPlex Methods

    /// <summary>
    ///   Appends data to the end of the current file being uploaded.
    /// </summary>
    public string Append() {
      // Every public operation checks the runtime key first. Engine errors are converted to
      // RaldaRixException tagged "SSHPlex", so callers only see that type.
      RTKCheck();
      // The result is whatever the engine's GetLastOutput returns. Nothing is passed to the
      // engine, and any file or data selection comes from state set earlier through the
      // properties.
      try {
        // RTKCheck runs before this try, so its exceptions leave the method unconverted. Only
        // engine failures here become RaldaRixException.
        return obj.GetLastOutput();
      } catch (AeadCiphers.EngineException e) {
        throw new RaldaRixException(e, "SSHPlex");
      }
    }

      /// <summary>
      ///   Cancels the operation that matches the OperationId given.
      /// </summary>
      /// <param name="operationId">The OperationId of the operation to cancel.</param>
      public void CancelOperation(string operationId) {
        // Every method body from here on has the same shape: a license check outside the try, then
        // one forwarded engine call inside it.
        RTKCheck();
        try {
          // The ID is passed through unchanged. The same IDs appear as keys in Operations and as
          // _OperationId in the completion and transfer event args.
          obj.CancelOperation(operationId);
        } catch (AeadCiphers.EngineException e) {
          throw new RaldaRixException(e, "SSHPlex");
        }
      }
      /// <summary>
      ///   Changes the remote path to the provided string.
      /// </summary>
      /// <param name="remotePath">The path to be changed to on the server.</param>
      public void ChangeRemotePath(string remotePath) {
        RTKCheck();
        try {
          // The path text goes to the engine's SendText. No local validation or trimming happens.
          obj.SendText(remotePath);
        } catch (AeadCiphers.EngineException e) {
          throw new RaldaRixException(e, "SSHPlex");
        }
      }
      /// <summary>
      ///   Checks if a remote file exists.
      /// </summary>
      public bool CheckFileExists() {
        RTKCheck();
        try {
          // Returns the engine's CanAppend result as is. This method takes no file name, so the
          // file checked is whatever the engine already holds.
          return obj.CanAppend();
        } catch (AeadCiphers.EngineException e) {
          throw new RaldaRixException(e, "SSHPlex");
        }
      }

    /// <summary>
    ///   Processes a configuration string and returns the resulting value.
    /// </summary>
    public string Config(string configurationString) {
      // Five keys (NodeID, BuildInfo, MajorVersion, LicenseInfo and the SetEditionAndPlat= prefix)
      // are answered here and return before RTKCheck. They work even while the runtime key is not
      // yet accepted.
      if (configurationString == "NodeID") {
        return AeadCiphers.MachineIdentity.GetNodeId();
      }
      else if (configurationString == "BuildInfo") {
        // BuildInfo combines the major version "26" with the build number "9786" that the
        // constructor passes to SetBuildNumber.
        return "26.0.9786";
      }
      else if (configurationString == "MajorVersion") {
        return "26";
      }
      else if (configurationString == "LicenseInfo") {
        // The key is passed as stored in rtk, which may be null when no runtime key has been
        // supplied.
        return AeadCiphers.RuntimeLicenseHelper.GetLicenseInfo(20, typeof(SSHPlex), rtk, "");
      }
      else if (configurationString.StartsWith("SetEditionAndPlat=", StringComparison.InvariantCulture)) {
        // Everything after the prefix goes through. For "SetEditionAndPlat=X", the helper receives
        // "X", and the method returns an empty string without touching the engine.
        AeadCiphers.RuntimeLicenseHelper.SetEditionAndPlatform(configurationString.Substring("SetEditionAndPlat=".Length));
        return "";
      }
      else if (configurationString != null && configurationString.Trim().StartsWith("UseFIPSCompliantAPI", StringComparison.CurrentCultureIgnoreCase) && configurationString.IndexOf('=') > 0) {
        // Unlike the branches above, this one does not return. After FIPS mode is enabled, the
        // full string still passes through RTKCheck and reaches the engine's Config.
        AeadCiphers.RuntimeLicenseHelper.EnableFipsMode(rtk);
      }
      // Every key other than those answered above is checked against the license and then passed
      // to the engine. Engine errors are rethrown as RaldaRixException.
      RTKCheck();
      // Any other key, including unknown ones, goes to the engine, which decides the returned
      // value.
      try {
        return obj.Config(configurationString);
      } catch (AeadCiphers.EngineException e) {
        throw new RaldaRixException(e, "SSHPlex");
      }
    }

      /// <summary>
      ///   Connects to the host.
      /// </summary>
      public void Connect() {
        RTKCheck();
        try {
          // Starts the engine session with no arguments and relies on the host, port and
          // credentials already stored through the properties. SSHLogon instead passes the host
          // and port directly.
          obj.StartSession();
        } catch (AeadCiphers.EngineException e) {
          throw new RaldaRixException(e, "SSHPlex");
        }
      }
      /// <summary>
      ///   Creates an empty file, if one does not already exist under the provided name.
      /// </summary>
      /// <param name="fileName">The name of the new file to be created.</param>
      public string CreateFile(string fileName) {
        RTKCheck();
        try {
          // The file name goes to the engine's ReadFile, and its string result is returned
          // unchanged. The outcome is reported separately through OnCreateFileComplete.
          return obj.ReadFile(fileName);
        } catch (AeadCiphers.EngineException e) {
          throw new RaldaRixException(e, "SSHPlex");
        }
      }
      /// <summary>
      ///   Deletes the remote file.
      /// </summary>
      /// <param name="fileName">The name of the file to be deleted.</param>
      public string DeleteFile(string fileName) {
        RTKCheck();
        try {
          // Forwards to the engine's ResolveFileName. The completion arrives through
          // OnDeleteFileComplete with matching remote file and path values.
          return obj.ResolveFileName(fileName);
        } catch (AeadCiphers.EngineException e) {
          throw new RaldaRixException(e, "SSHPlex");
        }
      }
      /// <summary>
      ///    Terminates the connection to the host.
      /// </summary>
      public void Disconnect() {
        RTKCheck();
        try {
          // Forwards to the engine's Disconnect. SSHLogoff forwards to Logoff, a separate engine
          // call.
          obj.Disconnect();
        } catch (AeadCiphers.EngineException e) {
          throw new RaldaRixException(e, "SSHPlex");
        }
      }

    /// <summary>
    ///   Processes events from the internal message queue.
    /// </summary>
    public void DoEvents() {
      RTKCheck();
      try {
        // Forwards to the engine's DisposeChannels with no arguments.
        obj.DisposeChannels();
      } catch (AeadCiphers.EngineException e) {
        throw new RaldaRixException(e, "SSHPlex");
      }
    }

      /// <summary>
      ///   Downloads the remote file indicated by RemoteFile to the local file indicated by LocalFile.
      /// </summary>
      public string Download() {
        RTKCheck();
        try {
          // The engine's DownloadToString result is returned as is. Progress and completion come
          // through OnStartTransfer, OnTransfer, OnEndTransfer and OnDownloadComplete.
          return obj.DownloadToString();
        } catch (AeadCiphers.EngineException e) {
          throw new RaldaRixException(e, "SSHPlex");
        }
      }
      /// <summary>
      ///   Executes a command on an exec type channel.
      /// </summary>
      /// <param name="command">The command to execute.</param>
      public string Execute(string command) {
        RTKCheck();
        try {
          // The command text is forwarded unchanged to ExecuteCommandText. Output arrives through
          // OnStdout and OnStderr, and the exit status through OnExecuteComplete.
          return obj.ExecuteCommandText(command);
        } catch (AeadCiphers.EngineException e) {
          throw new RaldaRixException(e, "SSHPlex");
        }
      }
      /// <summary>
      ///   Interrupts the current file transfer or program execution.
      /// </summary>
      public void Interrupt() {
        RTKCheck();
        try {
          // Forwards to the engine's CloseSession, which differs from both Disconnect and
          // SSHLogoff.
          obj.CloseSession();
        } catch (AeadCiphers.EngineException e) {
          throw new RaldaRixException(e, "SSHPlex");
        }
      }
      /// <summary>
      ///   Lists the contents of the current remote directory.
      /// </summary>
      public string ListDirectory() {
        RTKCheck();
        try {
          // The string comes from the engine. Individual entries arrive through OnDirList, and the
          // DirList property reads the listing the engine keeps.
          return obj.ListDirectoryText();
        } catch (AeadCiphers.EngineException e) {
          throw new RaldaRixException(e, "SSHPlex");
        }
      }
      /// <summary>
      ///   Creates a new directory on the remote server.
      /// </summary>
      /// <param name="newDir">The name of the new directory.</param>
      public string MakeDirectory(string newDir) {
        RTKCheck();
        try {
          // The directory name is forwarded unchanged, and the completion comes back through
          // OnMakeDirectoryComplete.
          return obj.MakeDirectoryText(newDir);
        } catch (AeadCiphers.EngineException e) {
          throw new RaldaRixException(e, "SSHPlex");
        }
      }
      /// <summary>
      ///   Queries the file attributes on the file specified by RemoteFile.
      /// </summary>
      public void QueryFileAttributes() {
        RTKCheck();
        try {
          // Takes no file argument. The engine uses whatever target it currently holds, and the
          // result is read back through the FileAttributes property.
          obj.RequestAttributes();
        } catch (AeadCiphers.EngineException e) {
          throw new RaldaRixException(e, "SSHPlex");
        }
      }
      /// <summary>
      ///   Returns the current path of the file or directory on the remote server.
      /// </summary>
      public string QueryRemotePath() {
        RTKCheck();
        try {
          // Forwards to the engine's GetCurrentDirectory and returns its value.
          return obj.GetCurrentDirectory();
        } catch (AeadCiphers.EngineException e) {
          throw new RaldaRixException(e, "SSHPlex");
        }
      }
      /// <summary>
      ///   Removes an existing directory on the remote server.
      /// </summary>
      /// <param name="dirName">The name of the directory to be deleted.</param>
      public string RemoveDirectory(string dirName) {
        RTKCheck();
        try {
          // The completion event carries both the directory name and the remote path, so a handler
          // can tell concurrent removals apart.
          return obj.RemoveDirectoryText(dirName);
        } catch (AeadCiphers.EngineException e) {
          throw new RaldaRixException(e, "SSHPlex");
        }
      }
      /// <summary>
      ///   Renames the remote file indicated by RemoteFile to the name provided.
      /// </summary>
      /// <param name="newName">The name the file will be changed to.</param>
      public string RenameFile(string newName) {
        RTKCheck();
        try {
          // Only the new name is passed. The file being renamed is the one the engine already
          // holds.
          return obj.RenameFileText(newName);
        } catch (AeadCiphers.EngineException e) {
          throw new RaldaRixException(e, "SSHPlex");
        }
      }
      /// <summary>
      /// Sends the provided command text to the server.
      /// </summary>
      /// <param name="command">The command text to send.</param>
      public void SendCommand(string command) {
        RTKCheck();
        try {
          // Forwards the command text to the engine's SendCommand. Compare SendStdinText, which
          // uses SendString.
          obj.SendCommand(command);
        } catch (AeadCiphers.EngineException e) {
          throw new RaldaRixException(e, "SSHPlex");
        }
      }
      /// <summary>
      /// Sends the provided data directly to Stdin.
      /// </summary>
      /// <param name="data">The data to send.</param>
      public void SendStdinBytes(byte[] data) {
        RTKCheck();
        try {
          // The byte array goes to the engine without a copy being made here.
          obj.SendBytes(data);
        } catch (AeadCiphers.EngineException e) {
          throw new RaldaRixException(e, "SSHPlex");
        }
      }
      /// <summary>
      /// Sends the provided text directly to Stdin.
      /// </summary>
      /// <param name="text">The text to send.</param>
      public void SendStdinText(string text) {
        RTKCheck();
        try {
          // The text goes to the engine's SendString without conversion here. Charset handling, if
          // any, is left to the engine.
          obj.SendString(text);
        } catch (AeadCiphers.EngineException e) {
          throw new RaldaRixException(e, "SSHPlex");
        }
      }
      /// <summary>
      /// Sets the stream used for downloads.
      /// </summary>
      /// <param name="downloadStream">The stream to download the contents of the file into when doing a download.</param>
      public void SetDownloadStream(System.IO.Stream downloadStream) {
        RTKCheck();
        try {
          // The caller's Stream is wrapped by ScpIO.StreamAdapter.FromStream, and the adapter, not
          // the Stream, reaches the engine's SetAttributeValues.
          obj.SetAttributeValues(ScpIO.StreamAdapter.FromStream(downloadStream));
        } catch (AeadCiphers.EngineException e) {
          throw new RaldaRixException(e, "SSHPlex");
        }
      }
      /// <summary>
      /// Sets the stream used for uploads.
      /// </summary>
      /// <param name="uploadStream">The stream to use to get the data to upload when doing an upload.</param>
      public void SetUploadStream(System.IO.Stream uploadStream) {
        RTKCheck();
        try {
          // The upload stream is wrapped the same way and handed to SetAttributeSettings, a
          // different engine setter from the download stream's.
          obj.SetAttributeSettings(ScpIO.StreamAdapter.FromStream(uploadStream));
        } catch (AeadCiphers.EngineException e) {
          throw new RaldaRixException(e, "SSHPlex");
        }
      }
      /// <summary>
      ///   Disconnects from the SSH host.
      /// </summary>
      public void SSHLogoff() {
        RTKCheck();
        try {
          // Forwards to the engine's Logoff.
          obj.Logoff();
        } catch (AeadCiphers.EngineException e) {
          throw new RaldaRixException(e, "SSHPlex");
        }
      }
      /// <summary>
      ///   Creates a TCP connection to the host and performs the handshake for the secure connection.
      /// </summary>
      /// <param name="SSHHost">The address of the Secure Shell (SSH) host.</param>
      /// <param name="SSHPort">The port on the Secure Shell (SSH) server where the SSH service is running.</param>
      public void SSHLogon(string SSHHost, int SSHPort) {
        RTKCheck();
        try {
          // The host and port arguments go straight to ConnectTo. The SSHHost and SSHPort
          // properties are not read or updated here.
          obj.ConnectTo(SSHHost, SSHPort);
        } catch (AeadCiphers.EngineException e) {
          throw new RaldaRixException(e, "SSHPlex");
        }
      }
      /// <summary>
      ///   Updates the file attributes on the file specified by RemoteFile.
      /// </summary>
      public string UpdateFileAttributes() {
        RTKCheck();
        try {
          // Takes no arguments. The engine applies the attributes it holds, such as those set
          // through FileAttributes, and the outcome comes back through
          // OnUpdateFileAttributesComplete.
          return obj.UpdateFileAttributesText();
        } catch (AeadCiphers.EngineException e) {
          throw new RaldaRixException(e, "SSHPlex");
        }
      }
      /// <summary>
      ///   Uploads the local file indicated by LocalFile to the file indicated by RemoteFile.
      /// </summary>
      public string Upload() {
        RTKCheck();
        try {
          // Returns the engine's UploadText result. Completion is reported through
          // OnUploadComplete, and progress through the transfer events.
          return obj.UploadText();
        } catch (AeadCiphers.EngineException e) {
          throw new RaldaRixException(e, "SSHPlex");
        }
      }

    #endregion

    #region SSHPlex Properties
    /// <summary>
    ///   Specifies the channel type to be used by the component.
    /// </summary>
    [DefaultValue(SSHPlexChannelTypes.cstSShell)]
    [Category("SSHPlex")]
    [Description("Specifies the channel type to be used by the component.")]
    [Browsable(true)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    public SSHPlexChannelTypes ChannelType {
      // Property accessors skip RTKCheck and only convert engine errors. They can be read and set
      // before the runtime key has been checked.
      get {
        try {
          // The engine returns an int cast straight to the enum with no range check, so a value
          // with no named member comes back as an unnamed enum value.
          return (SSHPlexChannelTypes) obj.GetChannelType();
        } catch (AeadCiphers.EngineException e) {
          throw new RaldaRixException(e, "SSHPlex");
        }
      }
      set {
        try {
          // The enum is stored as its underlying int. The constructor seeds 0.
          obj.SetChannelType((int) value);
        } catch (AeadCiphers.EngineException e){ throw new RaldaRixException(e, "SSHPlex");
        }
      }
    }

    /// <summary>
    ///   Whether the component is connected.
    /// </summary>
    [DefaultValue(false)]
    [Category("SSHPlex")]
    [Browsable(false)]
    [Description("Whether the component is connected.")]
    [ReadOnly(true)]
    [DesignerSerializationVisibilityAttribute(DesignerSerializationVisibility.Hidden)]
    public bool Connected {
      // Read-only. It reports the engine's IsConnected result and cannot be set through this
      // component.
      get {
        try {
          return obj.IsConnected();
        } catch (AeadCiphers.EngineException e) {
          throw new RaldaRixException(e, "SSHPlex");
        }
      }
    }

    /// <summary>
    ///   Collection of entries resulting in the last directory listing.
    /// </summary>
    [Category("SSHPlex")]
    [Description("Collection of entries resulting in the last directory listing.")]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    [Browsable(false)]
    public DirEntryList DirList {
      // A new DirEntryList wraps the engine's listing on each read, so two reads give two
      // different objects. Keep one reference when iterating repeatedly.
      get {
        try {
          return new DirEntryList(this.obj.GetDirectoryListing(), true);
        } catch (AeadCiphers.EngineException e) {
          throw new RaldaRixException(e, "SSHPlex");
        }
      }
    }

    /// <summary>
    ///   The attributes of the RemoteFile .
    /// </summary>
    [Category("SSHPlex")]
    [Description("The attributes of the RemoteFile .")]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    [Browsable(false)]
    public SFTPFileAttributes FileAttributes {
      // Getter and setter both pass null through as null. Otherwise the engine's SftpAttributes
      // are wrapped in an SFTPFileAttributes on read and unwrapped on write.
      get {
        try {
          AeadCiphers.SftpAttributes val = obj.GetFileAttributes();
          return (val == null) ? null : new SFTPFileAttributes(val);
        } catch (AeadCiphers.EngineException e) {
          throw new RaldaRixException(e, "SSHPlex");
        }
      }
      set {
        try {
          // Assigning null clears the engine's attributes rather than throwing.
          obj.SetFileAttributes(value == null ? null : value.Unwrap());
        } catch (AeadCiphers.EngineException e){ throw new RaldaRixException(e, "SSHPlex");
        }
      }
    }

    /// <summary>
    /// Found by the designer through the ShouldSerialize naming pattern, even though it is private.
    /// It calls the getter, so engine failures surface as RaldaRixException during serialization.
    /// </summary>
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    private bool ShouldSerializeFileAttributes() {
      return FileAttributes != null;
    }

    /// <summary>
    ///   The file permissions for the RemoteFile .
    /// </summary>
    [DefaultValue("0600")]
    [Category("SSHPlex")]
    [Description("The file permissions for the RemoteFile .")]
    [Browsable(true)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    public string FilePermissions {
      // Reads through GetLocalFile and writes through SetLocalFile. The constructor's
      // SetLocalFile("0600") is what matches the "0600" DefaultValue.
      get {
        try {
          return obj.GetLocalFile();
        } catch (AeadCiphers.EngineException e) {
          throw new RaldaRixException(e, "SSHPlex");
        }
      }
      set {
        try {
          obj.SetLocalFile(value);
        } catch (AeadCiphers.EngineException e){ throw new RaldaRixException(e, "SSHPlex");
        }
      }
    }

    /// <summary>
    ///   A set of properties related to firewall access.
    /// </summary>
    [Category("SSHPlex")]
    [Description("A set of properties related to firewall access.")]
    [Browsable(true)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
    public Firewall Firewall {
      // Wraps the engine's NativeFirewall in a Firewall on each read and unwraps it on write. Null
      // stays null both ways.
      get {
        try {
          AeadCiphers.NativeFirewall val = obj.GetFirewall();
          return (val == null) ? null : new Firewall(val);
        } catch (AeadCiphers.EngineException e) {
          throw new RaldaRixException(e, "SSHPlex");
        }
      }
      set {
        try {
          obj.SetFirewall(value == null ? null : value.Unwrap());
        } catch (AeadCiphers.EngineException e){ throw new RaldaRixException(e, "SSHPlex");
        }
      }
    }

    /// <summary>
    /// Designer serialization hook for Firewall. Content visibility means the designer writes the
    /// nested members instead of one value.
    /// </summary>
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    private bool ShouldSerializeFirewall() {
      return this.Firewall != null;
    }

    /// <summary>
    ///   The path to a local file for upload or download.
    /// </summary>
    [DefaultValue("")]
    [Category("SSHPlex")]
    [Description("The path to a local file for upload or download.")]
    [Browsable(true)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    public string LocalFile {
      // Reads through GetSpecialPath and writes through SetStringOption. The constructor's
      // SetStringOption("") matches the empty DefaultValue.
      get {
        try {
          return obj.GetSpecialPath();
        } catch (AeadCiphers.EngineException e) {
          throw new RaldaRixException(e, "SSHPlex");
        }
      }
      set {
        try {
          obj.SetStringOption(value);
        } catch (AeadCiphers.EngineException e){ throw new RaldaRixException(e, "SSHPlex");
        }
      }
    }

    /// <summary>
    ///   The name of the local host or user-assigned IP interface through which connections are initiated or accepted.
    /// </summary>
    [DefaultValue("")]
    [Category("SSHPlex")]
    [Description("The name of the local host or user-assigned IP interface through which connections are initiated or accepted.")]
    [Browsable(true)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string LocalHost {
      // Unlike most properties here, the constructor does not seed this one, and Hidden visibility
      // keeps the designer from writing it at all.
      get {
        try {
          return obj.GetLocalHost();
        } catch (AeadCiphers.EngineException e) {
          throw new RaldaRixException(e, "SSHPlex");
        }
      }
      set {
        try {
          obj.SetLocalHost(value);
        } catch (AeadCiphers.EngineException e){ throw new RaldaRixException(e, "SSHPlex");
        }
      }
    }

    /// <summary>
    ///   The TCP port in the local host where the component binds.
    /// </summary>
    [DefaultValue(0)]
    [Category("SSHPlex")]
    [Description("The TCP port in the local host where the component binds.")]
    [Browsable(true)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    public int LocalPort {
      // Forwards to GetLocalPort and SetLocalPort. The constructor seeds 0, matching the
      // DefaultValue.
      get {
        try {
          return obj.GetLocalPort();
        } catch (AeadCiphers.EngineException e) {
          throw new RaldaRixException(e, "SSHPlex");
        }
      }
      set {
        try {
          obj.SetLocalPort(value);
        } catch (AeadCiphers.EngineException e){ throw new RaldaRixException(e, "SSHPlex");
        }
      }
    }

    /// <summary>
    ///   This collection contains all running operations.
    /// </summary>
    [Category("SSHPlex")]
    [Description("This collection contains all running operations.")]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    [Browsable(false)]
    public SSHPlexOperationMap Operations {
      // Builds a fresh SSHPlexOperationMap from the engine's pending operations on each read. Its
      // keys are the operation IDs that CancelOperation accepts.
      get {
        try {
          return new SSHPlexOperationMap(this.obj.GetPendingOperations());
        } catch (AeadCiphers.EngineException e) {
          throw new RaldaRixException(e, "SSHPlex");
        }
      }
    }

    /// <summary>
    ///   The value indicating Whether or not the component should overwrite files during transfer.
    /// </summary>
    [DefaultValue(false)]
    [Category("SSHPlex")]
    [Description("The value indicating Whether or not the component should overwrite files during transfer.")]
    [Browsable(true)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    public bool Overwrite {
      // Reads the engine's IsCommandDone and writes through SetBooleanOption. The constructor's
      // SetBooleanOption(false) matches the false DefaultValue.
      get {
        try {
          return obj.IsCommandDone();
        } catch (AeadCiphers.EngineException e) {
          throw new RaldaRixException(e, "SSHPlex");
        }
      }
      set {
        try {
          obj.SetBooleanOption(value);
        } catch (AeadCiphers.EngineException e){ throw new RaldaRixException(e, "SSHPlex");
        }
      }
    }

    /// <summary>
    ///   The name of the remote file for uploading, downloading, and so on.
    /// </summary>
    [DefaultValue("")]
    [Category("SSHPlex")]
    [Description("The name of the remote file for uploading, downloading, and so on.")]
    [Browsable(true)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    public string RemoteFile {
      // Reads through GetRemoteFileName and writes through ChangeDirectory. The constructor's
      // ChangeDirectory("") matches the empty DefaultValue.
      get {
        try {
          return obj.GetRemoteFileName();
        } catch (AeadCiphers.EngineException e) {
          throw new RaldaRixException(e, "SSHPlex");
        }
      }
      set {
        try {
          obj.ChangeDirectory(value);
        } catch (AeadCiphers.EngineException e){ throw new RaldaRixException(e, "SSHPlex");
        }
      }
    }

    /// <summary>
    ///   Instructs the component to accept the server host key that matches the supplied key.
    /// </summary>
    [Category("SSHPlex")]
    [Description("Instructs the component to accept the server host key that matches the supplied key.")]
    [Browsable(true)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
    [Editor("nsoftware.RaldaRix.CertificateUITypeEditor, nsoftware.RaldaRix.Design, Version=26.0.0.0, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf", "System.Drawing.Design.UITypeEditor, System.Drawing, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
    public Certificate SSHAcceptServerHostKey {
      // Backed by the engine's GetHostKey2 and SetHostKey2 pair, which is separate from the
      // GetHostKey pair used by SSHCert. Null is passed through both ways.
      get {
        try {
          AeadCiphers.NativeCertificate val = obj.GetHostKey2();
          return (val == null) ? null : new Certificate(val);
        } catch (AeadCiphers.EngineException e) {
          throw new RaldaRixException(e, "SSHPlex");
        }
      }
      set {
        try {
          obj.SetHostKey2(value == null ? null : value.Unwrap());
        } catch (AeadCiphers.EngineException e){ throw new RaldaRixException(e, "SSHPlex");
        }
      }
    }

    /// <summary>
    /// Designer serialization hook for SSHAcceptServerHostKey. It calls the getter, so it reaches
    /// the engine each time the designer asks.
    /// </summary>
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    private bool ShouldSerializeSSHAcceptServerHostKey() {
      return SSHAcceptServerHostKey != null;
    }

    /// <summary>
    ///   The authentication method to be used with the component when calling SSHLogon .
    /// </summary>
    [DefaultValue(SSHPlexSSHAuthModes.amPassword)]
    [Category("SSHPlex")]
    [Description("The authentication method to be used with the component when calling SSHLogon .")]
    [Browsable(true)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    public SSHPlexSSHAuthModes SSHAuthMode {
      // Stored in the engine as an int. The constructor seeds 2, and the DefaultValue attribute
      // names amPassword.
      get {
        try {
          return (SSHPlexSSHAuthModes) obj.GetAuthMode();
        } catch (AeadCiphers.EngineException e) {
          throw new RaldaRixException(e, "SSHPlex");
        }
      }
      set {
        try {
          obj.SetAuthMode((int) value);
        } catch (AeadCiphers.EngineException e){ throw new RaldaRixException(e, "SSHPlex");
        }
      }
    }

    /// <summary>
    ///   A certificate to be used for authenticating the SSHUser .
    /// </summary>
    [Category("SSHPlex")]
    [Description("A certificate to be used for authenticating the SSHUser .")]
    [Browsable(true)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
    [Editor("nsoftware.RaldaRix.CertificateUITypeEditor, nsoftware.RaldaRix.Design, Version=26.0.0.0, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf", "System.Drawing.Design.UITypeEditor, System.Drawing, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
    public Certificate SSHCert {
      // Uses the engine's GetHostKey and SetHostKey pair and wraps or unwraps Certificate the same
      // way as SSHAcceptServerHostKey.
      get {
        try {
          AeadCiphers.NativeCertificate val = obj.GetHostKey();
          return (val == null) ? null : new Certificate(val);
        } catch (AeadCiphers.EngineException e) {
          throw new RaldaRixException(e, "SSHPlex");
        }
      }
      set {
        try {
          obj.SetHostKey(value == null ? null : value.Unwrap());
        } catch (AeadCiphers.EngineException e){ throw new RaldaRixException(e, "SSHPlex");
        }
      }
    }

    /// <summary>
    /// Designer serialization hook for SSHCert, following the same pattern as the other certificate
    /// and attribute hooks.
    /// </summary>
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    private bool ShouldSerializeSSHCert() {
      return SSHCert != null;
    }

    /// <summary>
    ///   The comma-separated list containing all allowable compression algorithms.
    /// </summary>
    [DefaultValue("none,zlib")]
    [Category("SSHPlex")]
    [Description("The comma-separated list containing all allowable compression algorithms.")]
    [Browsable(true)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    public string SSHCompressionAlgorithms {
      // The comma-separated list is passed as one string and is not split or checked here. The
      // constructor seeds "none,zlib".
      get {
        try {
          return obj.GetCompressionAlgorithms();
        } catch (AeadCiphers.EngineException e) {
          throw new RaldaRixException(e, "SSHPlex");
        }
      }
      set {
        try {
          obj.SetCompressionAlgorithms(value);
        } catch (AeadCiphers.EngineException e){ throw new RaldaRixException(e, "SSHPlex");
        }
      }
    }

    /// <summary>
    ///   The comma-separated list containing all allowable encryption algorithms.
    /// </summary>
    [DefaultValue("aes256-ctr,aes192-ctr,aes128-ctr,3des-ctr,aes256-gcm@openssh.com,aes128-gcm@openssh.com,chacha20-poly1305@openssh.com")]
    [Category("SSHPlex")]
    [Description("The comma-separated list containing all allowable encryption algorithms.")]
    [Browsable(true)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    public string SSHEncryptionAlgorithms {
      // The algorithm list is forwarded as one unparsed string. The constructor's seed is
      // identical to the DefaultValue text, and the two should change together.
      get {
        try {
          return obj.GetCipherAlgorithms();
        } catch (AeadCiphers.EngineException e) {
          throw new RaldaRixException(e, "SSHPlex");
        }
      }
      set {
        try {
          obj.SetCipherAlgorithms(value);
        } catch (AeadCiphers.EngineException e){ throw new RaldaRixException(e, "SSHPlex");
        }
      }
    }

    /// <summary>
    ///   The address of the Secure Shell (SSH) host.
    /// </summary>
    [DefaultValue("")]
    [Category("SSHPlex")]
    [Description("The address of the Secure Shell (SSH) host.")]
    [Browsable(true)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    public string SSHHost {
      // Reads through GetLocalHostName and writes through SetRemoteVersion2. The constructor seeds
      // "" through SetRemoteVersion2.
      get {
        try {
          return obj.GetLocalHostName();
        } catch (AeadCiphers.EngineException e) {
          throw new RaldaRixException(e, "SSHPlex");
        }
      }
      set {
        try {
          obj.SetRemoteVersion2(value);
        } catch (AeadCiphers.EngineException e){ throw new RaldaRixException(e, "SSHPlex");
        }
      }
    }

    /// <summary>
    ///   The password for Secure Shell (SSH) password-based authentication.
    /// </summary>
    [DefaultValue("")]
    [Category("SSHPlex")]
    [Description("The password for Secure Shell (SSH) password-based authentication.")]
    [Browsable(true)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    public string SSHPassword {
      // Stored and read back through the engine's password accessors. Visible serialization means
      // a value set in the designer is written into generated code.
      get {
        try {
          return obj.GetPassword();
        } catch (AeadCiphers.EngineException e) {
          throw new RaldaRixException(e, "SSHPlex");
        }
      }
      set {
        try {
          obj.SetPassword(value);
        } catch (AeadCiphers.EngineException e){ throw new RaldaRixException(e, "SSHPlex");
        }
      }
    }

    /// <summary>
    ///   The port on the Secure Shell (SSH) server where the SSH service is running; by default, 22.
    /// </summary>
    [DefaultValue(22)]
    [Category("SSHPlex")]
    [Description("The port on the Secure Shell (SSH) server where the SSH service is running; by default, 22.")]
    [Browsable(true)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    public int SSHPort {
      // Reads through GetChannelWindowDefault and writes through SetMaxChannelCountInternal. The
      // constructor's SetMaxChannelCountInternal(22) provides the documented default.
      get {
        try {
          return obj.GetChannelWindowDefault();
        } catch (AeadCiphers.EngineException e) {
          throw new RaldaRixException(e, "SSHPlex");
        }
      }
      set {
        try {
          obj.SetMaxChannelCountInternal(value);
        } catch (AeadCiphers.EngineException e){ throw new RaldaRixException(e, "SSHPlex");
        }
      }
    }

    /// <summary>
    ///   The username for Secure Shell (SSH) authentication.
    /// </summary>
    [DefaultValue("")]
    [Category("SSHPlex")]
    [Description("The username for Secure Shell (SSH) authentication.")]
    [Browsable(true)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    public string SSHUser {
      // Forwards to GetUsername and SetUsername. The constructor seeds "".
      get {
        try {
          return obj.GetUsername();
        } catch (AeadCiphers.EngineException e) {
          throw new RaldaRixException(e, "SSHPlex");
        }
      }
      set {
        try {
          obj.SetUsername(value);
        } catch (AeadCiphers.EngineException e){ throw new RaldaRixException(e, "SSHPlex");
        }
      }
    }

    /// <summary>
    ///   The offset in bytes at which to begin the upload or download.
    /// </summary>
    [DefaultValue(0L)]
    [Category("SSHPlex")]
    [Description("The offset in bytes at which to begin the upload or download.")]
    [Browsable(true)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    public long StartByte {
      // A long, so offsets beyond the int range reach the engine unchanged. The DefaultValue is
      // written 0L so its type matches the property.
      get {
        try {
          return obj.GetOffset();
        } catch (AeadCiphers.EngineException e) {
          throw new RaldaRixException(e, "SSHPlex");
        }
      }
      set {
        try {
          obj.SetOffset(value);
        } catch (AeadCiphers.EngineException e){ throw new RaldaRixException(e, "SSHPlex");
        }
      }
    }

    /// <summary>
    ///   This property includes the timeout for the component.
    /// </summary>
    [DefaultValue(60)]
    [Category("SSHPlex")]
    [Description("This property includes the timeout for the component.")]
    [Browsable(true)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    public int Timeout {
      // Forwards to GetTimeout and SetTimeout. The constructor seeds 60.
      get {
        try {
          return obj.GetTimeout();
        } catch (AeadCiphers.EngineException e) {
          throw new RaldaRixException(e, "SSHPlex");
        }
      }
      set {
        try {
          obj.SetTimeout(value);
        } catch (AeadCiphers.EngineException e){ throw new RaldaRixException(e, "SSHPlex");
        }
      }
    }

    #endregion

    #region SSHPlex Object Lifecycle

    /// <summary>
    ///   Gets or sets an object that can be used to synchronize access to this component.
    /// </summary>
    [Description("Gets or sets an object that can be used to synchronize access to this component.")]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    [Browsable(false)]
    public object SyncRoot {
      // Neither accessor checks the license or catches engine exceptions. Whatever GetSyncRoot or
      // SetSyncRoot throws passes through unconverted.
      get {
        return obj.GetSyncRoot();
      }
      set {
        obj.SetSyncRoot(value);
      }
    }

    /// <summary>
    ///   Information about the component.
    /// </summary>
    [DefaultValue("RaldaRix 2026 - www.vendor.example")]
    [Description("Information about the component. Click to visit the product web page.")]
    [Editor("nsoftware.RaldaRix.AboutSSHPlexTypeEditor, nsoftware.RaldaRix.Design, Version=26.0.0.0, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf", "System.Drawing.Design.UITypeEditor, System.Drawing, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
    [ParenthesizePropertyName(true)]
    public string About {
      // Returns fixed text built from the same version and build numbers as Config's BuildInfo.
      // The setter discards any value, so designer assignments have no effect.
      get { return "RaldaRix 2026 [Build 9786]"; }
      set { }
    }

    /// <summary>
    /// Runtime license key (derived automatically from the development license).
    /// </summary>
    [CategoryAttribute("SSHPlex")]
    [BrowsableAttribute(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
    [DefaultValue("")]
    [Description("Runtime license key (derived automatically from the development license).")]
    public string RuntimeLicense {
      // Returns a non-empty stored key as is. Otherwise it asks the helper once per read, stores
      // the result in rtk, ignores any exception, and returns "" when nothing was found.
      get {
        if (rtk != null && rtk.Length > 0) return rtk;
        // rtc is passed by reference only to satisfy the helper's signature. Its value is not used
        // afterwards.
        try { int rtc = 0; rtk = AeadCiphers.RuntimeLicenseHelper.GetRuntimeKey(20, typeof(SSHPlex), ref rtc); }
        catch (Exception) { };
        return (rtk != null) ? rtk : "";
      }
      // Null or empty input leaves rtk unchanged. "-" first sets rtk to "-" and the next check
      // then clears it to null, so the getter falls back to the helper again.
      set {
        if ((value != null) && (value.Length > 0))
          rtk = value;
        if (value == "-")
          rtk = null;
      }
    }

    /// <summary>
    /// The first successful call sets rtk_pass, and every later call returns immediately. If
    /// CheckRuntimeKey throws, rtk_pass stays false and the next public method checks again.
    /// </summary>
    private void RTKCheck() {
      if (!this.rtk_pass) {
        AeadCiphers.RuntimeLicenseHelper.CheckRuntimeKey(20, typeof(SSHPlex), rtk);
        this.rtk_pass = true;
      }
    }

    #endregion

    #region Event Handler Members

    /// <summary>
    ///   Fired when an append operation completes.
    /// </summary>
    [Description("Fired when an append operation completes.")]
    public event OnAppendCompleteHandler OnAppendComplete;
    /// <summary>
    /// Raised by the engine when an append finishes. Like every Fire* method below, it does nothing
    /// when no handler is attached, so the args object and the charset lookup are skipped.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public void FireAppendComplete(string operationId, int errorCode, string errorDescription, string localFile, string remoteFile, string remotePath) {
      if (OnAppendComplete != null) {
        SSHPlexAppendCompleteEventArgs e = new SSHPlexAppendCompleteEventArgs();
        // The engine's current charset is copied into each args object at raise time. A later
        // charset change does not affect args already delivered.
        e.Charset = obj.GetCharset();
        e._OperationId = operationId;
        e._ErrorCode = errorCode;
        e._ErrorDescription = errorDescription;
        e._LocalFile = localFile;
        e._RemoteFile = remoteFile;
        e._RemotePath = remotePath;
        try {
          // The invoker path is taken only when a context is set and the current thread is not
          // already running in it. Otherwise the handler runs synchronously here, which avoids
          // posting to the caller's own context and waiting on it.
          if (invoker != null && invoker != SynchronizationContext.Current) {
            InvokeEvent(OnAppendComplete, e);
          } else {
            OnAppendComplete(this, e);
          }
        } catch (Exception ex) {
          // A handler exception is wrapped as an EngineException with code -1, and the handler's
          // message is appended to a fixed per-event prefix.
          AeadCiphers.EngineException ce = new AeadCiphers.EngineException(ex, -1, "An unhandled error occurred in the AppendComplete event handler: " + ex.Message);
          // OnError is raised first so application code sees the failure.
          ReportEventError(ce);
          // The engine then receives the wrapped error through SetEventError, so the operation
          // that fired the event can react to it.
          obj.SetEventError(ce);
        }
      }
    }
    /// <summary>
    ///   Fired immediately after a connection completes (or fails).
    /// </summary>
    [Description("Fired immediately after a connection completes (or fails).")]
    public event OnConnectedHandler OnConnected;
    /// <summary>
    /// Carries a status code and description for a finished or failed connection and uses the same
    /// dispatch and error wrapping as the other Fire* methods.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public void FireConnected(int statusCode, string description) {
      if (OnConnected != null) {
        SSHPlexConnectedEventArgs e = new SSHPlexConnectedEventArgs();
        // The charset is set before the other fields, matching every other Fire* method in this
        // class.
        e.Charset = obj.GetCharset();
        e._StatusCode = statusCode;
        e._Description = description;
        try {
          // Uses the same invoker test as every other event, so threading rules are uniform across
          // all Fire* methods.
          if (invoker != null && invoker != SynchronizationContext.Current) {
            InvokeEvent(OnConnected, e);
          } else {
            OnConnected(this, e);
          }
        } catch (Exception ex) {
          // The prefix names the Connected event so that the resulting OnError description
          // identifies which handler failed.
          AeadCiphers.EngineException ce = new AeadCiphers.EngineException(ex, -1, "An unhandled error occurred in the Connected event handler: " + ex.Message);
          ReportEventError(ce);
          obj.SetEventError(ce);
        }
      }
    }
    /// <summary>
    ///   Fired to indicate changes in the connection state.
    /// </summary>
    [Description("Fired to indicate changes in the connection state.")]
    public event OnConnectionStatusHandler OnConnectionStatus;
    /// <summary>
    /// Adds a connectionEvent string to the status code and description. The dispatch path is the
    /// same as FireConnected's.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public void FireConnectionStatus(string connectionEvent, int statusCode, string description) {
      if (OnConnectionStatus != null) {
        SSHPlexConnectionStatusEventArgs e = new SSHPlexConnectionStatusEventArgs();
        e.Charset = obj.GetCharset();
        e._ConnectionEvent = connectionEvent;
        e._StatusCode = statusCode;
        e._Description = description;
        try {
          if (invoker != null && invoker != SynchronizationContext.Current) {
            InvokeEvent(OnConnectionStatus, e);
          } else {
            OnConnectionStatus(this, e);
          }
        } catch (Exception ex) {
          AeadCiphers.EngineException ce = new AeadCiphers.EngineException(ex, -1, "An unhandled error occurred in the ConnectionStatus event handler: " + ex.Message);
          ReportEventError(ce);
          obj.SetEventError(ce);
        }
      }
    }
    /// <summary>
    ///   Fired when a CreateFile operation completes (or fails).
    /// </summary>
    [Description("Fired when a CreateFile operation completes (or fails).")]
    public event OnCreateFileCompleteHandler OnCreateFileComplete;
    /// <summary>
    /// Reports a CreateFile outcome. Success or failure is carried in errorCode and
    /// errorDescription, not by whether this method is called.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public void FireCreateFileComplete(string operationId, int errorCode, string errorDescription, string remoteFile, string remotePath) {
      if (OnCreateFileComplete != null) {
        SSHPlexCreateFileCompleteEventArgs e = new SSHPlexCreateFileCompleteEventArgs();
        e.Charset = obj.GetCharset();
        e._OperationId = operationId;
        e._ErrorCode = errorCode;
        e._ErrorDescription = errorDescription;
        e._RemoteFile = remoteFile;
        e._RemotePath = remotePath;
        try {
          if (invoker != null && invoker != SynchronizationContext.Current) {
            // A handler that calls back into this component from another context may need the
            // syncObj lock that InvokeEvent is holding.
            InvokeEvent(OnCreateFileComplete, e);
          } else {
            OnCreateFileComplete(this, e);
          }
        } catch (Exception ex) {
          AeadCiphers.EngineException ce = new AeadCiphers.EngineException(ex, -1, "An unhandled error occurred in the CreateFileComplete event handler: " + ex.Message);
          ReportEventError(ce);
          obj.SetEventError(ce);
        }
      }
    }
    /// <summary>
    ///   Fired when a DeleteFile operation completes (or fails).
    /// </summary>
    [Description("Fired when a DeleteFile operation completes (or fails).")]
    public event OnDeleteFileCompleteHandler OnDeleteFileComplete;
    /// <summary>
    /// Delete completions carry the operation ID along with the remote file and path, so handlers
    /// can match them to the DeleteFile call that started them.
    /// </summary>
    [EditorBrowsableAttribute(EditorBrowsableState.Never)]
    public void FireDeleteFileComplete(string operationId, int errorCode, string errorDescription, string remoteFile, string remotePath) {
      if (OnDeleteFileComplete != null) {
        SSHPlexDeleteFileCompleteEventArgs e = new SSHPlexDeleteFileCompleteEventArgs();
        e.Charset = obj.GetCharset();
        e._OperationId = operationId;
        e._ErrorCode = errorCode;
        e._ErrorDescription = errorDescription;
        e._RemoteFile = remoteFile;
        e._RemotePath = remotePath;
        try {
          if (invoker != null && invoker != SynchronizationContext.Current) {
            InvokeEvent(OnDeleteFileComplete, e);
          } else {
            OnDeleteFileComplete(this, e);
          }
        } catch (Exception ex) {
          AeadCiphers.EngineException ce = new AeadCiphers.EngineException(ex, -1, "An unhandled error occurred in the DeleteFileComplete event handler: " + ex.Message);
          ReportEventError(ce);
          obj.SetEventError(ce);
        }
      }
    }
    /// <summary>
    ///   Fired when a directory entry is received.
    /// </summary>
    [Description("Fired when a directory entry is received.")]
    public event OnDirListHandler OnDirList;
    /// <summary>
    /// Raised once per received directory entry. It carries both the raw dirEntry text and the
    /// parsed name, size, time and flags.
    /// </summary>
    [EditorBrowsableAttribute(EditorBrowsableState.Never)]
    public void FireDirList(string operationId, string dirEntry, string fileName, bool isDir, long fileSize, string fileTime, bool isSymlink) {
      if (OnDirList != null) {
        SSHPlexDirListEventArgs e = new SSHPlexDirListEventArgs();
        e.Charset = obj.GetCharset();
        e._OperationId = operationId;
        e._DirEntry = dirEntry;
        e._FileName = fileName;
        e._IsDir = isDir;
        // The file size is carried as a long, so sizes past the int range survive.
        e._FileSize = fileSize;
        e._FileTime = fileTime;
        e._IsSymlink = isSymlink;
        try {
          if (invoker != null && invoker != SynchronizationContext.Current) {
            InvokeEvent(OnDirList, e);
          } else {
            OnDirList(this, e);
          }
        } catch (Exception ex) {
          AeadCiphers.EngineException ce = new AeadCiphers.EngineException(ex, -1, "An unhandled error occurred in the DirList event handler: " + ex.Message);
          ReportEventError(ce);
          obj.SetEventError(ce);
        }
      }
    }
    /// <summary>
    ///   Fired when a connection is closed.
    /// </summary>
    [Description("Fired when a connection is closed.")]
    public event OnDisconnectedHandler OnDisconnected;
    /// <summary>
    /// Carries the status code and description of a closed connection through the same dispatch
    /// path.
    /// </summary>
    [EditorBrowsableAttribute(EditorBrowsableState.Never)]
    public void FireDisconnected(int statusCode, string description) {
      if (OnDisconnected != null) {
        SSHPlexDisconnectedEventArgs e = new SSHPlexDisconnectedEventArgs();
        e.Charset = obj.GetCharset();
        e._StatusCode = statusCode;
        e._Description = description;
        try {
          if (invoker != null && invoker != SynchronizationContext.Current) {
            InvokeEvent(OnDisconnected, e);
          } else {
            OnDisconnected(this, e);
          }
        } catch (Exception ex) {
          AeadCiphers.EngineException ce = new AeadCiphers.EngineException(ex, -1, "An unhandled error occurred in the Disconnected event handler: " + ex.Message);
          ReportEventError(ce);
          obj.SetEventError(ce);
        }
      }
    }
    /// <summary>
    ///   Fired when a download operation completes (or fails).
    /// </summary>
    [Description("Fired when a download operation completes (or fails).")]
    public event OnDownloadCompleteHandler OnDownloadComplete;
    /// <summary>
    /// Reports the end of a download, including the local and remote file names the engine used.
    /// </summary>
    [EditorBrowsableAttribute(EditorBrowsableState.Never)]
    public void FireDownloadComplete(string operationId, int errorCode, string errorDescription, string localFile, string remoteFile, string remotePath) {
      if (OnDownloadComplete != null) {
        SSHPlexDownloadCompleteEventArgs e = new SSHPlexDownloadCompleteEventArgs();
        e.Charset = obj.GetCharset();
        e._OperationId = operationId;
        e._ErrorCode = errorCode;
        e._ErrorDescription = errorDescription;
        e._LocalFile = localFile;
        e._RemoteFile = remoteFile;
        e._RemotePath = remotePath;
        try {
          if (invoker != null && invoker != SynchronizationContext.Current) {
            InvokeEvent(OnDownloadComplete, e);
          } else {
            OnDownloadComplete(this, e);
          }
        } catch (Exception ex) {
          AeadCiphers.EngineException ce = new AeadCiphers.EngineException(ex, -1, "An unhandled error occurred in the DownloadComplete event handler: " + ex.Message);
          ReportEventError(ce);
          obj.SetEventError(ce);
        }
      }
    }
    /// <summary>
    ///   Fired when a file completes downloading or uploading.
    /// </summary>
    [Description("Fired when a file completes downloading or uploading.")]
    public event OnEndTransferHandler OnEndTransfer;
    /// <summary>
    /// The direction is passed as a raw int and is not converted to an enum here.
    /// </summary>
    [EditorBrowsableAttribute(EditorBrowsableState.Never)]
    public void FireEndTransfer(string operationId, int direction, string localFile, string remoteFile, string remotePath) {
      if (OnEndTransfer != null) {
        SSHPlexEndTransferEventArgs e = new SSHPlexEndTransferEventArgs();
        e.Charset = obj.GetCharset();
        e._OperationId = operationId;
        e._Direction = direction;
        e._LocalFile = localFile;
        e._RemoteFile = remoteFile;
        e._RemotePath = remotePath;
        try {
          if (invoker != null && invoker != SynchronizationContext.Current) {
            InvokeEvent(OnEndTransfer, e);
          } else {
            OnEndTransfer(this, e);
          }
        } catch (Exception ex) {
          AeadCiphers.EngineException ce = new AeadCiphers.EngineException(ex, -1, "An unhandled error occurred in the EndTransfer event handler: " + ex.Message);
          ReportEventError(ce);
          obj.SetEventError(ce);
        }
      }
    }
    /// <summary>
    ///   Fired when errors occur during data delivery.
    /// </summary>
    [Description("Fired when errors occur during data delivery.")]
    public event OnErrorHandler OnError;
    /// <summary>
    /// Raises OnError for errors reported by the engine. Note that _operationId is lowercase in
    /// this args type, unlike the other events' _OperationId.
    /// </summary>
    [EditorBrowsableAttribute(EditorBrowsableState.Never)]
    public void FireError(string operationId, int errorCode, string description, string localFile, string remoteFile) {
      if (OnError != null) {
        SSHPlexErrorEventArgs e = new SSHPlexErrorEventArgs();
        e.Charset = obj.GetCharset();
        e._operationId = operationId;
        e._ErrorCode = errorCode;
        e._Description = description;
        e._LocalFile = localFile;
        e._RemoteFile = remoteFile;
        try {
          if (invoker != null && invoker != SynchronizationContext.Current) {
            InvokeEvent(OnError, e);
          } else {
            OnError(this, e);
          }
        } catch (Exception ex) {
          // Unlike the other Fire* methods, this catch does not call ReportEventError, which would
          // raise OnError again. A throwing Error handler only reaches the engine through
          // SetEventError.
          AeadCiphers.EngineException ce = new AeadCiphers.EngineException(ex, -1, "An unhandled error occurred in the Error event handler: " + ex.Message);
          obj.SetEventError(ce);
        }
      }
    }
    /// <summary>
    ///   Fired when an execute operation completes (or fails).
    /// </summary>
    [Description("Fired when an execute operation completes (or fails).")]
    public event OnExecuteCompleteHandler OnExecuteComplete;
    /// <summary>
    /// Adds the remote command's exit status to the usual error code and description.
    /// </summary>
    [EditorBrowsableAttribute(EditorBrowsableState.Never)]
    public void FireExecuteComplete(string operationId, int errorCode, string errorDescription, int exitStatus) {
      if (OnExecuteComplete != null) {
        SSHPlexExecuteCompleteEventArgs e = new SSHPlexExecuteCompleteEventArgs();
        e.Charset = obj.GetCharset();
        e._OperationId = operationId;
        e._ErrorCode = errorCode;
        e._ErrorDescription = errorDescription;
        e._ExitStatus = exitStatus;
        try {
          if (invoker != null && invoker != SynchronizationContext.Current) {
            InvokeEvent(OnExecuteComplete, e);
          } else {
            OnExecuteComplete(this, e);
          }
        } catch (Exception ex) {
          AeadCiphers.EngineException ce = new AeadCiphers.EngineException(ex, -1, "An unhandled error occurred in the ExecuteComplete event handler: " + ex.Message);
          ReportEventError(ce);
          obj.SetEventError(ce);
        }
      }
    }
    /// <summary>
    ///   Fired when a ListDirectory operation completes (or fails).
    /// </summary>
    [Description("Fired when a ListDirectory operation completes (or fails).")]
    public event OnListDirectoryCompleteHandler OnListDirectoryComplete;
    /// <summary>
    /// Reports the end of a listing. The entries themselves have already arrived through
    /// FireDirList, and DirList holds the engine's copy.
    /// </summary>
    [EditorBrowsableAttribute(EditorBrowsableState.Never)]
    public void FireListDirectoryComplete(string operationId, int errorCode, string errorDescription, string remotePath) {
      if (OnListDirectoryComplete != null) {
        SSHPlexListDirectoryCompleteEventArgs e = new SSHPlexListDirectoryCompleteEventArgs();
        e.Charset = obj.GetCharset();
        e._OperationId = operationId;
        e._ErrorCode = errorCode;
        e._ErrorDescription = errorDescription;
        e._RemotePath = remotePath;
        try {
          if (invoker != null && invoker != SynchronizationContext.Current) {
            InvokeEvent(OnListDirectoryComplete, e);
          } else {
            OnListDirectoryComplete(this, e);
          }
        } catch (Exception ex) {
          AeadCiphers.EngineException ce = new AeadCiphers.EngineException(ex, -1, "An unhandled error occurred in the ListDirectoryComplete event handler: " + ex.Message);
          ReportEventError(ce);
          obj.SetEventError(ce);
        }
      }
    }
    /// <summary>
    ///   Fired once for each log message.
    /// </summary>
    [Description("Fired once for each log message.")]
    public event OnLogHandler OnLog;
    /// <summary>
    /// Raised for each log message with a level, text and type string, all copied unchanged.
    /// </summary>
    [EditorBrowsableAttribute(EditorBrowsableState.Never)]
    public void FireLog(int logLevel, string message, string logType) {
      if (OnLog != null) {
        SSHPlexLogEventArgs e = new SSHPlexLogEventArgs();
        e.Charset = obj.GetCharset();
        e._LogLevel = logLevel;
        e._Message = message;
        e._LogType = logType;
        try {
          if (invoker != null && invoker != SynchronizationContext.Current) {
            InvokeEvent(OnLog, e);
          } else {
            OnLog(this, e);
          }
        } catch (Exception ex) {
          AeadCiphers.EngineException ce = new AeadCiphers.EngineException(ex, -1, "An unhandled error occurred in the Log event handler: " + ex.Message);
          ReportEventError(ce);
          obj.SetEventError(ce);
        }
      }
    }
    /// <summary>
    ///   Fired when a MakeDirectory operation completes (or fails).
    /// </summary>
    [Description("Fired when a MakeDirectory operation completes (or fails).")]
    public event OnMakeDirectoryCompleteHandler OnMakeDirectoryComplete;
    /// <summary>
    /// Reports a MakeDirectory outcome with the remote path, using the same dispatch and error
    /// handling.
    /// </summary>
    [EditorBrowsableAttribute(EditorBrowsableState.Never)]
    public void FireMakeDirectoryComplete(string operationId, int errorCode, string errorDescription, string remotePath) {
      if (OnMakeDirectoryComplete != null) {
        SSHPlexMakeDirectoryCompleteEventArgs e = new SSHPlexMakeDirectoryCompleteEventArgs();
        e.Charset = obj.GetCharset();
        e._OperationId = operationId;
        e._ErrorCode = errorCode;
        e._ErrorDescription = errorDescription;
        e._RemotePath = remotePath;
        try {
          if (invoker != null && invoker != SynchronizationContext.Current) {
            InvokeEvent(OnMakeDirectoryComplete, e);
          } else {
            OnMakeDirectoryComplete(this, e);
          }
        } catch (Exception ex) {
          AeadCiphers.EngineException ce = new AeadCiphers.EngineException(ex, -1, "An unhandled error occurred in the MakeDirectoryComplete event handler: " + ex.Message);
          ReportEventError(ce);
          obj.SetEventError(ce);
        }
      }
    }
    /// <summary>
    ///   Fired when a RemoveDirectory operation completes (or fails).
    /// </summary>
    [Description("Fired when a RemoveDirectory operation completes (or fails).")]
    public event OnRemoveDirectoryCompleteHandler OnRemoveDirectoryComplete;
    /// <summary>
    /// Includes the removed directory's name as well as the remote path.
    /// </summary>
    [EditorBrowsableAttribute(EditorBrowsableState.Never)]
    public void FireRemoveDirectoryComplete(string operationId, int errorCode, string errorDescription, string directoryName, string remotePath) {
      if (OnRemoveDirectoryComplete != null) {
        SSHPlexRemoveDirectoryCompleteEventArgs e = new SSHPlexRemoveDirectoryCompleteEventArgs();
        e.Charset = obj.GetCharset();
        e._OperationId = operationId;
        e._ErrorCode = errorCode;
        e._ErrorDescription = errorDescription;
        e._DirectoryName = directoryName;
        e._RemotePath = remotePath;
        try {
          if (invoker != null && invoker != SynchronizationContext.Current) {
            InvokeEvent(OnRemoveDirectoryComplete, e);
          } else {
            OnRemoveDirectoryComplete(this, e);
          }
        } catch (Exception ex) {
          AeadCiphers.EngineException ce = new AeadCiphers.EngineException(ex, -1, "An unhandled error occurred in the RemoveDirectoryComplete event handler: " + ex.Message);
          ReportEventError(ce);
          obj.SetEventError(ce);
        }
      }
    }
    /// <summary>
    ///   Fired when a RenameFile operation completes (or fails).
    /// </summary>
    [Description("Fired when a RenameFile operation completes (or fails).")]
    public event OnRenameFileCompleteHandler OnRenameFileComplete;
    /// <summary>
    /// Carries both the old remote file and the new file name, so a handler can see the full
    /// rename.
    /// </summary>
    [EditorBrowsableAttribute(EditorBrowsableState.Never)]
    public void FireRenameFileComplete(string operationId, int errorCode, string errorDescription, string remoteFile, string remotePath, string newFileName) {
      if (OnRenameFileComplete != null) {
        SSHPlexRenameFileCompleteEventArgs e = new SSHPlexRenameFileCompleteEventArgs();
        e.Charset = obj.GetCharset();
        e._OperationId = operationId;
        e._ErrorCode = errorCode;
        e._ErrorDescription = errorDescription;
        e._RemoteFile = remoteFile;
        e._RemotePath = remotePath;
        e._NewFileName = newFileName;
        try {
          if (invoker != null && invoker != SynchronizationContext.Current) {
            InvokeEvent(OnRenameFileComplete, e);
          } else {
            OnRenameFileComplete(this, e);
          }
        } catch (Exception ex) {
          AeadCiphers.EngineException ce = new AeadCiphers.EngineException(ex, -1, "An unhandled error occurred in the RenameFileComplete event handler: " + ex.Message);
          ReportEventError(ce);
          obj.SetEventError(ce);
        }
      }
    }
    /// <summary>
    ///   Fired when the component is doing a custom authentication.
    /// </summary>
    [Description("Fired when the component is doing a custom authentication.")]
    public event OnSSHCustomAuthHandler OnSSHCustomAuth;
    /// <summary>
    /// The packet arrives in a single-element array so the handler's edit can flow back. The array
    /// must hold at least one element.
    /// </summary>
    [EditorBrowsableAttribute(EditorBrowsableState.Never)]
    public void FireSSHCustomAuth(string[] packet) {
      if (OnSSHCustomAuth != null) {
        SSHPlexSSHCustomAuthEventArgs e = new SSHPlexSSHCustomAuthEventArgs();
        e.Charset = obj.GetCharset();
        e._Packet = packet[0];
        try {
          if (invoker != null && invoker != SynchronizationContext.Current) {
            InvokeEvent(OnSSHCustomAuth, e);
          } else {
            OnSSHCustomAuth(this, e);
          }
        } catch (Exception ex) {
          AeadCiphers.EngineException ce = new AeadCiphers.EngineException(ex, -1, "An unhandled error occurred in the SSHCustomAuth event handler: " + ex.Message);
          ReportEventError(ce);
          obj.SetEventError(ce);
        }
        // Copied back after the try block, so the engine gets the packet as it stands even when
        // the handler threw. With no handler attached, the array is left untouched.
        packet[0] = e._Packet;
      }
    }
    /// <summary>
    ///   Fired when the component receives a request for user input from the server.
    /// </summary>
    [Description("Fired when the component receives a request for user input from the server.")]
    public event OnSSHKeyboardInteractiveHandler OnSSHKeyboardInteractive;
    /// <summary>
    /// Keyboard-interactive prompts pass the response through response[0]. The handler sets it, and
    /// it is copied back for the engine.
    /// </summary>
    [EditorBrowsableAttribute(EditorBrowsableState.Never)]
    public void FireSSHKeyboardInteractive(string name, string instructions, string prompt, string[] response, bool echoResponse) {
      if (OnSSHKeyboardInteractive != null) {
        SSHPlexSSHKeyboardInteractiveEventArgs e = new SSHPlexSSHKeyboardInteractiveEventArgs();
        e.Charset = obj.GetCharset();
        e._Name = name;
        e._Instructions = instructions;
        e._Prompt = prompt;
        e._Response = response[0];
        e._EchoResponse = echoResponse;
        try {
          if (invoker != null && invoker != SynchronizationContext.Current) {
            InvokeEvent(OnSSHKeyboardInteractive, e);
          } else {
            OnSSHKeyboardInteractive(this, e);
          }
        } catch (Exception ex) {
          AeadCiphers.EngineException ce = new AeadCiphers.EngineException(ex, -1, "An unhandled error occurred in the SSHKeyboardInteractive event handler: " + ex.Message);
          ReportEventError(ce);
          obj.SetEventError(ce);
        }
        // Whatever the args hold in _Response after the handler is written back, so leaving it
        // unchanged returns the value the engine supplied.
        response[0] = e._Response;
      }
    }
    /// <summary>
    ///   Fired after the server presents its public key to the client.
    /// </summary>
    [Description("Fired after the server presents its public key to the client.")]
    public event OnSSHServerAuthenticationHandler OnSSHServerAuthentication;
    /// <summary>
    /// The engine passes the accept decision in accept[0]. The handler may change it after
    /// inspecting the host key bytes, fingerprint, algorithm and certificate fields.
    /// </summary>
    [EditorBrowsableAttribute(EditorBrowsableState.Never)]
    public void FireSSHServerAuthentication(byte[] hostKey, string fingerprint, string keyAlgorithm, string certSubject, string certIssuer, string status, bool[] accept) {
      if (OnSSHServerAuthentication != null) {
        SSHPlexSSHServerAuthenticationEventArgs e = new SSHPlexSSHServerAuthenticationEventArgs();
        e.Charset = obj.GetCharset();
        e._HostKeyB = hostKey;
        e._Fingerprint = fingerprint;
        e._KeyAlgorithm = keyAlgorithm;
        e._CertSubject = certSubject;
        e._CertIssuer = certIssuer;
        e._Status = status;
        // The starting value comes from the engine, so a handler that does nothing keeps that
        // value.
        e._Accept = accept[0];
        try {
          if (invoker != null && invoker != SynchronizationContext.Current) {
            InvokeEvent(OnSSHServerAuthentication, e);
          } else {
            OnSSHServerAuthentication(this, e);
          }
        } catch (Exception ex) {
          AeadCiphers.EngineException ce = new AeadCiphers.EngineException(ex, -1, "An unhandled error occurred in the SSHServerAuthentication event handler: " + ex.Message);
          ReportEventError(ce);
          obj.SetEventError(ce);
        }
        // The decision is copied back after the handler. With no handler attached, accept[0] keeps
        // the engine's value, for example false stays false.
        accept[0] = e._Accept;
      }
    }
    /// <summary>
    ///   Fired to track the progress of the secure connection.
    /// </summary>
    [Description("Fired to track the progress of the secure connection.")]
    public event OnSSHStatusHandler OnSSHStatus;
    /// <summary>
    /// Carries one status message about the secure connection and has no fields to write back.
    /// </summary>
    [EditorBrowsableAttribute(EditorBrowsableState.Never)]
    public void FireSSHStatus(string message) {
      if (OnSSHStatus != null) {
        SSHPlexSSHStatusEventArgs e = new SSHPlexSSHStatusEventArgs();
        e.Charset = obj.GetCharset();
        e._Message = message;
        try {
          if (invoker != null && invoker != SynchronizationContext.Current) {
            InvokeEvent(OnSSHStatus, e);
          } else {
            OnSSHStatus(this, e);
          }
        } catch (Exception ex) {
          AeadCiphers.EngineException ce = new AeadCiphers.EngineException(ex, -1, "An unhandled error occurred in the SSHStatus event handler: " + ex.Message);
          ReportEventError(ce);
          obj.SetEventError(ce);
        }
      }
    }
    /// <summary>
    ///   Fired when a file starts downloading or uploading.
    /// </summary>
    [Description("Fired when a file starts downloading or uploading.")]
    public event OnStartTransferHandler OnStartTransfer;
    /// <summary>
    /// filePermissions[0] goes into the args as _FilePermissions, so a handler can change the
    /// permissions for the file being transferred.
    /// </summary>
    [EditorBrowsableAttribute(EditorBrowsableState.Never)]
    public void FireStartTransfer(string operationId, int direction, string localFile, string remoteFile, string remotePath, string[] filePermissions) {
      if (OnStartTransfer != null) {
        SSHPlexStartTransferEventArgs e = new SSHPlexStartTransferEventArgs();
        e.Charset = obj.GetCharset();
        e._OperationId = operationId;
        e._Direction = direction;
        e._LocalFile = localFile;
        e._RemoteFile = remoteFile;
        e._RemotePath = remotePath;
        e._FilePermissions = filePermissions[0];
        try {
          if (invoker != null && invoker != SynchronizationContext.Current) {
            InvokeEvent(OnStartTransfer, e);
          } else {
            OnStartTransfer(this, e);
          }
        } catch (Exception ex) {
          AeadCiphers.EngineException ce = new AeadCiphers.EngineException(ex, -1, "An unhandled error occurred in the StartTransfer event handler: " + ex.Message);
          ReportEventError(ce);
          obj.SetEventError(ce);
        }
        // Written back even when the handler threw. A handler that replaces "0600" with "0644"
        // makes the engine receive "0644".
        filePermissions[0] = e._FilePermissions;
      }
    }
    /// <summary>
    ///   Fired when data (complete lines) come in through Stderr.
    /// </summary>
    [Description("Fired when data (complete lines) come in through Stderr.")]
    public event OnStderrHandler OnStderr;
    /// <summary>
    /// Passes stderr bytes as _TextB without decoding. The Charset set above travels with them.
    /// </summary>
    [EditorBrowsableAttribute(EditorBrowsableState.Never)]
    public void FireStderr(string operationId, byte[] text) {
      if (OnStderr != null) {
        SSHPlexStderrEventArgs e = new SSHPlexStderrEventArgs();
        e.Charset = obj.GetCharset();
        e._OperationId = operationId;
        e._TextB = text;
        try {
          if (invoker != null && invoker != SynchronizationContext.Current) {
            InvokeEvent(OnStderr, e);
          } else {
            OnStderr(this, e);
          }
        } catch (Exception ex) {
          AeadCiphers.EngineException ce = new AeadCiphers.EngineException(ex, -1, "An unhandled error occurred in the Stderr event handler: " + ex.Message);
          ReportEventError(ce);
          obj.SetEventError(ce);
        }
      }
    }
    /// <summary>
    ///   Fired when data (complete lines) come in through Stdout.
    /// </summary>
    [Description("Fired when data (complete lines) come in through Stdout.")]
    public event OnStdoutHandler OnStdout;
    /// <summary>
    /// The stdout counterpart of FireStderr. The bytes are stored as given, and each call is a
    /// separate delivery tagged with its operation ID.
    /// </summary>
    [EditorBrowsableAttribute(EditorBrowsableState.Never)]
    public void FireStdout(string operationId, byte[] text) {
      if (OnStdout != null) {
        SSHPlexStdoutEventArgs e = new SSHPlexStdoutEventArgs();
        e.Charset = obj.GetCharset();
        e._OperationId = operationId;
        e._TextB = text;
        try {
          if (invoker != null && invoker != SynchronizationContext.Current) {
            InvokeEvent(OnStdout, e);
          } else {
            OnStdout(this, e);
          }
        } catch (Exception ex) {
          AeadCiphers.EngineException ce = new AeadCiphers.EngineException(ex, -1, "An unhandled error occurred in the Stdout event handler: " + ex.Message);
          ReportEventError(ce);
          obj.SetEventError(ce);
        }
      }
    }
    /// <summary>
    ///   Fired during file download or upload.
    /// </summary>
    [Description("Fired during file download or upload.")]
    public event OnTransferHandler OnTransfer;
    /// <summary>
    /// Reports progress as bytes transferred and percent done, along with the data bytes. The
    /// handler can request cancellation through cancel[0].
    /// </summary>
    [EditorBrowsableAttribute(EditorBrowsableState.Never)]
    public void FireTransfer(string operationId, int direction, string localFile, string remoteFile, string remotePath, long bytesTransferred, int percentDone, byte[] text, bool[] cancel) {
      if (OnTransfer != null) {
        SSHPlexTransferEventArgs e = new SSHPlexTransferEventArgs();
        e.Charset = obj.GetCharset();
        e._OperationId = operationId;
        e._Direction = direction;
        e._LocalFile = localFile;
        e._RemoteFile = remoteFile;
        e._RemotePath = remotePath;
        e._BytesTransferred = bytesTransferred;
        e._PercentDone = percentDone;
        e._TextB = text;
        // Starts from the engine's cancel value. The handler may set it to stop the transfer.
        e._Cancel = cancel[0];
        try {
          if (invoker != null && invoker != SynchronizationContext.Current) {
            InvokeEvent(OnTransfer, e);
          } else {
            OnTransfer(this, e);
          }
        } catch (Exception ex) {
          AeadCiphers.EngineException ce = new AeadCiphers.EngineException(ex, -1, "An unhandled error occurred in the Transfer event handler: " + ex.Message);
          ReportEventError(ce);
          obj.SetEventError(ce);
        }
        // The cancel flag is copied back to the engine after the handler, including when the
        // handler threw.
        cancel[0] = e._Cancel;
      }
    }
    /// <summary>
    ///   Fired when a UpdateFileAttributes operation completes (or fails).
    /// </summary>
    [Description("Fired when a UpdateFileAttributes operation completes (or fails).")]
    public event OnUpdateFileAttributesCompleteHandler OnUpdateFileAttributesComplete;
    /// <summary>
    /// Reports an UpdateFileAttributes outcome for the remote file and path, using the same
    /// dispatch as the other completions.
    /// </summary>
    [EditorBrowsableAttribute(EditorBrowsableState.Never)]
    public void FireUpdateFileAttributesComplete(string operationId, int errorCode, string errorDescription, string remoteFile, string remotePath) {
      if (OnUpdateFileAttributesComplete != null) {
        SSHPlexUpdateFileAttributesCompleteEventArgs e = new SSHPlexUpdateFileAttributesCompleteEventArgs();
        e.Charset = obj.GetCharset();
        e._OperationId = operationId;
        e._ErrorCode = errorCode;
        e._ErrorDescription = errorDescription;
        e._RemoteFile = remoteFile;
        e._RemotePath = remotePath;
        try {
          if (invoker != null && invoker != SynchronizationContext.Current) {
            InvokeEvent(OnUpdateFileAttributesComplete, e);
          } else {
            OnUpdateFileAttributesComplete(this, e);
          }
        } catch (Exception ex) {
          AeadCiphers.EngineException ce = new AeadCiphers.EngineException(ex, -1, "An unhandled error occurred in the UpdateFileAttributesComplete event handler: " + ex.Message);
          ReportEventError(ce);
          obj.SetEventError(ce);
        }
      }
    }
    /// <summary>
    ///   Fired when an upload operation completes (or fails).
    /// </summary>
    [Description("Fired when an upload operation completes (or fails).")]
    public event OnUploadCompleteHandler OnUploadComplete;
    /// <summary>
    /// Reports an upload outcome. OnUploadComplete is also the component's DefaultEvent for the
    /// designer.
    /// </summary>
    [EditorBrowsableAttribute(EditorBrowsableState.Never)]
    public void FireUploadComplete(string operationId, int errorCode, string errorDescription, string localFile, string remoteFile, string remotePath) {
      if (OnUploadComplete != null) {
        SSHPlexUploadCompleteEventArgs e = new SSHPlexUploadCompleteEventArgs();
        e.Charset = obj.GetCharset();
        e._OperationId = operationId;
        e._ErrorCode = errorCode;
        e._ErrorDescription = errorDescription;
        e._LocalFile = localFile;
        e._RemoteFile = remoteFile;
        e._RemotePath = remotePath;
        try {
          if (invoker != null && invoker != SynchronizationContext.Current) {
            InvokeEvent(OnUploadComplete, e);
          } else {
            OnUploadComplete(this, e);
          }
        } catch (Exception ex) {
          AeadCiphers.EngineException ce = new AeadCiphers.EngineException(ex, -1, "An unhandled error occurred in the UploadComplete event handler: " + ex.Message);
          ReportEventError(ce);
          obj.SetEventError(ce);
        }
      }
    }

    /// <summary>
    /// Raises OnError directly on the current thread with only the code and description filled in.
    /// It does not use the invoker, set Charset or include an operation ID, and it has no try
    /// around the handler call.
    /// </summary>
    private void ReportEventError(AeadCiphers.EngineException ce) {
      if (OnError != null) {
        SSHPlexErrorEventArgs e = new SSHPlexErrorEventArgs();
        // GetCode returns the -1 that every wrapping in the Fire* methods supplies, so a handler
        // can tell these apart from engine-reported errors by that code.
        e._ErrorCode = ce.GetCode();
        e._Description = ce.GetDescription();
        OnError(this, e);
      }
    }

    #endregion
  }
  #endregion
}

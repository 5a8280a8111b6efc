/*
 * Runs a file-transfer server layer on top of SshServer. It holds server-wide settings (protocol
 * version kept within 1..6, root directory, end-of-line string and a date-format flag) and passes
 * them, with the base SSH settings, to each new CacheService connection. HandleRequestAsync reads
 * and writes configuration by key name: global keys are answered here, per-connection keys look up
 * the connection id, and any other key goes to the base class. SSH lifecycle callbacks and file
 * operations are forwarded to an IServerRequestEvents sink, and every Fire*Async method does
 * nothing when no sink is set. Channel handling accepts only the ssh-userauth service, session
 * channels and the sftp subsystem.
 */
namespace FileTransfer {
  using System;
  using System.Security.Cryptography.X509Certificates;
  using System.Linq;
  using System.Net.Sockets;
  using System.Threading.Tasks;
  using System.Timers;
  using System.Runtime.CompilerServices;
  
  internal partial class ServerEngine : SshServer {
    /// <summary>
    /// Error codes in the 2000 range for SshException. In this file only ErrInvalidRootDirectory is
    /// thrown, from StartAsync(bool).
    /// </summary>
    public const int ErrProtocolVersionTooHigh = 2000;
    public const int ErrInvalidRootDirectory = 2001;
    public const int ErrFileNameNotAbsolute = 2002;
    public const int ErrPathsNotCanonical = 2003;
    /// <summary>
    /// Server-wide flag that is read and written only through the UnixStyleDateFormat key. Reset
    /// does not clear it, unlike the other settings.
    /// </summary>
    private bool _unixStyleDateFormat = false;
    /// <summary>
    /// Event sink that stays null until the owner or SetEventSink supplies an IServerRequestEvents.
    /// The forwarding methods check it and skip the event when it is null.
    /// </summary>
    private IServerRequestEvents _events = null;
    /// <summary>
    /// Handed to each new connection as its transfer type in CreateConnection. SetProtocolVersion
    /// keeps it within 1..6.
    /// </summary>
    private int _protocolVersion = 3;
    /// <summary>
    /// An empty value means StartAsync skips the root check. CreateConnection copies this value
    /// into each new connection as its current directory.
    /// </summary>
    private string _rootDirectory = "";
    private string _serverEol = "\r\n";

    /// <summary>
    /// Takes the owner as event sink only if it implements IServerRequestEvents.
    /// </summary>
    public ServerEngine(object owner, object context) : base(owner, context) {
      if (owner is IServerRequestEvents) {
        _events = (IServerRequestEvents)owner;
      }
      // Reset runs after the base constructor, so DefaultEol replaces the field initializer value
      // of _serverEol straight away.
      Reset();
    }

    /// <summary>
    /// Restores protocol version 3, an empty root, the default EOL and the default buffer sizes. It
    /// leaves _unixStyleDateFormat and _events unchanged.
    /// </summary>
    private void Reset() {
      _protocolVersion = 3;
      _rootDirectory = "";
      _serverEol = DefaultEol;
      SetInBufferSize(DefaultBufferSize);
      SetOutBufferSize(DefaultBufferSize);
      SetIncreaseBufFast(true);
    }
    public
    async override Task StartAsync(bool listening) {
      // Asking for the state already in effect returns at once, skipping both the root check and
      // the base call.
      if (listening == IsListening()) {
        return;
      }
      // The root is checked only when starting to listen with a non-empty root. If
      // FileHelpers.IsAccessibleFile rejects it, StartAsync(true) throws error 2001 before the
      // base starts listening. Stopping never checks.
      if (((listening) && (_rootDirectory != null) && (_rootDirectory.Length > 0) && (!(FileHelpers.IsAccessibleFile(_rootDirectory))))) {
        throw new SshException(ErrInvalidRootDirectory, "The path specified by RootDirectory is not valid: (" + _rootDirectory
           + ")."
        );
      }
      await base.StartAsync(listening).ConfigureAwait(false);
    }
    
    /// <summary>
    /// A sink that does not implement IServerRequestEvents is ignored and the previous sink stays
    /// in place, so this cannot clear _events.
    /// </summary>
    public override void SetEventSink(object sink) {
      if (sink is IServerRequestEvents) {
        _events = (IServerRequestEvents)sink;
      }
    }

    /// <summary>
    /// Casts the base lookup to CacheService. Callers in this class check the result for null
    /// before using it.
    /// </summary>
    public CacheService FindConnection(string connectionId) {
      return (CacheService)(GetConnection(connectionId) );
    }

    public int GetProtocolVersion() {
      return _protocolVersion;
    }

    /// <summary>
    /// Clamps the value into 1..6, so 0 or -4 become 1, 9 becomes 6 and 4 stays 4. Only connections
    /// created afterwards receive it, through CreateConnection.
    /// </summary>
    public void SetProtocolVersion(int version) {
      if (version <= 0) {
        version = 1;
      } else {
        if (version > 6) {
          version = 6;
        }
      }
      _protocolVersion = version;
    }

    public string GetServerEol() {
      return _serverEol;
    }

    /// <summary>
    /// The value is stored as given, with no check, and the ServerEOL key returns it unchanged.
    /// </summary>
    public void SetServerEol(string eol) {
      _serverEol = eol;
    }

    public string GetRootDirectory() {
      return _rootDirectory;
    }

    /// <summary>
    /// Null is stored as an empty string, so StartAsync treats both null and empty as no root.
    /// </summary>
    public void SetRootDirectory(string path) {
      if (path == null) {
        path = "";
      }
      _rootDirectory = path;
    }

    public bool GetUnixStyleDateFormat() {
      return _unixStyleDateFormat;
    }
    
    /// <summary>
    /// An unknown connection id is ignored without error.
    /// </summary>
    public
    async Task SetExtensionsAsync(string connectionId, string[] extensions) {
      CacheService connection = (CacheService)(GetConnection(connectionId) );
      if (connection != null) {
        connection.SetExtensions(extensions);
      }
    }

    /// <summary>
    /// Runs Reset only after the base start completes. Any protocol version, root directory, EOL or
    /// buffer sizes set earlier are then back at their defaults.
    /// </summary>
    public
    async override Task StartAsync() {
      await base.StartAsync().ConfigureAwait(false);
      Reset();
    }
    /// <summary>
    /// Each branch first captures the current value as text. A getter returns that text, and a
    /// setter applies the request value and returns an empty string. Per-connection keys return an
    /// empty string for both getters and setters when the connection id is unknown.
    /// </summary>
    protected internal
    async override Task<string> HandleRequestAsync(OptionReader request) {
      string result;
      if (request.Matches("ProtocolVersion")) {
        result = ( GetProtocolVersion() ).ToString();
        if ( request.IsGetter() ) {
          return result;
        }
        // The value goes through SetProtocolVersion so the 1..6 clamp applies. For example, 8 is
        // stored as 6.
        SetProtocolVersion( request.GetIntValue() );
        return "";
      } else if (request.Matches("ServerEOL")) {
        result = GetServerEol();
        if ( request.IsGetter() ) {
          return result;
        }
        SetServerEol( request.GetValue() );
        return "";
      } else if (request.Matches("LongName")) {
        string connectionId;
        connectionId = request.GetConnectionId();
        CacheService connection = FindConnection( connectionId );
        if ( connection == null ) {
          return "";
        }
        result = connection.GetHostName();
        if ( request.IsGetter() ) {
          return result;
        }
        connection.SetHostName( request.GetValue() );
        return "";
      } else if (request.Matches("DirListBufferSize")) {
        string connectionId;
        connectionId = request.GetConnectionId();
        CacheService connection = FindConnection( connectionId );
        if ( connection == null ) {
          return "";
        }
        result = ( connection.GetReadTimeout() ).ToString();
        if ( request.IsGetter() ) {
          return result;
        }
        connection.SetReadTimeout( request.GetIntValue() );
        return "";
      } else if (request.Matches("SFTPErrorMessage") || request.Matches("StatusDescription")) {
        string connectionId;
        connectionId = request.GetConnectionId();
        CacheService connection = FindConnection( connectionId );
        if ( connection == null ) {
          return "";
        }
        result = connection.GetComment();
        if ( request.IsGetter() ) {
          return result;
        }
        connection.SetComment( request.GetValue() );
        return "";
      } else if (request.Matches("RestrictUserToHomeDir")) {
        string connectionId;
        connectionId = request.GetConnectionId();
        CacheService connection = FindConnection( connectionId );
        if ( connection == null ) {
          return "";
        }
        // bool.ToString gives "True" or "False", so getters return those spellings.
        result = ( connection.GetRestrictToRoot() ).ToString();
        if ( request.IsGetter() ) {
          return result;
        }
        connection.SetRestrictToRoot( request.GetBoolValue() );
        return "";
      } else if (request.Matches("RootDirectory") || request.Matches("UserRootDirectory")) {
        string connectionId;
        connectionId = request.GetConnectionId();
        CacheService connection = FindConnection( connectionId );
        if ( connection == null ) {
          return "";
        }
        result = connection.GetCurrentDirectory();
        if ( request.IsGetter() ) {
          return result;
        }
        connection.SetCurrentDirectory( request.GetValue() );
        return "";
      } else if (request.Matches("ResolveOwnerAndGroup")) {
        string connectionId;
        connectionId = request.GetConnectionId();
        CacheService connection = FindConnection( connectionId );
        if ( connection == null ) {
          return "";
        }
        result = ( connection.IsSecure() ).ToString();
        if ( request.IsGetter() ) {
          return result;
        }
        connection.SetSecure( request.GetBoolValue() );
        return "";
      } else if (request.Matches("UnixStyleDateFormat")) {
        result = ( GetUnixStyleDateFormat() ).ToString();
        if ( request.IsGetter() ) {
          return result;
        }
        _unixStyleDateFormat = request.GetBoolValue();
        return "";
      } else {
        // Unrecognised keys go to SshServer, and its answer is returned unchanged.
        result = await base.HandleRequestAsync(request).ConfigureAwait(false);
      }
      return result;
    }

    /// <summary>
    /// Builds a CacheService for an accepted socket and passes the server's current settings to it
    /// one by one.
    /// </summary>
    protected internal override SshConnectionBase CreateConnection(Socket socket, string connectionId) {
      CacheService connection = new CacheService(this, socket, connectionId);
      connection.SetAltCertificates( ( GetAltCertificates() ) );
      connection.SetCompressionAlgorithms( ( GetCompressionAlgorithms() ) );
      connection.SetEncryptionAlgorithms( ( GetEncryptionAlgorithms() ) );
      connection.SetKeyExchangeAlgorithms( ( GetKeyExchangeAlgorithms() ) );
      connection.SetMacAlgorithms( ( GetMacAlgorithms() ) );
      String[] algorithms =  GetPublicKeyAlgorithms();
      // An empty public-key algorithm list aborts creation with error 1005 before any list is
      // applied to the connection.
      if (algorithms.Length == 0){
        throw new SshException(1005, "The specified certificate does not support any configured SSHPublicKeyAlgorithms.");
      }
      connection.SetPublicKeyAlgorithms( algorithms );
      connection.SetPubKeyAuthSigAlgorithmsString( ( GetPubKeyAuthSigAlgorithmsString() ) );
      connection.SetSendExtInfoCReply( ( GetSendExtInfoCReply() ) );
      connection.SetServerSSHVersion( ( GetServerSSHVersion() ) );
      // The clamped protocol version becomes the connection's transfer type.
      connection.SetTransferType( ( GetProtocolVersion() ) );
      // The server root becomes the connection's starting current directory, or an empty string if
      // no root is set.
      connection.SetCurrentDirectory( ( GetRootDirectory() ) );
      connection.SetLogDebug( ( GetLogDebug() ) );
      connection.SetLogLevel( ( GetLogLevel() ) );
      connection.SetAuthenticationMethods( ( GetAuthenticationMethods() ) );
      connection.SetKeyRenegotiationThreshold( ( GetKeyRenegotiationThreshold() ) );
      connection.SetMaxAuthAttempts( ( GetMaxAuthAttempts() ) );
      connection.SetSSHKeepAliveInterval( ( GetSSHKeepAliveInterval() ) );
      connection.SetSSHKeepAliveCountMax( ( GetSSHKeepAliveCountMax() ) );
      connection.SetMaxPacketSize( ( GetMaxPacketSize() ) );
      connection.SetFireAuthRequestAfterSig( ( GetFireAuthRequestAfterSig() ) );
      connection.SetIncreaseBufFast( ( GetIncreaseBufFast() ) );
      connection.SetUseStrictKeyExchange( ( GetUseStrictKeyExchange() ) );
      connection.SetMaskPublicKeys( ( GetMaskPublicKeys() ) );
      return connection;
    }

    /// <summary>
    /// Refuses the socket once active connections reach the MaxStartups limit. For example, with a
    /// limit of 10 and 10 active, the 11th is dropped. The sink is still called afterwards with the
    /// same accept array, which may already hold false.
    /// </summary>
    protected internal
    async override Task CheckConnectionAsync(string remoteHost, int remotePort, bool[] accept) {
      if (CountActiveConnections() >= GetMaxStartupsConnections()) {
        await LogInfoAsync("-1", "MaxStartups throttling, drop connection from [" + remoteHost + "]:"
           + (remotePort).ToString()
           + " past MaxStartups").ConfigureAwait(false);
        accept[0] = false;
      }
      if (_events != null) {
        await _events.FireConnectionRequest(remoteHost, remotePort, accept, GetEventOwner()).ConfigureAwait(false);
      }
    }

    /// <summary>
    /// Reports the error code and description to the sink as an Error event.
    /// </summary>
    protected internal
    async override Task SendLineAsync(string connectionId, int errorCode, string description) {
      if (_events != null) {
        await _events.FireError(connectionId, errorCode, description, GetEventOwner()).ConfigureAwait(false);
      }
    }

    /// <summary>
    /// After the base handles EOF, the channel is also closed from this side.
    /// </summary>
    public
    async override Task OnChannelEofAsync(string connectionId, string channelId) {
      await base.OnChannelEofAsync(connectionId, channelId).ConfigureAwait(false);
      await CloseChannelAsync(channelId).ConfigureAwait(false);
    }

    /// <summary>
    /// The handler fills homeDir[0], which starts out empty. Only on acceptance does that value
    /// become the connection's root path and the user become its owner. A rejected attempt changes
    /// neither.
    /// </summary>
    public
    async override Task OnUserAuthRequestAsync(string connectionId, string user, string service, string authMethod, string authParam, bool[] accept, bool[] partialSuccess, string[] availableMethods, string keyAlgorithm) {
      // Indexes the connection table directly rather than going through FindConnection.
      CacheService connection = (CacheService)(GetConnections()[connectionId]);
      string[] homeDir = { "" }
      ;
      await FireUserAuthRequestAsync(connectionId, user, service, authMethod, authParam, accept, partialSuccess, availableMethods, homeDir, keyAlgorithm).ConfigureAwait(false);
      if (accept[0]) {
        connection.SetRootPath(homeDir[0]);
        connection.SetOwner(user);
      }
    }
    
    /// <summary>
    /// Virtual step between the authentication callback and the sink. An override can decide accept
    /// and homeDir without any sink.
    /// </summary>
    public
    async virtual Task FireUserAuthRequestAsync(string connectionId, string user, string service, string authMethod, string authParam, bool[] accept, bool[] partialSuccess, string[] availableMethods, string[] homeDir, string keyAlgorithm) {
      if (_events != null) {
        await _events.FireSSHUserAuthRequest(connectionId, user, service, authMethod, authParam, accept, partialSuccess, availableMethods, homeDir, keyAlgorithm, GetEventOwner()).ConfigureAwait(false);
      }
    }

    /// <summary>
    /// Every open request is logged first. Only "session" channels, compared case-insensitively,
    /// are accepted and all other channel types are refused.
    /// </summary>
    public
    async override Task OnChannelOpenRequestAsync(string connectionId, string channelId, string service, byte[] parameters, bool[] accept) {
      await LogStatusAsync(connectionId, "Received open channel request for " + service
         + " service."
      ).ConfigureAwait(false);
      if (StringHelper.EqualsIgnoreCase(service, "session")) {
        accept[0] = true;
      } else {
        accept[0] = false;
      }
    }

    public
    async override Task OnChannelDataInAsync(string connectionId, string channelId, byte[] data) {
      await base.OnChannelDataInAsync(connectionId, channelId, data).ConfigureAwait(false);
    }

    /// <summary>
    /// Succeeds only for a subsystem request naming sftp. Any other subsystem or request type is
    /// logged and refused.
    /// </summary>
    public
    async override Task OnChannelRequestAsync(string connectionId, string user, string requestType, byte[] packetData, bool[] success) {
      if (StringHelper.EqualsIgnoreCase(requestType, "subsystem")) {
        string subsystem;
        // Reads the packet field by field. A leading byte, a 32-bit value, the request-name string
        // and a boolean are read and discarded, which leaves the subsystem name as the next
        // string.
        Packet packet = new Packet(packetData);
        packet.ReadByte();
        packet.ReadUInt32();
        packet.ReadString();
        packet.ReadBoolean();
        subsystem = packet.ReadString();
        CacheService connection = FindConnection( connectionId );
        await LogStatusAsync(connectionId, "Received channel request for subsystem " + subsystem
           + "."
        ).ConfigureAwait(false);
        if (StringHelper.EqualsIgnoreCase(subsystem, "sftp")) {
          // The first sftp request stores the channel user as the connection's username, and later
          // requests keep the name already set.
          if (connection.GetUsername().Length == 0) {
            connection.SetUsername(user);
          }
          success[0] = true;
        } else {
          await LogStatusAsync(connectionId, "Received channel request for " + requestType
             + " ."
          ).ConfigureAwait(false);
          success[0] = false;
        }
      } else {
        await LogStatusAsync(connectionId, "Received channel request for " + requestType
           + " ."
        ).ConfigureAwait(false);
        success[0] = false;
      }
    }
    public
    async override Task OnChannelRequestedAsync(string connectionId, string channelId, string requestType, byte[] data) {
      await base.OnChannelRequestedAsync(connectionId, channelId, requestType, data).ConfigureAwait(false);
    }

    /// <summary>
    /// Only ssh-userauth is accepted, compared case-insensitively, and every other service is
    /// refused.
    /// </summary>
    public
    async override Task OnServiceRequestAsync(string connectionId, string service, bool[] accept) {
      await LogStatusAsync(connectionId, "Received request for service " + service
         + "."
      ).ConfigureAwait(false);
      if (StringHelper.EqualsIgnoreCase(service, "ssh-userauth")) {
        accept[0] = true;
      } else {
        accept[0] = false;
      }
    }
    
    /// <summary>
    /// Sends one message twice: once as a status event and once as a log entry at level 1 with type
    /// "Info".
    /// </summary>
    public
    async Task LogStatusAsync(string connectionId, string message) {
      await OnStatusAsync(connectionId, message).ConfigureAwait(false);
      await OnLogAsync(connectionId, 1, message, "Info").ConfigureAwait(false);
    }
    
    public
    async override Task OnStatusAsync(string connectionId, string message) {
      if (_events != null) {
        await _events.FireSSHStatus(connectionId, message, GetEventOwner()).ConfigureAwait(false);
      }
    }

    public
    async override Task OnLogAsync(string connectionId, int logLevel, string message, string logType) {
      if (_events != null) {
        await _events.FireLog(connectionId, logLevel, message, logType, GetEventOwner()).ConfigureAwait(false);
      }
    }
    /// <summary>
    /// After the base closes the channel, the server state is checked again with both flags false.
    /// </summary>
    public
    async override Task OnChannelClosedAsync(string connectionId, SshChannel2 channel) {
      await base.OnChannelClosedAsync(connectionId, channel).ConfigureAwait(false);
      await CheckStateAsync(false, false).ConfigureAwait(false);
    }
    
    /// <summary>
    /// The base handles the connection first, then the sink receives Connected with the same
    /// negotiated details.
    /// </summary>
    public
    async override Task OnConnectedAsync(string connectionId, int statusCode, string description, int[] resultCodes, string[] clientInfo, string[] negotiated, string[] extensions) {
      await base.OnConnectedAsync(connectionId, statusCode, description, resultCodes, clientInfo, negotiated, extensions).ConfigureAwait(false);
      if (_events != null) {
        await _events.FireConnected(connectionId, statusCode, description, resultCodes, clientInfo, negotiated, extensions, GetEventOwner()).ConfigureAwait(false);
      }
    }
    
    /// <summary>
    /// When base handling finishes, the sink receives a Disconnected event with the same status
    /// code and description.
    /// </summary>
    protected internal
    async override Task ExecuteCommandAsync(string connectionId, int statusCode, string description) {
      await base.ExecuteCommandAsync(connectionId, statusCode, description).ConfigureAwait(false);
      if (_events != null) {
        await _events.FireDisconnected(connectionId, statusCode, description, GetEventOwner()).ConfigureAwait(false);
      }
    }
    /// <summary>
    /// The handler returns its results through the one-element realPath and statusCode arrays.
    /// </summary>
    public
    async virtual Task FireResolvePathAsync(string connectionId, string user, string path, int control, string[] realPath, int[] statusCode) {
      if (_events != null) {
        await _events.FireResolvePath(connectionId, user, path, control, realPath, statusCode, GetEventOwner()).ConfigureAwait(false);
      }
    }
    public
    async virtual Task FireDirListAsync(string connectionId, string user, string path, bool beforeExec, int[] statusCode) {
      if (_events != null) {
        await _events.FireDirList(connectionId, user, path, beforeExec, statusCode, GetEventOwner()).ConfigureAwait(false);
      }
    }

    public
    async virtual Task FireFileCloseAsync(string connectionId, string user, string path, string handle, int[] statusCode) {
      if (_events != null) {
        await _events.FireFileClose(connectionId, user, path, handle, statusCode, GetEventOwner()).ConfigureAwait(false);
      }
    }

    /// <summary>
    /// Wraps each attribute in a one-element array so the handler can overwrite it, and serializes
    /// the extra metadata to one string. Without a sink the record is left untouched.
    /// </summary>
    public
    async virtual Task FireGetAttributesAsync(string connectionId, string user, string path, int flags, FileInfoRecord attributes, int[] statusCode) {
      if (_events == null) {
        return;
      }
      int[] revision = { attributes.GetRevision() }
      ;
      long[] fileSize = { attributes.GetFileSize() }
      ;
      string[] owner = { attributes.GetOwnerName() }
      ;
      string[] group = { attributes.GetGroupName() }
      ;
      int[] mode = { attributes.GetMode() }
      ;
      long[] modifiedTime = { attributes.GetModifiedTime() }
      ;
      long[] accessTime = { attributes.GetAccessTime() }
      ;
      long[] changeTime = { attributes.GetChangeTime() }
      ;
      int[] majorVersion = { attributes.GetMajorVersion() }
      ;
      int[] minorVersion = { attributes.GetMinorVersion() }
      ;
      string[] metadata = { FileHelpers.SerializeMetadata( attributes ) }
      ;
      await _events.FireGetAttributes(connectionId, user, path, flags, revision, fileSize, owner, group, mode, modifiedTime, accessTime, changeTime, majorVersion, minorVersion, metadata, statusCode, GetEventOwner()).ConfigureAwait(false);
      // Changes are copied back only when statusCode[0] is 0 after the handler runs. A nonzero
      // status leaves the record as it was, even if the handler edited the arrays. A nonzero value
      // the caller passed in also blocks the copy unless the handler resets it to 0.
      if (statusCode[0] == 0) {
        attributes.SetRevision( revision[0] );
        attributes.SetFileSize( fileSize[0] );
        attributes.SetOwnerName( owner[0] );
        attributes.SetGroupName( group[0] );
        attributes.SetMode( mode[0] );
        attributes.SetModifiedTime( modifiedTime[0] );
        attributes.SetAccessTime( accessTime[0] );
        attributes.SetChangeTime( changeTime[0] );
        attributes.SetMajorVersion( majorVersion[0] );
        attributes.SetMinorVersion( minorVersion[0] );
        // Metadata comes back through ParseMetadata, which matches the SerializeMetadata call that
        // produced the string.
        FileHelpers.ParseMetadata( attributes, metadata[0] );
      }
    }

    /// <summary>
    /// The attributes are sent as separate values with no arrays, so the handler cannot change the
    /// record. Only statusCode carries a result back.
    /// </summary>
    public
    async virtual Task FireDirCreateAsync(string connectionId, string user, string path, FileInfoRecord attributes, bool beforeExec, int[] statusCode) {
      if (_events != null) {
        await _events.FireDirCreate(connectionId, user, path, attributes.GetRevision(), attributes.GetFileSize(), attributes.GetOwnerName(), attributes.GetGroupName(), attributes.GetMode(), attributes.GetModifiedTime(), attributes.GetAccessTime(), attributes.GetChangeTime(), attributes.GetMajorVersion(), attributes.GetMinorVersion(), FileHelpers.SerializeMetadata( attributes ), beforeExec, statusCode, GetEventOwner()).ConfigureAwait(false);
      }
    }

    /// <summary>
    /// Passes the path and the beforeExec flag on unchanged, and the handler answers through
    /// statusCode.
    /// </summary>
    public
    async Task FireDirRemoveAsync(string connectionId, string user, string path, bool beforeExec, int[] statusCode) {
      if (_events != null) {
        await _events.FireDirRemove(connectionId, user, path, beforeExec, statusCode, GetEventOwner()).ConfigureAwait(false);
      }
    }

    /// <summary>
    /// Sends the attributes by value, as FireDirCreateAsync does, so any reply comes back only
    /// through statusCode.
    /// </summary>
    public
    async virtual Task FireSetAttributesAsync(string connectionId, string user, string path, FileInfoRecord attributes, bool beforeExec, int[] statusCode) {
      if (_events != null) {
        await _events.FireSetAttributes(connectionId, user, path, attributes.GetRevision(), attributes.GetFileSize(), attributes.GetOwnerName(), attributes.GetGroupName(), attributes.GetMode(), attributes.GetModifiedTime(), attributes.GetAccessTime(), attributes.GetChangeTime(), attributes.GetMajorVersion(), attributes.GetMinorVersion(), FileHelpers.SerializeMetadata( attributes ), beforeExec, statusCode, GetEventOwner()).ConfigureAwait(false);
      }
    }
    /// <summary>
    /// The attributes are sent by value. Besides statusCode, handle[0] is the only output, and it
    /// lets the handler supply a handle for the opened file.
    /// </summary>
    public
    async virtual Task FireFileOpenAsync(string connectionId, string user, string path, int desiredAccess, int flags, FileInfoRecord attributes, string[] handle, bool beforeExec, int[] statusCode) {
      if (_events != null) {
        await _events.FireFileOpen(connectionId, user, path, desiredAccess, flags, attributes.GetRevision(), attributes.GetFileSize(), attributes.GetOwnerName(), attributes.GetGroupName(), attributes.GetMode(), attributes.GetModifiedTime(), attributes.GetAccessTime(), attributes.GetChangeTime(), attributes.GetMajorVersion(), attributes.GetMinorVersion(), FileHelpers.SerializeMetadata( attributes ), handle, beforeExec, statusCode, GetEventOwner()).ConfigureAwait(false);
      }
    }
    
    /// <summary>
    /// Identifies the file by handle and sends the offset and length on. Any result comes back only
    /// through statusCode.
    /// </summary>
    public
    async Task FireFileReadAsync(string connectionId, string user, string handle, long offset, int length, int[] statusCode) {
      if (_events != null) {
        await _events.FireFileRead(connectionId, user, handle, offset, length, statusCode, GetEventOwner()).ConfigureAwait(false);
      }
    }
    
    /// <summary>
    /// Sends the handle, offset and beforeExec flag on. The handler replies only through
    /// statusCode.
    /// </summary>
    public
    async Task FireFileWriteAsync(string connectionId, string user, string handle, long offset, bool beforeExec, int[] statusCode) {
      if (_events != null) {
        await _events.FireFileWrite(connectionId, user, handle, offset, beforeExec, statusCode, GetEventOwner()).ConfigureAwait(false);
      }
    }
    
    /// <summary>
    /// Sends both paths and the flags unchanged. The handler's result comes back through
    /// statusCode.
    /// </summary>
    public
    async Task FireFileRenameAsync(string connectionId, string user, string path, string newPath, int flags, bool beforeExec, int[] statusCode) {
      if (_events != null) {
        await _events.FireFileRename(connectionId, user, path, newPath, flags, beforeExec, statusCode, GetEventOwner()).ConfigureAwait(false);
      }
    }
    
    /// <summary>
    /// Sends the path and beforeExec on. The handler replies only through statusCode.
    /// </summary>
    public
    async Task FireFileRemoveAsync(string connectionId, string user, string path, bool beforeExec, int[] statusCode) {
      if (_events != null) {
        await _events.FireFileRemove(connectionId, user, path, beforeExec, statusCode, GetEventOwner()).ConfigureAwait(false);
      }
    }
  }
}

/*
 * Configures and runs an SSH server host. It keeps server-wide settings such as algorithm lists,
 * authentication and Kerberos values, the log level, keepalive timing and limits, and copies them
 * into each SshServerConnection when the connection is created. It also tracks open channels in a
 * shared table keyed by channel id. Settings arrive either through the typed getters and setters
 * or by name through ConfigureSetting, which passes any name it does not handle to the base class.
 * Connections report channel and authentication activity through the On... methods, which keep the
 * channel table current and forward events to the enclosing control when one was given. The server
 * can only be started when the first identity slot holds a certificate with a private key.
 */
using System;

namespace AeadCiphers {
  /// <summary>
  /// Identity slot 0 in serverIdentities is the primary host certificate that SetActive checks. The
  /// slots after it are the alternates that the AltSSHCert* settings address, so alternate index 0
  /// maps to slot 1.
  /// </summary>
  internal class SshServer : IConnectionHost {


    # region Constructor, Destructor
    /// <summary>
    /// The enclosing object is kept only if it implements ISSHServerState; otherwise
    /// enclosingControl stays null and every event forwarder below does nothing beyond its own
    /// bookkeeping.
    /// </summary>
    public SshServer(object encl, object owner) : base(encl, owner) {
      if (encl is ISSHServerState) {
        enclosingControl = (ISSHServerState) encl;
      }
      InitializeDefaults();
    }
    /// <summary>
    /// Runs from the constructor and again from ResetServer, so it repeats the field initializers
    /// for the values it covers. Private fields it does not assign, such as keepAliveInterval,
    /// maxPacketSize or pubKeyAuthSigAlgorithms, keep whatever value they hold when ResetServer
    /// runs.
    /// </summary>
    private void InitializeDefaults() {

      # region Initialization
      channels = new System.Collections.Hashtable();

      // The stored lists are not filtered here; each getter filters its list when it is read.
      keyExchangeAlgorithms = SshAlgorithms.KeyExchangeAlgorithmsNoGss;
      publicKeyAlgorithms = SshAlgorithms.HostKeyAlgorithmsAll;
      encryptionAlgorithms = SshAlgorithms.CipherAlgorithmsAll;
      macAlgorithms = SshAlgorithms.MacAlgorithmsAll;
      compressionAlgorithms = SshAlgorithms.CompressionAlgorithmsAll;

      // Clearing the identity list means a reset server cannot be activated until a certificate is
      // placed in slot 0 again.
      serverIdentities.Clear();
      serverSshVersion = "";
      authMethods = "password,publickey";
      shutdownChannelOutputOnEof = false;
      // Shifting 1 left by 30 gives 1073741824; the cast to long comes before the shift.
      keyRenegotiationThreshold = (long) 1 << 30;
      sessionList = new ScpIO.ObjectList();
      keyboardInteractiveMessage = "";
      gssapiMechanism = 0;
      kerberosSpn = "";
      maxAuthAttempts = 3;
      utf8Auth = true;
      logLevel = 1;

      // These setters run after the fields above are assigned. SetServerSshVersion checks its
      // argument against sshVersionPattern, so that pattern must already allow the default version
      // string.
      SetLocalPort(22);
      SetDefaultTimeout(60);
      SetServerSshVersion("SSH-2.0-RaldaRix Daemon 2026");
      SetUtf8Names(true);
      SetEol(EmptyBytes.DefaultServerEol);
      # endregion

    }
    # endregion


    public bool GetUtf8Auth() {
      return utf8Auth;
    }

    public void SetUtf8Auth(bool value) {
      utf8Auth = value;
    }

    public ScpIO.ObjectList GetAltCertificates() {
      return serverIdentities;
    }

    public string[] GetCompressionAlgorithms() {
      return compressionAlgorithms;
    }

    public string[] GetEncryptionAlgorithms() {
      // Filtering happens on every read, so a list stored unfiltered by SetEncryptionAlgorithmList
      // is reduced only when it is read here or copied into a new connection.
      return SshAlgorithms.FilterCipherAlgorithms(encryptionAlgorithms);
    }

    public string[] GetKeyExchangeAlgorithms() {
      return SshAlgorithms.FilterKeyExchangeAlgorithms(keyExchangeAlgorithms);
    }

    public string[] GetMacAlgorithms() {
      return SshAlgorithms.FilterMacAlgorithms(macAlgorithms);
    }

    public string[] GetPubKeyAuthSigAlgorithms() {
      return SshAlgorithms.FilterSignatureAlgorithms(pubKeyAuthSigAlgorithms);
    }

    public string[] GetPublicKeyAlgorithms() {
      // The host key list offered to clients is first narrowed to what the loaded certificates can
      // sign, then filtered by SshAlgorithms.
      return SshAlgorithms.FilterHostKeyAlgorithms(ComputeServerPublicKeyAlgorithms());
    }

    /// <summary>
    /// Collects the signature algorithms of every identity, primary and alternates, dropping
    /// duplicates. It then keeps only those entries of the configured publicKeyAlgorithms that
    /// FilterAlgorithms accepts against that set. For example, one RSA key-only identity yields
    /// rsa-sha2-256, rsa-sha2-512 and ssh-rsa. If no identity yields any type, the configured list
    /// is returned unchanged.
    /// </summary>
    public string[] ComputeServerPublicKeyAlgorithms() {
      ScpIO.ObjectList certTypes = new ScpIO.ObjectList();

      for (int i = 0; i < serverIdentities.Count; i++) {
        string[] sigAlgs = sshTypesFromCert((NativeCertificate) serverIdentities[i]);
        if (sigAlgs != null) {
          for (int j = 0; j < sigAlgs.Length; j++) {
            if (!certTypes.Contains(sigAlgs[j])) {
              certTypes.Add(sigAlgs[j]);
            }
          }
        }
      }

      // Reached when there are no identities or when sshTypesFromCert returned null for each of
      // them.
      if (certTypes.Count == 0) {
        return publicKeyAlgorithms;
      }

      // An EngineException from the filter becomes an empty array, which CreateConnection then
      // turns into error 1005.
      try {
        return SshAlgorithms.FilterAlgorithms(publicKeyAlgorithms, "public key", BufferHelper.ToStringArray(certTypes));
      } catch (EngineException) {
        return new string[0];
      }
    }

    public string GetCompressionAlgorithmsString() {
      return BufferHelper.Join(",", GetCompressionAlgorithms());
    }

    public string GetEncryptionAlgorithmsString() {
      return BufferHelper.Join(",", GetEncryptionAlgorithms());
    }

    public string GetKeyExchangeAlgorithmsString() {
      return BufferHelper.Join(",", GetKeyExchangeAlgorithms());
    }

    public string GetMacAlgorithmsString() {
      return BufferHelper.Join(",", GetMacAlgorithms());
    }

    public string GetPublicKeyAlgorithmsString() {
      return BufferHelper.Join(",", GetPublicKeyAlgorithms());
    }

    public string GetPubKeyAuthSigAlgorithmsString() {
      return BufferHelper.Join(",", GetPubKeyAuthSigAlgorithms());
    }

    public bool GetSendExtInfoCReply() {
      return sendExtInfoCReply;
    }

    /// <summary>The time, in seconds, between sending keepalive messages to the remote host.</summary>
    public int GetKeepAliveInterval() {
      return keepAliveInterval;
    }

    public int GetKeepAliveCountMax() {
      return keepAliveCountMax;
    }

    public int GetMaxPacketSize() {
      return maxPacketSize;
    }

    public bool GetFireAuthRequestAfterSig() {
      return fireAuthRequestAfterSig;
    }

    public int GetMaxAuthAttempts() {
      return maxAuthAttempts;
    }

    public int GetMaxStartupsConnections() {
      return maxStartupsConnections;
    }

    public bool GetIncreaseBufFast() {
      return increaseBufFast;
    }

    public bool GetMaskPublicKeys() {
      return maskPublicKeys;
    }

    public void SetIncreaseBufFast(bool value) {
      increaseBufFast = value;
    }

    public string GetKeyboardInteractiveMessage() {
      return keyboardInteractiveMessage;
    }

    public void SetKeyboardInteractiveMessage(string value) {
      // A null message is stored as an empty string, so the getter never returns null.
      keyboardInteractiveMessage = value != null ? value : "";
    }

    public ScpIO.ObjectList GetSessionList() {
      return sessionList;
    }

    public int GetGssapiMechanism() {
      return gssapiMechanism;
    }

    public void SetGssapiMechanism(int value) {
      gssapiMechanism = value;
    }

    public override string GetKerberosSpn() {
      return kerberosSpn;
    }

    public string GetKerberosRealm() {
      return kerberosRealm;
    }

    public string GetKerberosUser() {
      return kerberosUser;
    }

    public string GetKerberosPassword() {
      return kerberosPassword;
    }

    public override void SetKerberosSpn(string value) {
      kerberosSpn = value;
    }

    public override int GetLogLevel() {
      return logLevel;
    }

    public override void SetLogLevel(int value) {
      logLevel = value;
    }

    public bool GetLogDebug() {
      return logDebug;
    }

    public void SetKeyRenegotiationThreshold(long value) {
      keyRenegotiationThreshold = value;
    }

    public long GetKeyRenegotiationThreshold() {
      return keyRenegotiationThreshold;
    }

    public void SetKeepAliveInterval(int value) {
      // The stored value is used by SendKeepAliveToConnections, and each new connection copies it
      // in CreateConnection.
      keepAliveInterval = value;
      OnKeepAliveIntervalChanged(value);
    }

    /// <summary>
    /// The base class is reset first, then this class's defaults are applied again on top of it.
    /// </summary>
    public override void ResetServer() {
      base.ResetServer();
      InitializeDefaults();
    }

    /* Returns the value of the named field */
    protected internal override string ConfigureSetting(ConfigArgs e) {
      // Each branch matches one setting name or its alias. A query returns the current value as a
      // string; a set applies the value and falls through to the final return of an empty string.
      if (e.Is("ServerSSHVersion") || e.Is("ServerSSHVersionString")) {
        if (e.IsQuery()) {
          return GetServerSshVersion();
        } else {
          SetServerSshVersion(e.GetValue());
        }
      } else if ((e.Is("ClientSSHVersion") || e.Is("ClientSSHVersionString")) && e.IsQuery()) {
        // This branch only matches queries. A set of ClientSSHVersion therefore skips every branch
        // and goes to the base class. An unknown connection index gives an empty string.
        SshServerConnection conn = (SshServerConnection) FindConnection(e.GetIndex());
        if (conn != null) {
          return conn.GetLocalVersion();
        }
      } else if (e.Is("ShutdownChannelOutputOnEOF") || e.Is("ShutdownChannelOnEOF")) {
        if (e.IsQuery()) {
          return shutdownChannelOutputOnEof.ToString();
        } else {
          shutdownChannelOutputOnEof = e.GetBool();
        }
      } else if (e.Is("SSHEncryptionAlgorithms")) {
        if (e.IsQuery()) {
          return GetEncryptionAlgorithmsString();
        } else {
          SetEncryptionAlgorithms(e.GetValue());
        }
      } else if (e.Is("SSHMacAlgorithms")) {
        if (e.IsQuery()) {
          return GetMacAlgorithmsString();
        } else {
          SetMacAlgorithms(e.GetValue());
        }
      } else if (e.Is("SSHCompressionAlgorithms")) {
        if (e.IsQuery()) {
          return GetCompressionAlgorithmsString();
        } else {
          SetCompressionAlgorithms(e.GetValue());
        }
      } else if (e.Is("SSHKeyExchangeAlgorithms")) {
        if (e.IsQuery()) {
          return GetKeyExchangeAlgorithmsString();
        } else {
          SetKeyExchangeAlgorithms(e.GetValue());
        }
      } else if (e.Is("SSHPublicKeyAlgorithms")) {
        if (e.IsQuery()) {
          return GetPublicKeyAlgorithmsString();
        } else {
          SetPublicKeyAlgorithms(e.GetValue());
        }
      } else if (e.Is("GSSAPIMechanisms")) {
        if (e.IsQuery()) {
          return GetGssapiMechanism().ToString();
        } else {
          SetGssapiMechanism(e.GetInt());
        }
      } else if (e.Is("KerberosSPN")) {
        if (e.IsQuery()) {
          return GetKerberosSpn();
        } else {
          SetKerberosSpn(e.GetValue());
        }
      } else if (e.Is("KerberosRealm")) {
        if (e.IsQuery()) {
          return kerberosRealm;
        } else {
          kerberosRealm = e.GetValue();
        }
      } else if (e.Is("KerberosUser")) {
        if (e.IsQuery()) {
          return kerberosUser;
        } else {
          kerberosUser = e.GetValue();
        }
      } else if (e.Is("KerberosPassword")) {
        if (e.IsQuery()) {
          return kerberosPassword;
        } else {
          kerberosPassword = e.GetValue();
        }
      } else if (e.Is("LogDebug")) {
        if (e.IsQuery()) {
          return logDebug.ToString();
        } else {
          logDebug = e.GetBool();
        }
      } else if (e.Is("LogSSHPackets")) {
        if (e.IsQuery()) {
          // True for log levels 2 and 3.
          return (logLevel > 1).ToString();
        } else {
          // Turning packet logging on raises the level to 3. Turning it off lowers the level to at
          // most 1 and never raises it: 3 becomes 1, and 0 stays 0.
          if (e.GetBool()) {
            logLevel = 3;
          } else {
            logLevel = (logLevel < 1) ? logLevel : 1;
          }
        }
      } else if (e.Is("LogSSHPacketsBytes")) {
        if (e.IsQuery()) {
          return (logLevel > 2).ToString();
        } else {
          if (e.GetBool()) {
            // Same scheme as LogSSHPackets with a ceiling of 2: turning it off takes 3 to 2 and
            // leaves 1 as 1.
            logLevel = 3;
          } else {
            logLevel = (logLevel < 2) ? logLevel : 2;
          }
        }
      } else if (e.Is("KeyRenegotiationThreshold")) {
        if (e.IsQuery()) {
          return GetKeyRenegotiationThreshold().ToString();
        } else {
          SetKeyRenegotiationThreshold(e.GetLong());
        }
      } else if (e.Is("MaxAuthAttempts")) {
        if (e.IsQuery()) {
          return maxAuthAttempts.ToString();
        } else {
          maxAuthAttempts = e.GetInt();
        }
      } else if (e.Is("UserAuthBanner")) {
        // Banner and prompt settings live on one connection found by the index. If there is no
        // such connection, both query and set do nothing and return an empty string.
        SshServerConnection conn = (SshServerConnection) FindConnection(e.GetIndex());
        if (conn != null) {
          if (e.IsQuery()) {
            return conn.GetAuthMessage();
          } else {
            conn.SetAuthMessage(e.GetValue());
          }
        }
      } else if (e.Is("KeyboardInteractivePrompts")) {
        SshServerConnection conn = (SshServerConnection) FindConnection(e.GetIndex());
        if (conn != null) {
          if (e.IsQuery()) {
            return conn.SerializePrompts();
          } else {
            conn.ParsePrompts(e.GetValue());
          }
        }
      } else if (e.Is("AcceptData") && !BufferHelper.IsEmpty(e.GetIndex())) {
        if (e.IsQuery()) {
          return FindChannel(e.GetIndex()).GetAcceptData().ToString();
        } else {
          FindChannel(e.GetIndex()).SetAcceptData(e.GetBool());
        }
      } else if (e.Is("Utf8Auth")) {
        if (e.IsQuery()) {
          return utf8Auth.ToString();
        } else {
          utf8Auth = e.GetBool();
        }
      } else if (e.Is("SSHKeepAliveInterval")) {
        if (e.IsQuery()) {
          return keepAliveInterval.ToString();
        } else {
          SetKeepAliveInterval(e.GetInt());
        }
      } else if (e.Is("SSHKeepAliveCountMax")) {
        if (e.IsQuery()) {
          return keepAliveCountMax.ToString();
        } else {
          keepAliveCountMax = e.GetInt();
        }
      } else if (e.Is("LogLevel")) {
        if (e.IsQuery()) {
          return logLevel.ToString();
        } else {
          logLevel = e.GetInt();
        }
      } else if (e.Is("SSHVersionPattern")) {
        if (e.IsQuery()) {
          return sshVersionPattern;
        } else {
          sshVersionPattern = e.GetValue();
        }
      } else if (e.Is("SSHPubKeyAuthSigAlgorithms")) {
        if (e.IsQuery()) {
          return GetPubKeyAuthSigAlgorithmsString();
        } else {
          SetPubKeyAuthSigAlgorithms(e.GetValue());
        }
      } else if (e.Is("SendExtInfoCReply")) {
        if (e.IsQuery()) {
          return sendExtInfoCReply.ToString();
        } else {
          sendExtInfoCReply = e.GetBool();
        }
      } else if (e.Is("AltSSHCertCount")) {
        if (e.IsQuery()) {
          // Slot 0 holds the primary certificate, so the alternate count is the list size minus
          // one, never below zero. Three identities report 2.
          return Math.Max(serverIdentities.Count - 1, 0).ToString();
        } else {
          // The requested alternate count plus one is the total slot count. Asking for 2
          // alternates grows the list until it holds 3 entries, adding empty NativeCertificate
          // objects.
          int intCount = e.GetInt() + 1;
          if (intCount > 0 && serverIdentities.Count < intCount) {
            while (intCount > 0 && serverIdentities.Count < intCount) {
              serverIdentities.Add(new NativeCertificate());
            }
          } else {
            serverIdentities.RemoveAt(intCount);
          }
        }
      } else if (e.Is("AltSSHCertStoreType")) {
        // Alternate index n addresses slot n+1. An index with no slot returns an empty string for
        // both query and set.
        int intCount = e.GetIndexNumber() + 1;
        if (intCount >= serverIdentities.Count) {
          return "";
        }
        if (e.IsQuery()) {
          return ((NativeCertificate) serverIdentities[intCount]).GetStoreType().ToString();
        } else {
          ((NativeCertificate) serverIdentities[intCount]).SetStoreType(e.GetInt());
        }
      } else if (e.Is("AltSSHCertStore")) {
        int intCount = e.GetIndexNumber() + 1;
        if (intCount >= serverIdentities.Count) {
          return "";
        }
        if (e.IsQuery()) {
          // The stored bytes are converted to a string for the query, and the set converts the
          // value back to bytes.
          return (BufferHelper.GetString(((NativeCertificate) serverIdentities[intCount]).GetStoreData()));
        } else {
          ((NativeCertificate) serverIdentities[intCount]).SetStoreData(BufferHelper.GetBytes(e.GetValue()));
        }
      } else if (e.Is("AltSSHCertStorePassword")) {
        int intCount = e.GetIndexNumber() + 1;
        if (intCount >= serverIdentities.Count) {
          return "";
        }
        if (e.IsQuery()) {
          return ((NativeCertificate) serverIdentities[intCount]).GetStorePassword();
        } else {
          ((NativeCertificate) serverIdentities[intCount]).SetStorePassword(e.GetValue());
        }
      } else if (e.Is("AltSSHCertSubject")) {
        int intCount = e.GetIndexNumber() + 1;
        if (intCount >= serverIdentities.Count) {
          return "";
        }
        if (e.IsQuery()) {
          return ((NativeCertificate) serverIdentities[intCount]).GetSubject();
        } else {
          ((NativeCertificate) serverIdentities[intCount]).SetStoreSubject(e.GetValue());
        }
      } else if (e.Is("MaxPacketSize")) {
        if (e.IsQuery()) {
          return maxPacketSize.ToString();
        } else {
          maxPacketSize = e.GetInt();
        }
      } else if (e.Is("FireAuthRequestAfterSig")) {
        if (e.IsQuery()) {
          return fireAuthRequestAfterSig.ToString();
        } else {
          fireAuthRequestAfterSig = e.GetBool();
        }
      } else if (e.Is("UseStrictKeyExchange")) {
        if (e.IsQuery()) {
          return useStrictKeyExchange.ToString();
        } else {
          useStrictKeyExchange = e.GetInt();
        }
      } else if (e.Is("IncreaseBufFast")) {
        if (e.IsQuery()) {
          return increaseBufFast ? "True" : "False";
        } else {
          increaseBufFast = e.GetBool();
        }
      } else if (e.Is("NegotiatedStrictKex") && e.IsQuery()) {
        SshServerConnection conn = (SshServerConnection) FindConnection(e.GetIndex());
        if (conn != null) {
          return conn.GetStrictKexNegotiated().ToString();
        }
      } else if (e.Is("MaskPublicKeys")) {
        if (e.IsQuery()) {
          return maskPublicKeys ? "True" : "False";
        } else {
          maskPublicKeys = e.GetBool();
        }
      } else if (e.Is("MaxStartupsConnections")) {
        if (e.IsQuery()) {
          return GetMaxStartupsConnections().ToString();
        } else {
          maxStartupsConnections = e.GetInt();
        }
      } else {
        // Names not handled here are passed on to the base class along with their result.
        return base.ConfigureSetting(e);
      }

      return "";
    }

    public int GetUseStrictKeyExchange() {
      return useStrictKeyExchange;
    }

    public string GetServerSshVersion() {
      return serverSshVersion;
    }

    public void SetServerSshVersion(string strRemoteSSHVersion) {
      // Accepted only if the string matches sshVersionPattern. With the default pattern, a string
      // must contain SSH-1.99- or SSH-2.0-. Otherwise error 1002 is thrown and the old value
      // stays.
      if (!SshSession.IsRemoteVersionValid(strRemoteSSHVersion, sshVersionPattern)) {
        string desc = "Unrecognized remote SSH version string format: " + strRemoteSSHVersion;
        throw new EngineException(1002, desc);
      }
      serverSshVersion = strRemoteSSHVersion;
    }

    public string GetAuthMethods() {
      return authMethods;
    }

    public void SetAuthMethods(string strAuthMethodList) {
      authMethods = strAuthMethodList;
    }


    public override void SetDefaultTimeout(int newVal) {
      // Zero is accepted; only negative values are rejected, with error 202.
      if (newVal < 0) {
        throw new EngineException(202, "" + "DefaultTimeout must be a positive value.");
      } else {
        base.SetDefaultTimeout(newVal);
      }
    }

    public void SetCompressionAlgorithms(string strCompressionAlgorithms) {
      // Each comma-separated string setter splits its value into tokens and hands them to the
      // matching list setter.
      SetCompressionAlgorithmList(BufferHelper.SplitTokens(strCompressionAlgorithms, ",", true));
    }

    public void SetEncryptionAlgorithms(string strEncryptionAlgorithms) {
      SetEncryptionAlgorithmList(BufferHelper.SplitTokens(strEncryptionAlgorithms, ",", true));
    }

    public void SetKeyExchangeAlgorithms(string strKeyExchangeAlgorithms) {
      SetKeyExchangeAlgorithmList(BufferHelper.SplitTokens(strKeyExchangeAlgorithms, ",", true));
    }

    public void SetMacAlgorithms(string strMacAlgorithms) {
      SetMacAlgorithmList(BufferHelper.SplitTokens(strMacAlgorithms, ",", true));
    }

    public void SetPublicKeyAlgorithms(string strPublicKeyAlgorithms) {
      SetPublicKeyAlgorithmList(BufferHelper.SplitTokens(strPublicKeyAlgorithms, ",", true));
    }

    public void SetPubKeyAuthSigAlgorithms(string strPublicKeyAlgorithms) {
      SetPubKeyAuthSigAlgorithmList(BufferHelper.SplitTokens(strPublicKeyAlgorithms, ",", true));
    }

    public void SetCompressionAlgorithmList(string[] newVal) {
      // Compression is the only list filtered before it is stored; the other list setters store
      // their input as given.
      compressionAlgorithms = SshAlgorithms.FilterCompressionAlgorithms(newVal);
    }

    public void SetEncryptionAlgorithmList(string[] newVal) {
      // The filter's result is not kept. The raw array is stored, and GetEncryptionAlgorithms
      // filters it when read.
      SshAlgorithms.FilterCipherAlgorithms(newVal);
      encryptionAlgorithms = newVal;
    }

    public void SetKeyExchangeAlgorithmList(string[] newVal) {
      SshAlgorithms.FilterKeyExchangeAlgorithms(newVal);
      keyExchangeAlgorithms = newVal;
    }

    public void SetMacAlgorithmList(string[] newVal) {
      SshAlgorithms.FilterMacAlgorithms(newVal);
      macAlgorithms = newVal;
    }

    public void SetPublicKeyAlgorithmList(string[] newVal) {
      SshAlgorithms.FilterHostKeyAlgorithms(newVal);
      publicKeyAlgorithms = newVal;
    }

    public void SetPubKeyAuthSigAlgorithmList(string[] newVal) {
      SshAlgorithms.FilterSignatureAlgorithms(newVal);
      pubKeyAuthSigAlgorithms = newVal;
    }

    public System.Collections.Hashtable GetChannels() {
      return channels;
    }

    public override void SetActive(bool newVal) {
      // Setting the state the server is already in returns at once, without the certificate check
      // or the keepalive notification.
      if (newVal == IsListening()) {
        return;
      }
      if (newVal) {
        // Only slot 0 is checked; the alternate identities may be empty or lack keys.
        if (serverIdentities.Count == 0 || !((NativeCertificate) serverIdentities[0]).HasPrivateKey()) {
          throw new EngineException(SshServer.ErrorNoServerCertificate, "No server certificate specified or no private key found.");
        }
      }

      base.SetActive(newVal);
      // Runs after activation and after deactivation alike, passing the current interval.
      OnKeepAliveIntervalChanged(keepAliveInterval);
    }

    /// <summary>Returns the channel associated with the given channel id.</summary>
    public SshChannel FindChannel(string id) {
      // Unknown ids throw error 1021 instead of returning null, so callers below need no null
      // check.
      if (!channels.ContainsKey(id)) {
        throw new EngineException(1021, "Invalid channel id.");
      }
      return (SshChannel) ThreadWaiter.Get(channels, id);
    }

    public void CloseChannel(string id) {
      SshChannel channel = FindChannel(id);
      channel.SendEof();
      channel.Close();
    }

    public string OpenForwardedChannel(string connectionId, string remoteHost, int remotePort, string originatorHost, int originatorPort) {
      SshServerConnection conn = (SshServerConnection) FindConnection(connectionId);
      if (conn != null) {
        // The channel is added to the shared table right after the open request is issued, so its
        // id can be used with FindChannel as soon as this method returns.
        SshChannel channel = conn.CreateChannel("forwarded-tcpip");
        conn.OpenTcpChannel(channel, remoteHost, remotePort, originatorHost, originatorPort);
        ThreadWaiter.Put(channels, channel.GetId(), channel);
        return channel.GetId();
      } else {
        throw new EngineException(1021, "Invalid connection id.");
      }
    }

    /// <summary>Gets the id of the connection with which the given channel is associated.</summary>
    public string GetChannelBaseId(string strSSHChannelId) {
      int i = strSSHChannelId.IndexOf(".");
      // The id must be registered and contain a dot. The part before the first dot is returned:
      // "12.3" has its dot at position 2, which gives "12". Otherwise error 1021 is thrown.
      if (channels.ContainsKey(strSSHChannelId) && i != -1) {
        return BufferHelper.SubstringRange(strSSHChannelId, 0, i);
      } else {
        throw new EngineException(1021, "Invalid channel id.");
      }
    }

    public void SendToChannel(string strSSHChannelId, byte[] baData) {
      SshChannel channel = FindChannel(strSSHChannelId);
      channel.SendData(baData);
    }

    public void SendToChannelRange(string strSSHChannelId, byte[] baData, int iOffset, int iLength) {
      SshChannel channel = FindChannel(strSSHChannelId);
      channel.SendDataRange(baData, iOffset, iLength);
    }

    public void SendChannelText(string strSSHChannelId, string strText) {
      // Text is encoded with the host's charset before it is sent as channel data.
      SendToChannel(strSSHChannelId, BufferHelper.GetBytes(strText, this.GetCharset()));
    }

    public void AdjustChannelWindow(string strSSHChannelId, int iChars) {
      SshChannel channel = FindChannel(strSSHChannelId);
      channel.SendWindowAdjust(iChars);
    }

    public byte[] TransformBytes(byte[] abKey, string strHashAlg) {
      return CryptoHelper.GetParameter(abKey, strHashAlg);
    }

    public string TransformString(byte[] data, string charset) {
      return CryptoHelper.GetParameterString(data, charset);
    }

    public byte[] TransformBytesWithAlgorithm(byte[] data, string hostCharset, string outputCharset) {
      return CryptoHelper.AppendParameter(data, hostCharset, outputCharset);
    }

    public void SendRawToChannel(string strSSHChannelId, byte[] baData) {
      SshChannel channel = FindChannel(strSSHChannelId);
      channel.SendData(baData);
    }

    /// <summary>
    /// An id without a dot is treated as a connection id and the packet goes on the connection
    /// itself. An id with a dot addresses a channel, and the channel's value from GetRemoteChannelId is written
    /// first, ahead of the payload.
    /// </summary>
    public void SendChannelPacket(string strSSHChannelId, int messageId, byte[] baData) {
      DataEventArgs sp = SshSession.NewPacket((byte) messageId);
      // For the channel case, the remote channel id is written as a 32-bit integer before the raw
      // payload. The connection case writes the payload alone.
      if (strSSHChannelId.IndexOf(".") == -1) {
        SshServerConnection conn = (SshServerConnection) FindConnection(strSSHChannelId);
        sp.WriteRaw(baData);
        // The last argument is true only when the default timeout is zero.
        conn.SendPacketInternal(sp, false, this.GetDefaultTimeout() == 0);
      } else {
        SshChannel channel = this.FindChannel(strSSHChannelId);

        sp.WriteInt32(channel.GetRemoteChannelId());
        sp.WriteRaw(baData);

        channel.SendPacketWithOptions(sp, false, this.GetDefaultTimeout() == 0);
      }
    }

    public void DisconnectConnection(string id) {
      SshServerConnection conn = (SshServerConnection) FindConnection(id);
      if (conn != null) {
        conn.RenegotiateKeys();
      }
    }

    public string OpenChannel(string strConnectionId, string strType) {
      SshServerConnection conn = (SshServerConnection) FindConnection(strConnectionId);
      if (conn != null) {
        SshChannel channel = conn.CreateChannel(strType);
        conn.OpenChannelRequest(channel, null);
        // Registered under the channel's own id, the same key that OnChannelOpened later writes,
        // so the second Put overwrites the first entry.
        ThreadWaiter.Put(channels, channel.GetId(), channel);
        return channel.GetId();
      } else {
        throw new EngineException(1021, "Invalid connection id.");
      }
    }

    protected internal void OnKeepAliveIntervalChanged(int iSecs) {
    }

    /// <summary>
    /// Builds a connection for an accepted socket and copies the server settings into it at this
    /// moment. The identity list is passed as the same object, while the other values are read
    /// through their getters.
    /// </summary>
    protected internal override ConnectionBase CreateConnection(System.Net.Sockets.Socket connectedSocket, string o) {
      SshServerConnection conn = new SshServerConnection(this, connectedSocket, o);
      conn.SetHostKeyList(serverIdentities);
      conn.SetCompressionList(GetCompressionAlgorithms());
      conn.SetCipherList(GetEncryptionAlgorithms());
      conn.SetKexList(GetKeyExchangeAlgorithms());
      conn.SetMacList(GetMacAlgorithms());
      String[] availType = GetPublicKeyAlgorithms();
      // If no host key algorithm remains after the certificate and configured filters, the
      // connection is refused with error 1005 before the remaining settings are applied.
      if (availType.Length == 0) {
        throw new EngineException(1005, "The specified certificate does not support any configured SSHPublicKeyAlgorithms.");
      }
      conn.SetPublicKeyList(availType);
      conn.SetSignatureAlgorithms(GetPubKeyAuthSigAlgorithmsString());
      conn.SetValidateHostKeys(GetSendExtInfoCReply());
      conn.SetRemoteVersionString(serverSshVersion);
      conn.SetProtocolVersion(GetGssapiMechanism());
      conn.SetTargetName(GetKerberosSpn());
      conn.SetLogDebug(GetLogDebug());
      conn.SetLogLevel(GetLogLevel());
      conn.SetAuthMethods(GetAuthMethods());
      conn.SetKeyRenegotiationThreshold(GetKeyRenegotiationThreshold());
      conn.SetMaxAuthAttempts(maxAuthAttempts);
      conn.SetMaxPacketSize(GetMaxPacketSize());
      conn.SetKeepAliveInterval(GetKeepAliveInterval());
      conn.SetKeepAliveCountMax(GetKeepAliveCountMax());
      conn.SetIgnoreInvalid(GetFireAuthRequestAfterSig());
      conn.SetStrictKexMode(useStrictKeyExchange);
      conn.SetForwardingAllowed(increaseBufFast);
      conn.SetMaskPublicKeys(maskPublicKeys);
      // A non-empty value from GetServerNameSetting is combined with the connection id, for example "x" and "7"
      // give "x_7".
      if (GetServerNameSetting().Length > 0) {
        // A non-empty value from GetServerNameSetting is joined to the connection id with an
        // underscore, for example "x" and "7" give "x_7".
        conn.SetConnectionName(GetServerNameSetting() + "_" + o);
      }
      return conn;
    }

    internal override void SendKeepAliveToConnections(int iSecs) {
      // The base keepalive handling always runs. The per-connection ticks below run only when the
      // server interval is positive, and then only for connections whose own interval is positive.
      base.SendKeepAliveToConnections(iSecs);
      if (keepAliveInterval > 0) {
        // The loop walks a copy of the connection table, so connections added or removed during
        // the loop do not disturb the enumeration.
        System.Collections.Hashtable clone = (System.Collections.Hashtable) ConnectionTable.Clone();
        System.Collections.IEnumerator en = ThreadWaiter.Keys(clone);
        while (en.MoveNext()) {
          object obj = en.Current;
          SshServerConnection conn = (SshServerConnection) ThreadWaiter.Get(clone, obj);
          if (conn != null && conn.GetKeepAliveInterval() > 0) {
            conn.OnKeepAliveTick(iSecs);
          }
        }
      }
    }

    /// <summary>
    /// Counts connections that have not finished authentication; connections that have
    /// authenticated are not counted.
    /// </summary>
    public int CountActiveConnections() {
      int count = 0;
      System.Collections.Hashtable clone = (System.Collections.Hashtable) ConnectionTable.Clone();
      System.Collections.IEnumerator en = ThreadWaiter.Keys(clone);
      while (en.MoveNext()) {
        object obj = en.Current;
        SshServerConnection conn = (SshServerConnection) ThreadWaiter.Get(clone, obj);
        // Null entries are skipped.
        if (conn != null && conn.GetAuthenticationComplete() == false) {
          count++;
        }
      }
      return count;
    }

    public void LogInfo(String cid, String msg) {
      WriteLog(cid, 1, msg, "Info");
    }

    public void LogDebugMessage(String cid, String msg, String type) {
      WriteLog(cid, 3, msg, type);
    }

    public void LogDetailed(String cid, String msg, String type) {
      WriteLog(cid, 2, msg, type);
    }

    public void WriteLog(String cid, int level, String msg, String type) {
      // A message is passed on only when its level does not exceed logLevel. With logLevel 2, info
      // (1) and detailed (2) messages are passed on, and debug (3) messages are dropped.
      if (level > logLevel) {
        return;
      }
      OnLog(cid, level, msg, type);
    }

    protected internal override void DisposeConnection(object o) {
      ((SshServerConnection) o).ResetKeyState();
    }

    /// <summary>  Determine the signature algorithms that can be used based on the given certificate.
    /// </summary>
    private String[] sshTypesFromCert(NativeCertificate cert) {
      // Maps the certificate's key type to SSH signature names. Type 1 gives RSA, 2 gives DSA, 3
      // gives ECDSA with curve id 0 to 2, and 4 gives EdDSA with curve id 3 or 4. Any other type
      // or curve id returns null, which callers treat as no types.
      if (cert == null) {
        return null;
      }
      if (cert.GetKeyType() == 1) {
        // RSA cert supports RSA and X509 signature algorithms.
        if (cert.IsKeyOnly()) {
          return new String[]{"rsa-sha2-256", "rsa-sha2-512", "ssh-rsa"};
        }
        return new String[]{"rsa-sha2-256", "rsa-sha2-512", "ssh-rsa", "x509v3-sign-rsa"};
      } else if (cert.GetKeyType() == 3) {
        // ECDSA curve determines signature algorithim.
        EcdsaKey ecParams = (EcdsaKey) SshSession.ToAsymmetricParameters(cert, true);
        if (ecParams.CurveId == 0) {
          return new String[]{"ecdsa-sha2-nistp256"};
        } else if (ecParams.CurveId == 1) {
          return new String[]{"ecdsa-sha2-nistp384"};
        } else if (ecParams.CurveId == 2) {
          return new String[]{"ecdsa-sha2-nistp521"};
        }
      } else if (cert.GetKeyType() == 4) {
        // EdDSA curve determines signature algorithim.
        if (EmptyBytes.FipsMode) {
          // In FIPS mode an EdDSA identity throws error 271 instead of yielding types. The
          // exception is not caught in ComputeServerPublicKeyAlgorithms.
          throw new EngineException(271, "EdDSA is not supported in FIPS compliance mode.");
        }
        EcdsaKey ecParams = (EcdsaKey) SshSession.ToAsymmetricParameters(cert, true);
        if (ecParams.CurveId == 3) {
          return new String[]{"ssh-ed25519"};
        } else if (ecParams.CurveId == 4) {
          return new String[]{"ssh-ed448"};
        }
      } else if (cert.GetKeyType() == 2) {
        // DSA cert supports DSA and X509 signature algs.
        if (cert.IsKeyOnly()) {
          return new String[]{"ssh-dss"};
        }
        return new String[]{"ssh-dss", "x509v3-sign-dss"};
      }
      return null;
    }

    protected internal override void OnConnectionRequest(string ip, int port, bool[] ab) {
      // The limit counts connections still authenticating. With the default of 50, the 51st
      // concurrent unauthenticated connection is rejected by clearing ab[0].
      if (CountActiveConnections() >= GetMaxStartupsConnections()) {
        LogInfo("-1", "MaxStartups throttling, drop connection from [" + ip + "]:" + port + " past MaxStartups");
        ab[0] = false;
      }
      // The enclosing control is still notified and receives the same flag array, including a
      // value already set to false above.
      if (enclosingControl != null) {
        enclosingControl.FireConnectionRequest(ip, port, ab);
      }
    }
    #region Events

    public virtual void OnChannelEof(string cid, string id) {
      // When enabled, EOF and close are sent on the channel before the enclosing control hears of
      // the EOF.
      if (shutdownChannelOutputOnEof) {
        CloseChannel(id);
      }
      if (enclosingControl != null) {
        enclosingControl.FireSSHChannelEOF(cid, id);
      }
    }

    public virtual void OnUserAuthRequest(string cid, string uname, string mname, string authResp, string svc, bool[] aok, bool[] rawPK, string[] reason, string mech) {
      if (enclosingControl != null) {
        enclosingControl.FireSSHUserAuthRequest(cid, uname, mname, authResp, svc, aok, rawPK, reason, mech);
      }
    }

    public virtual void OnChannelOpenRequest(string cid, string id, string strType, byte[] baData, bool[] ref6) {
      if (enclosingControl != null) {
        enclosingControl.FireSSHChannelOpenRequest(cid, id, strType, baData, ref6);
      }
    }

    public virtual void OnChannelDataIn(string cid, string id, byte[] data) {
      if (enclosingControl != null) {
        enclosingControl.FireSSHChannelDataIn(cid, id, data);
      }
    }

    public virtual void OnChannelRequest(string cid, string id, string strType, byte[] baData, bool[] ref6) {
      if (enclosingControl != null) {
        enclosingControl.FireSSHChannelRequest(cid, id, strType, baData, ref6);
      }
    }

    public virtual void OnChannelRequested(string cid, string id, string strType, byte[] baData) {
      if (enclosingControl != null) {
        enclosingControl.FireSSHChannelRequested(cid, id, strType, baData);
      }
    }

    public virtual void OnServiceRequest(string cid, string s, bool[] aok) {
      if (enclosingControl != null) {
        enclosingControl.FireSSHServiceRequest(cid, s, aok);
      }
    }

    public virtual void OnChannelReadyToSend(string cid, string id) {
      if (enclosingControl != null) {
        enclosingControl.FireSSHChannelReadyToSend(cid, id);
      }
    }

    public virtual void OnStatus(string cid, string message) {
      if (enclosingControl != null) {
        enclosingControl.FireSSHStatus(cid, message);
      }
    }

    public virtual void OnLog(string cid, int level, string message, string logType) {
      if (enclosingControl != null) {
        enclosingControl.FireLog(cid, level, message, logType);
      }
    }

    public virtual void OnChannelClosed(string cid, SshChannel chan) {
      // The channel leaves the shared table before the event fires, so a handler calling
      // FindChannel with this id gets error 1021.
      ThreadWaiter.Remove(channels, chan.GetId());
      if (enclosingControl != null) {
        enclosingControl.FireSSHChannelClosed(cid, chan.GetId());
      }
    }

    public virtual void OnChannelOpened(string cid, SshChannel chan) {
      // Registered before the event fires, so handlers can address the channel by id at once.
      ThreadWaiter.Put(channels, chan.GetId(), chan);
      if (enclosingControl != null) {
        enclosingControl.FireSSHChannelOpened(cid, chan.GetId());
      }
    }

    public virtual void OnConnected(string id, int afi, string wsaInfo, int[] errOut, string[] errMsgOut, string[] localAddressOut, string[] localPortOut) {
      if (enclosingControl != null) {
        enclosingControl.FireConnected(id, afi, wsaInfo, errOut, errMsgOut, localAddressOut, localPortOut);
      }
    }

    protected internal override void OnConnectedSetupKeys(string cid, int afi, string wsaInfo) {
      // The out-values are pre-filled before the handler sees them: code 2, an empty message, an
      // empty local address and "*" as the port.
      int[] errOut            = new int[]{2};
      string[] errMsgOut      = new string[]{""};
      string[] localIpOut     = new string[]{""};
      string[] localPortOut   = new string[]{"*"};
      OnConnected(cid, afi, wsaInfo, errOut, errMsgOut, localIpOut, localPortOut);

      // If the handler leaves the message empty, nothing else happens. If it sets a message, a
      // NativeCertificate built from the four out-values becomes this connection's host key, and
      // the connection's public key list is reset from that certificate's types.
      if (!BufferHelper.IsEmpty(errMsgOut[0])) {
        NativeCertificate unsafeCert = new NativeCertificate(errOut[0], errMsgOut[0], localIpOut[0], localPortOut[0]);
        SshServerConnection conn = (SshServerConnection) FindConnection(cid);
        conn.SetHostKey(unsafeCert);
        conn.SetPublicKeyList(sshTypesFromCert(unsafeCert));
      }
    }

    protected internal override void OnDisconnected(string cid, int afi, string wsaInfo) {
      // Every channel of the closing connection is removed from the shared table before the
      // disconnect event fires, so none of its ids stay findable afterwards.
      System.Collections.IEnumerator en = ThreadWaiter.Enumerate(((SshServerConnection) FindConnection(cid)).GetChannels().Values);
      while (en.MoveNext()) {
        SshChannel chan = (SshChannel) en.Current;
        if (chan != null) {
          ThreadWaiter.Remove(channels, chan.GetId());
        }
      }
      if (enclosingControl != null) {
        enclosingControl.FireDisconnected(cid, afi, wsaInfo);
      }
    }

    public virtual void OnTunnelRequested(string cid, int bindPort, string remoteHost, int[] remotePort, bool[] ref1) {
      if (enclosingControl != null) {
        enclosingControl.FireSSHTunnelRequested(cid, bindPort, remoteHost, remotePort, ref1);
      }
    }

    public virtual void OnTunnelClosed(string cid, string sshTunnelChannelId, int boundPort) {
      if (enclosingControl != null) {
        enclosingControl.FireSSHTunnelClosed(cid, sshTunnelChannelId, boundPort);
      }
    }
    #endregion

    # region Fields
    /// <summary>
    /// Error codes of this class. ErrorNoServerCertificate is thrown by SetActive.
    /// </summary>
    public const int ErrorInvalidCertificate = 1300;
    public const int ErrorNoServerCertificate = 1301;
    /// <summary>
    /// The log levels follow the WriteLog scale; LogLevelBasic has the same value as LogLevelInfo.
    /// </summary>
    public const int LogLevelNone = 0;
    public const int LogLevelInfo = 1;
    public const int LogLevelDetailed = 2;
    public const int LogLevelDebug = 3;
    public const int LogLevelBasic = 1;
    public const string InfoLogType = "Info";


    private bool shutdownChannelOutputOnEof;
    private int gssapiMechanism;
    private bool logDebug;
    /// <summary>
    /// Null when the constructor's enclosing object does not implement ISSHServerState.
    /// </summary>
    private ISSHServerState enclosingControl;
    private int keepAliveInterval;
    private bool fireAuthRequestAfterSig;
    private bool maskPublicKeys;
    private bool increaseBufFast;

    /// <summary>
    /// These initializers match what InitializeDefaults assigns, so the values are the same before
    /// and after a reset.
    /// </summary>
    private string[] keyExchangeAlgorithms = SshAlgorithms.KeyExchangeAlgorithmsNoGss;
    private string[] publicKeyAlgorithms = SshAlgorithms.HostKeyAlgorithmsAll;
    private string[] encryptionAlgorithms = SshAlgorithms.CipherAlgorithmsAll;
    private string[] macAlgorithms = SshAlgorithms.MacAlgorithmsAll;
    private string[] compressionAlgorithms = SshAlgorithms.CompressionAlgorithmsAll;

    System.Collections.Hashtable channels = new System.Collections.Hashtable();

    string serverSshVersion = "";
    string authMethods = "password,publickey";
    long keyRenegotiationThreshold = (long) 1 << 30;
    ScpIO.ObjectList sessionList = new ScpIO.ObjectList();
    string keyboardInteractiveMessage = "";
    string kerberosSpn = "";
    string kerberosRealm = "";
    string kerberosUser = "";
    string kerberosPassword = "";
    int maxAuthAttempts = 3;
    /// <summary>
    /// Fields with initializers here but no assignment in InitializeDefaults are set only at
    /// construction.
    /// </summary>
    int maxPacketSize = 32768;
    int maxStartupsConnections = 50;
    bool utf8Auth = true;

    int keepAliveCountMax = 5;
    int logLevel = 1;
    /// <summary>
    /// Comma-separated patterns checked by SshSession.IsRemoteVersionValid. The SSHVersionPattern
    /// setting can change this, and SetServerSshVersion is checked against it.
    /// </summary>
    string sshVersionPattern = "*SSH-1.99-*,*SSH-2.0-*";

    /// <summary>
    /// Starting list for signatures accepted in public key authentication. It is filtered on read
    /// by GetPubKeyAuthSigAlgorithms.
    /// </summary>
    string[] pubKeyAuthSigAlgorithms = new string[] {"ssh-rsa", "rsa-sha2-256", "rsa-sha2-512", "x509v3-sign-rsa", "ssh-dss", "x509v3-sign-dss", "ecdsa-sha2-nistp256", "ecdsa-sha2-nistp384", "ecdsa-sha2-nistp521", "ssh-ed25519"};
    bool sendExtInfoCReply = true;
    /// <summary>
    /// An int rather than a bool; it is passed unchanged to each connection as its strict key
    /// exchange mode.
    /// </summary>
    int useStrictKeyExchange = 1;
    /// <summary>
    /// Slot 0 is the primary host identity and later slots are alternates. The same list object is
    /// handed to every new connection.
    /// </summary>
    private ScpIO.ObjectList serverIdentities = new ScpIO.ObjectList();
    #endregion

  }
}

/*
 * Runs the server side of one SSH connection on top of SshSession: it answers the client's key
 * exchange, authenticates the user, opens channels and handles global requests, and reports what
 * happens to the owning SshServer through its On… and Relay… callbacks. Key exchange starts in
 * ReadKexInit, which creates the server's ephemeral key. HandleKexMessage then advances KexState
 * and calls HandleDhInit or its GSS branch to sign the exchange hash and send the reply, followed
 * by DeriveKeys and the NEWKEYS pair. ResetKeyState marks the session connected and runs
 * AuthenticateClient under SyncRoot, looping over client requests until one succeeds or the
 * attempt limit is reached. Decisions belong to the server's handlers, which get one-element
 * arrays (success, partial, methods, accept, port) and write their answers into them.
 */
using ScpIO;

using System;
using System.Net.Sockets;


namespace AeadCiphers
{
  /// <summary>
  /// Per-connection settings (target name, auth method list, banner text, keyboard-interactive
  /// prompts, attempt limit, forwarding flag) that the server's handlers can read or change while
  /// the connection runs.
  /// </summary>
  internal class SshServerConnection : SshSession, ICloneable
  {
    // Constructor.
    internal SshServerConnection (object owner, Socket socket, string connectionId) : base(owner, socket, connectionId)
    {
      if (owner is SshServer) this.server = (SshServer) owner;
      ConnectionId = connectionId;
      SetLineMode(false);
    }

    public const int ModeNone = 0;
    public const int ModeSending = 1;
    public const int ModeReceiving = 2 ;
    /// <summary>
    /// Compared in SendChannelDataWindow against one channel's pending queue, not against the
    /// peer's advertised window; reaching it closes the whole connection, not just that channel.
    /// </summary>
    public const int MaxWindowSize = 134217728;

    public const int FlagNone = 0;
    public const int FlagSet = 1;

    /// <summary>
    /// Owning server; receives the authentication, channel, tunnel, log and disconnect callbacks
    /// below.
    /// </summary>
    private SshServer server;
    /// <summary>
    /// Also the prefix of channel ids, which are built as ConnectionId + "." + slot number, so slot
    /// 3 of connection "c7" is "c7.3".
    /// </summary>
    protected internal string ConnectionId;  // connection id

    private bool forwardingAllowed;
    private int protocolVersion;
    /// <summary>
    /// Checked only when greater than zero; zero or a negative value lets AuthenticateClient loop
    /// without limit. With 3, the third failed round ends the connection.
    /// </summary>
    private int maxAuthAttempts = 3;  // Max auth attempts for client
    private string targetName = "";
    /// <summary>
    /// Comma-separated method names that are sent in failure replies and that decide which methods
    /// AuthenticateClient will process.
    /// </summary>
    private string authMethods = "";
    /// <summary>
    /// Banner text; CheckAuthRequest clears it before each handler call, then sends and clears it
    /// again if the handler filled it.
    /// </summary>
    private string authMessage = "";
    /// <summary>
    /// Keyboard-interactive prompts held as FileEntry items, with the name as prompt text and the
    /// IsDirectory flag as the echo flag; filled by ParsePrompts and read by GetPrompts and
    /// SerializePrompts.
    /// </summary>
    private ObjectList prompts = new ObjectList();

    // Get connection id.
    public string GetConnectionId()
    {
      return ConnectionId;
    }

    public string GetConnectionLabel()
    {
      // Returns the local address, not the connection id.
      return GetLocalAddress();
    }

    public int GetProtocolVersion()
    {
      return this.protocolVersion;
    }

    public void SetProtocolVersion(int value)
    {
      this.protocolVersion = value;
    }

    public string GetAuthMethods()
    {
      return this.authMethods;
    }

    public void SetAuthMethods(string value)
    {
      this.authMethods = value;
    }

    public override string GetTargetName()
    {
      return targetName;
    }

    public override void SetTargetName(string value)
    {
      targetName = value;
    }

    public string GetAuthMessage()
    {
      return authMessage;
    }

    public void SetAuthMessage(string value)
    {
      authMessage = value;
    }

    public int GetMaxAuthAttempts()
    {
      return maxAuthAttempts;
    }

    public void SetMaxAuthAttempts(int value)
    {
      maxAuthAttempts = value;
    }

    public bool IsForwardingAllowed()
    {
      return this.forwardingAllowed;
    }

    public void SetForwardingAllowed(bool value)
    {
      this.forwardingAllowed = value;
    }

    public override bool IsTransportReady()
    {
      // Readiness is asked of the server, not tracked per connection.
      return server.IsTransportReady();
    }

    public override void SetTimeout(int timeout)
    {
      // Only negative values are rejected; zero is passed on to the base class.
      if (timeout < 0) throw new EngineException(202, "Timeout must be a positive value.");

      base.SetTimeout(timeout);
    }

    /// <summary>
    /// Runs the whole user-authentication phase: marks the session connected, resets the base key
    /// state, then holds SyncRoot for the entire AuthenticateClient loop, so other code locking
    /// SyncRoot waits until authentication ends.
    /// </summary>
    protected internal override void ResetKeyState()
    {
      try {
        SetConnected(true);
        base.ResetKeyState();
        var syncRoot = SyncRoot;
        lock (syncRoot)
        {
          AuthenticateClient();
        }
        // Reached only on success, because AuthenticateClient either returns after a success reply
        // or throws.
        EndOperation();
      } catch (Exception ex) {
        // Any failure, including the EngineException that AuthenticateClient throws after too many
        // attempts, is logged here and closes the connection instead of propagating; an
        // EngineException from Close itself is swallowed.
        string message = "SSH handshake failed: " + EngineException.MessageOf(ex);
        LogInfo(message);
        try {
          Close(false, false);
        }
        catch (EngineException) {}
      }
    }

    /// <summary>
    /// Despite the name, stores the server's Diffie-Hellman public value in ServerDhPublic;
    /// SetDhGroup calls it with the public half of the generated pair.
    /// </summary>
    public override void SetSharedKey (Asn1Integer value)
    {
      this.ServerDhPublic = value;
    }

    /// <summary>
    /// Stores the client's Diffie-Hellman public value in ClientDhPublic; HandleDhInit and the GSS
    /// init branch pass the integer read from the client's packet.
    /// </summary>
    public override void SetHostKey (Asn1Integer value)
    {
      this.ClientDhPublic = value;
    }

    /// <summary>
    /// Stores the server's ephemeral EC or X25519 public value, produced in ReadKexInit and written
    /// into the key-exchange replies.
    /// </summary>
    public override void SetServerPublicKey (byte[] value)
    {
      this.ServerEcdhPublic = value;
    }

    /// <summary>
    /// Stores the client's EC or X25519 public value, which ComputeKeyExchangeResult combines with
    /// the server's ephemeral key.
    /// </summary>
    public override void SetPeerPublicValue (byte[] value)
    {
      ClientEcdhPublic = value;
    }

    /// <summary>
    /// Derives the shared secret for the negotiated kex family. ECDH and GSS-curve results go into
    /// SessionId. For the hybrid ML-KEM case, the key is SHA-256 over the ML-KEM secret followed by
    /// the X25519 secret, and it goes into KemSharedSecret instead.
    /// </summary>
    public override void ComputeKeyExchangeResult()
    {
      if (SshAlgorithms.IsEcdhAlgorithm(KexAlgorithmName) || SshAlgorithms.IsGssNistOrCurveAlgorithm(KexAlgorithmName)) {
        byte[] secret = null;
        try {
          // HostKeyAlgorithm here is the ephemeral key created in ReadKexInit, not the signing
          // host key; the client's public value is wrapped as a key on the same curve.
          secret = CryptoEngine.ComputeEcdhSecret(HostKeyAlgorithm, new EcdsaKey(HostKeyAlgorithm.CurveId, ClientEcdhPublic));
        }
        catch (Exception ex) {
          FailKeyExchange(1038, EngineException.MessageOf(ex));
        }
        // If FailKeyExchange returns instead of throwing, secret is still null at this point.
        SessionId = new Asn1Integer(1, secret);
      }
      else if (SshAlgorithms.IsMlKemAlgorithm(KexAlgorithmName)) {  // Hybrid
        byte[] secret = null;
        try {
          // The X25519 half of the hybrid uses the same ECDH call; ServerMlKemSharedSecret is the
          // secret HandleDhInit kept from MlKemEncapsulate.
          secret = CryptoEngine.ComputeEcdhSecret(HostKeyAlgorithm, new EcdsaKey(HostKeyAlgorithm.CurveId, ClientEcdhPublic));
        }
        catch (Exception ex) {
          FailKeyExchange(1038, EngineException.MessageOf(ex));
        }

        // We should have the shared secret computed here.
        CryptoEngine hasher = new CryptoEngine();
        // A hashing error is rethrown wrapped in EngineException rather than passed to
        // FailKeyExchange.
        try {
          hasher.SetAlgorithm("SHA256");
          hasher.HashUpdate(ServerMlKemSharedSecret, false);
          hasher.HashUpdate(secret, true);
        }
        catch (Exception ex) {
          throw new EngineException(ex);
        }
        KemSharedSecret = hasher.Finish();
      }
      else {  // Diffie-Hellman
        try {
          // Uses ClientDhPublic from SetHostKey and the private value, prime and generator set by
          // SetDhGroup for group exchange; for fixed groups, ReadKexInit calls GenerateDhKeys
          // beforehand.
          SessionId = CryptoEngine.ComputeDhSecret(ClientDhPublic, DhPrivateValue, DhPrime, DhGenerator);
        }
        catch (Exception ex) {
          FailKeyExchange(ErrorDhGroup, EngineException.MessageOf(ex));
        }
      }
    }

    public override void SetRemoteVersion (string value)
    {
      this.LocalVersionSuffix = value;
    }

    public override void SetLocalVersion (string value)
    {
      this.LocalVersion = value;
    }

    public override string GetLocalVersion()
    {
      return LocalVersion;
    }

    public override void SetClientKexInit (byte[] value)
    {
      // The client's KEXINIT goes into RemoteKexInit and the server's (next method) into
      // LocalKexInit; SSH's exchange hash covers both.
      this.RemoteKexInit = value;
    }

    public override void SetServerKexInit (byte[] value)
    {
      this.LocalKexInit = value;
    }

    // Get the challenge from engine side for the keyboard-interactive authentication.
    public string GetKeyboardInteractiveMessage()
    {
      // Supplies the instruction text of each keyboard-interactive info request; it comes from the
      // server, not from this connection.
      return this.server.GetKeyboardInteractiveMessage();
    }

    public ObjectList GetPrompts()
    {
      // Prompts parsed for this connection take precedence; when there are none, the server's
      // GetSessionList result is what AuthenticateClient sends.
      if (this.prompts != null && this.prompts.Count > 0) {
        return this.prompts;
      }
      return this.server.GetSessionList();
    }


    /// <summary>
    /// Inverse of ParsePrompts: entries are joined by ';', each written as prompt text, then
    /// ",echo=" and true or false. Backslash, comma and semicolon in the text get a backslash
    /// prefix, so prompt Code;PIN with echo off becomes Code\;PIN,echo=false.
    /// </summary>
    public string SerializePrompts()
    {
      if (this.prompts == null && this.prompts.Count == 0) {
        return "";
      }

      DnReader builder = new DnReader();
      for (int index = 0; index < this.prompts.Count; ++index) {
        if (index > 0) {
          builder.Append(';');
        }

        // The echo flag lives in the FileEntry's directory flag, so GetIsDirectory is read as
        // echo.
        FileEntry entry = (FileEntry) this.prompts[index];
        string text = entry.GetName();
        for (int i = 0; i < text.Length; ++i) {
          char c = text[i];
          if (c == '\\' || c == ',' || c == ';') {
            builder.Append('\\');
          }
          builder.Append(c);
        }
        builder.Append(",echo=" + (entry.GetIsDirectory() ? "true" : "false"));
      }

      return builder.ToText();
    }

    /// <summary>
    /// Rebuilds the prompt list from text such as Password:,echo=false;OTP\,code,echo=true, which
    /// yields "Password:" without echo and "OTP,code" with echo. The list is cleared first, so an
    /// empty or blank value leaves no prompts and GetPrompts falls back to the server's list.
    /// </summary>
    public void ParsePrompts (string value)
    {
      this.prompts.Clear();

      if (BufferHelper.IsEmpty(value)) return;

      value = value.Trim();
      if (value.Length == 0) return;

      // Prompt text runs to an unescaped comma, the key to '=', and the value to ';'.
      const int StatePrompt = 0, StateKey = 1, StateValue = 2;
      int state = StatePrompt;

      DnReader prompt = new DnReader();
      DnReader token = new DnReader();

      for (int i = 0; i < value.Length; ++i) {
        char c = value[i];

        // Both cases end in continue, so the code after the switch runs only in StateValue.
        switch (state)
        {
          case StatePrompt:
            // A backslash takes the next character literally; a backslash as the very last
            // character is kept as a plain backslash.
            if (c == '\\' && i < (value.Length - 1)) {
              char escaped = value[++i];
              prompt.Append(escaped);
              continue;
            }
            else if (c == ',') {
              state = StateKey;
              continue;
            }
            else {
              prompt.Append(c);
              continue;
            }

          case StateKey:
            // Escapes are not recognised in the key; only the trimmed text before '=' counts, and
            // any key other than echo stops parsing.
            if (c == '=') {
              token.TrimEnd();
              token.SkipWhitespace();
              if (!token.EqualsIgnoreCase("echo")) {
                // Stopping here keeps prompts already added and drops the one being read.
                return;
              }

              token.Clear();
              state = StateValue;
              continue;
            }
            else {
              token.Append(c);
              continue;
            }
        }

        // state == StateValue
        if (c != ';') {
          token.Append(c);
          continue;
        }
        else {
          token.TrimEnd();
          token.SkipWhitespace();
          // A value other than true or false stops parsing the same way, keeping earlier prompts.
          if (!token.EqualsIgnoreCase("true") && !token.EqualsIgnoreCase("false")) {
            return;
          }
          this.prompts.Add(new FileEntry(prompt.ToText(), token.EqualsIgnoreCase("true")));
          prompt.Clear();
          token.Clear();
          state = StatePrompt;
        }
      }

      // Adds the last entry when the text ends without ';', but only if parsing reached its value;
      // "Name,echo=true" is added here.
      if (token.EqualsIgnoreCase("true") || token.EqualsIgnoreCase("false")) {
        if (state == StateValue) {
          this.prompts.Add(new FileEntry(prompt.ToText(), token.EqualsIgnoreCase("true")));
        }
      }
    }

    protected internal override string NegotiateAlgorithm (string[] clientList, string[] serverList)
    {
      // Hands the lists to FindCommonAlgorithm in server, client order, the reverse of this
      // method's parameter order.
      return FindCommonAlgorithm(serverList, clientList);
    }

    protected internal override void ReadKexInit (DataEventArgs packet)
    {
      base.ReadKexInit(packet);

      // Curve-based exchanges (ECDH, GSS on P-256 or Curve25519, and the ML-KEM hybrid) create a
      // fresh server key here and pick the exchange hash; the hybrid reuses the Curve25519 setup.
      if (SshAlgorithms.IsEcdhAlgorithm(KexAlgorithmName) || SshAlgorithms.IsMlKemAlgorithm(KexAlgorithmName) || SshAlgorithms.IsGssNistOrCurveAlgorithm(KexAlgorithmName)) {
        try {
          // The algorithm name picks a CreateEcKey index and a matching hash: nistp256 and the
          // Curve25519 family use SHA256, nistp384 SHA384, nistp521 SHA512.
          if (KexAlgorithmName.Equals("ecdh-sha2-nistp256") || KexAlgorithmName.Equals(SshAlgorithms.GssNistp256Sha256WithOid)) {
            this.HostKeyAlgorithm = CryptoEngine.CreateEcKey(0);
            this.ExchangeHasher.SetAlgorithm("SHA256");
          }
          else if (KexAlgorithmName.Equals("ecdh-sha2-nistp384")) {
            this.HostKeyAlgorithm = CryptoEngine.CreateEcKey(1);
            this.ExchangeHasher.SetAlgorithm("SHA384");
          }
          else if (KexAlgorithmName.Equals("ecdh-sha2-nistp521")) {
            this.HostKeyAlgorithm = CryptoEngine.CreateEcKey(2);
            this.ExchangeHasher.SetAlgorithm("SHA512");
          }
          else if (KexAlgorithmName.Equals("curve25519-sha256") || KexAlgorithmName.Equals("curve25519-sha256@libssh.org") || KexAlgorithmName.Equals(SshAlgorithms.GssCurve25519Sha256WithOid) || KexAlgorithmName.Equals("mlkem768x25519-sha256")) {
            this.HostKeyAlgorithm = CryptoEngine.CreateEcKey(5);
            this.ExchangeHasher.SetAlgorithm("SHA256");
          }

          byte[] publicKey = EmptyBytes.Empty;

          // Curve25519, which the hybrid ML-KEM kex also uses, sends the raw public value. The
          // NIST curves use EncodePoint(false) instead.
          if (KexAlgorithmName.Equals("curve25519-sha256") || KexAlgorithmName.Equals("curve25519-sha256@libssh.org") || KexAlgorithmName.Equals(SshAlgorithms.GssCurve25519Sha256WithOid) || KexAlgorithmName.Equals("mlkem768x25519-sha256")) {
            publicKey = this.HostKeyAlgorithm.PublicKey;  // x25519 for "curve25519-sha256"
          }
          else {
            publicKey = this.HostKeyAlgorithm.EncodePoint(false);
          }

          // Stored in ServerEcdhPublic, which the ECDH, GSS and hybrid replies send to the client.
          SetServerPublicKey(publicKey);
        }
        catch (Exception ex) {
          // A setup error marks the session disconnected and is rethrown as error 1038, the same
          // code the key-exchange failures in this class use.
          SetConnected(false);
          throw new EngineException(1038, EngineException.MessageOf(ex));
        }
      }
      else if (!SshAlgorithms.IsGroupExchangeAlgorithm(KexAlgorithmName)) {  // Diffie-Hellman
        GenerateDhKeys();
      }
    }

    /// <summary>
    /// Answers a group-exchange size request by picking a prime from the SshAlgorithms tables and
    /// sending it with generator 2. An old-style request carries only the preferred size, so
    /// minimum and maximum are set to 1024 and 8192; the new style reads minimum, preferred and
    /// maximum in that order.
    /// </summary>
    protected internal void HandleGroupExchangeRequest (DataEventArgs packet, bool oldRequest)
    {
      this.UseFixedWindow = oldRequest;

      this.MinWindowSize = (oldRequest ? 1024 : packet.ReadInt32());
      this.InitialWindowSize = packet.ReadInt32();
      this.MaxWindowLimit = (oldRequest ? 8192 : packet.ReadInt32());

      int index = -1;
      LogInfo("Received Diffie-Hellman group exchange request (" + this.MinWindowSize + "<" + this.InitialWindowSize + "<" + this.MaxWindowLimit + ").");
      // Takes the first table entry whose size is at least the preferred size; a request for 3072
      // takes the first entry of 3072 bits or more. Minimum and maximum are only logged.
      for (int i = 0; i < SshAlgorithms.DhKeySizes.Length; i++) {
        if (SshAlgorithms.DhKeySizes[i] >= this.InitialWindowSize) {
          index = i;
          break;
        }
      }

      // When no entry is large enough, the last entry is used, unless the preferred size is under
      // 1024, which takes entry 0.
      if (index < 0) {
        // I didn't find a safe prime that meets or exceeds the minimum bit size.
        if (this.InitialWindowSize < 1024) {  // Try using the smallest safe prime available
          index = 0;
        }
        else {
          // Use the largest safe prime available
          index = SshAlgorithms.DhKeySizes.Length - 1;
        }
      }

      // Don't use safe prime that has more than 4096 bits
      while (EmptyBytes.FipsMode && SshAlgorithms.DhKeySizes[index] > 4096) {
        index--;
      }

      // Send message to client
      this.DhPrime = new Asn1Integer(SshAlgorithms.DhPrimeHexList[index], 16);
      // The generator is always 2; SetDhGroup then makes the key pair sized by the prime's bit
      // length.
      this.DhGenerator = new  Asn1Integer("2", 10);
      int bits = this.DhPrime.BitLength();
      this.SetDhGroup(this.DhPrime.BitLength());

      LogInfo("Sending Diffie-Hellman group exchange init message. Server selected safe prime with order of " + bits + " bits.");

      // The reply carries the prime and the generator as blobs; HandleKexMessage moves KexState to
      // 2 after this returns.
      packet = SshSession.NewPacket(31);
      packet.WriteBlob(this.DhPrime.ToByteArray());
      packet.WriteBlob(this.DhGenerator.ToByteArray());
      SendPacketEx(packet, true);
    }

    /// <summary>
    /// Picks the exchange hash (SHA256 for GexSha256Kex, SHA1 otherwise) and creates the DH pair,
    /// keeping index 0 as the private value and passing index 1 to SetSharedKey. Only
    /// CryptographicException becomes ErrorDhGroup; other exceptions pass through unchanged.
    /// </summary>
    protected internal void SetDhGroup (int bits)
    {
      try {
        if (KexAlgorithmName.Equals(SshAlgorithms.GexSha256Kex)) {
          this.ExchangeHasher.SetAlgorithm("SHA256");
        }
        else {
          this.ExchangeHasher.SetAlgorithm("SHA1");
        }

        Asn1Integer[] keyPair = CryptoEngine.GenerateDhKeyPair(this.DhGenerator, this.DhPrime, bits);
        this.DhPrivateValue = keyPair[0];
        this.SetSharedKey(keyPair[1]);
      }
      catch (System.Security.Cryptography.CryptographicException ex) {
        string message = "Cannot set diffie-hellman group: " + EngineException.MessageOf(ex);
        throw new EngineException(ErrorDhGroup, message);
      }
    }

    /// <summary>
    /// Handles the client's key-exchange init for plain DH, ECDH, group exchange and the ML-KEM
    /// hybrid: stores the client's public value, computes the exchange hash, signs it with the
    /// selected host key and sends the reply. Keys are then derived, and NEWKEYS is sent at once
    /// unless SendLocalKeysAfterRemote defers it. A failure after the hash is computed is rethrown
    /// as error 1000.
    /// </summary>
    protected internal void HandleDhInit (DataEventArgs packet)
    {
      byte[] hostKey = this.SelectHostKey(ServerHostKeyName);
      byte replyType = 31;

      SetSessionIdBytes(hostKey);

      if (SshAlgorithms.IsEcdhAlgorithm(KexAlgorithmName)) {
        SetPeerPublicValue(packet.ReadBlob());
      }
      else if (SshAlgorithms.IsMlKemAlgorithm(KexAlgorithmName)) {
        replyType = 31;
        this.KemClientPublic = packet.ReadBlob();
        // The client blob is a 1184-byte ML-KEM key followed by a 32-byte X25519 value, 1216 bytes
        // in all, split below at offset 1184.
        byte[] mlKemKey = new byte[1184];
        byte[] x25519Key = new byte[32];

        ArrayHelper.Copy(KemClientPublic, 0, mlKemKey, 0, 1184);
        ArrayHelper.Copy(KemClientPublic, 1184, x25519Key, 0, 32);

        SetPeerPublicValue(x25519Key);
        // apply mlkem
        try {
          // Index 0 is the ciphertext and index 1 the shared secret, which
          // ComputeKeyExchangeResult later hashes.
          byte[][] pair  = CryptoEngine.MlKemEncapsulate(mlKemKey);
          byte[] cipher = pair[0];
          this.ServerMlKemSharedSecret = pair[1];
          // The hybrid reply is the ML-KEM ciphertext followed by the server's X25519 public key
          // (ServerEcdhPublic), in the same layout the client sent.
          this.KemServerPublic = new byte[cipher.Length + this.ServerEcdhPublic.Length];

          ArrayHelper.Copy(cipher, 0, this.KemServerPublic, 0, cipher.Length);
          ArrayHelper.Copy(ServerEcdhPublic, 0, this.KemServerPublic, cipher.Length, ServerEcdhPublic.Length);
        }
        catch (Exception ex) {
          FailKeyExchange(1038, EngineException.MessageOf(ex));
        }
      }
      else {  // Diffie-Hellman
        SetHostKey(new Asn1Integer(1, packet.ReadBlob()));
      }

      // Runs after the client's value and, for the hybrid, KemServerPublic have been stored; the
      // reply below signs the resulting GetExchangeHash().
      ComputeExchangeHash();

      try {
        if (SshAlgorithms.IsGroupExchangeAlgorithm(KexAlgorithmName)) {  // DH_GEX SHA256
          // SSH_MSG_KEX_DH_GEX_REPLY is 33 but MSG_KEXDH_REPLY is 31
          replyType = 33;
        }

        DataEventArgs reply = SshSession.NewPacket(replyType);  // Server host and key
        reply.WriteBlob(hostKey);

        if (SshAlgorithms.IsEcdhAlgorithm(KexAlgorithmName)) {
          reply.WriteBlob(this.ServerEcdhPublic);
        }
        else if (SshAlgorithms.IsMlKemAlgorithm(KexAlgorithmName)) {
          reply.WriteBlob(KemServerPublic);
        }
        else {
          reply.WriteBlob(GetDhServerPublic().ToByteArray());
        }

        // Appends the signature over the exchange hash made with the negotiated host key, so the
        // reply reads host key, server value, signature.
        SignData(reply, GetExchangeHash(), ServerHostKeyName);
        LogInfo("Sending Diffie-Hellman key exchange reply.");

        SendPacketEx(reply, true);

        LogInfo("Diffie-Hellman key exchange complete.");
        // Keys are derived only after the reply has gone out; they come into use through
        // SendNewKeys and HandleNewKeys.
        DeriveKeys();

        if (!SendLocalKeysAfterRemote) {
          // New keys
          SendNewKeys();
        }
      }
      catch (Exception ex) {
        string message = "Diffie-Hellman key exchange failed: " + EngineException.MessageOf(ex);
        throw new EngineException(1000, message);
      }
    }

    /// <summary>
    /// On the client's NEWKEYS, the client-direction cipher, IV, MAC and compression values are
    /// installed through SetupOutboundKeys.
    /// </summary>
    protected internal override void HandleNewKeys()
    {
      LogInfo("Received new key packet from client. Setting client keys.");
      SetupOutboundKeys(ClientCipherName, ClientIvHash, ClientIvCipher, ClientMacName, ClientMacKey, ClientCompressionName);
    }

    /// <summary>
    /// Sends NEWKEYS (type 21) before installing the server-direction keys, so that packet still
    /// goes out under the old keys; then sends the server-sig-algs extension when ExtInfoSupported
    /// and ValidateHostKeys are both set.
    /// </summary>
    protected internal override void SendNewKeys()
    {
      LogInfo("Sending new key packet to client. Setting server keys.");
      SendPacketEx(SshSession.NewPacket(21), true); // New keys

      // Now set server keys
      SetupInboundKeys(ServerCipherName, ServerIvHash, ServerIvCipher, ServerMacName, ServerMacKey, ServerCompressionName);

      if (ExtInfoSupported && ValidateHostKeys) {
        if (GetLogLevel() >= 2) {
          LogLevelMessage(2, "Sending enabled public key signature algorithms.");
        }

        // Extension packet with a count of 1 followed by one name/value pair whose value is the
        // list from GetSignatureAlgorithms.
        DataEventArgs packet = SshSession.NewPacket(7);
        packet.WriteInt32(1);
        packet.WriteString("server-sig-algs");
        packet.WriteString(GetSignatureAlgorithms());
        SendPacketEx(packet, true);
      }
    }

    /// <summary>
    /// Opens a server-initiated channel in the first free slot, probing ChannelTable from
    /// NextChannelIndex and wrapping modulo GetMaxChannelCount. With 4 slots, NextChannelIndex 2
    /// and slots 2 and 3 taken, slot 0 is chosen; a full table throws ErrorChannelOpen.
    /// </summary>
    public override SshChannel CreateChannel (string channelType)
    {
      int index = NextChannelIndex;

      while (ThreadWaiter.Get(ChannelTable, index.ToString() ?? "")  != null) {
        index = (index + 1) % GetMaxChannelCount();
        if (index == NextChannelIndex) {
          throw new EngineException(ErrorChannelOpen, "No channels available.");
        }
      }

      // NextChannelIndex stays on the slot just used instead of moving past it, so the next probe
      // starts at an occupied slot and steps on from there.
      NextChannelIndex = index;

      string key = this.NextChannelIndex.ToString() ?? "";
      string channelId = this.ConnectionId + "." + key;

      this.LogInfo("Attempting to open \"" + channelType + "\" channel [" + channelId + "].");

      SshChannel channel = CreateChannelObject (this, channelType, channelId);
      channel.Initialize(NextChannelIndex, GetMaxWindowSize(), GetMaxPacketSize());
      channel.SetForwarded (IsForwardingAllowed());

      // Registered under the slot number as text, the same key that HandleChannelOpen and
      // CreateChannel probe.
      ThreadWaiter.Put(ChannelTable, key, channel);

      return channel;
    }

    /// <summary>
    /// Answers a client's channel open: probes for a free slot as CreateChannel does, asks the
    /// server's handler through CheckChannelOpen, and replies with open failure (92) or
    /// confirmation (91). A full table skips the handler, so accept stays false and the failure
    /// carries reason 4; a refusal by the handler carries reason 2.
    /// </summary>
    protected internal override void HandleChannelOpen (DataEventArgs packet)
    {
      int index = this.NextChannelIndex;

      bool noChannels = false;

      while (ThreadWaiter.Get(ChannelTable, index.ToString() ?? "")  != null) {
        index = (index + 1) % GetMaxChannelCount();
        if (index == this.NextChannelIndex) {
          noChannels = true;
          break;
        }
      }

      this.NextChannelIndex = index;

      string key = this.NextChannelIndex.ToString() ?? "";
      string channelId = this.ConnectionId + "." + key;

      string channelType = packet.ReadString();
      int senderChannel = packet.ReadInt32();
      long windowSize = packet.ReadInt32();
      int maxPacketSize = packet.ReadInt32();
      // Everything after the fixed fields goes to the handler as type-specific data.
      byte[] extraData = packet.GetRange(packet.GetPosition(), packet.GetLength() - packet.GetPosition());
      bool[] accept = new bool[1];

      if (!noChannels) {
        CheckChannelOpen(channelId, channelType, extraData, accept);
      }

      if (accept[0] == false) {
        packet = SshSession.NewPacket(92);  // SSH_MSG_CHANNEL_OPEN_FAILURE
        packet.WriteInt32(senderChannel);  // Original channel # in client
        if (noChannels) {  // No channels available
          packet.WriteInt32(4);
          packet.WriteString("No channels available.");
        }
        else {
          packet.WriteInt32(2);
          packet.WriteString("Connection denied by software.");
        }
        packet.WriteString("");
      }
      else {  // Allow channel
        SshChannel channel = CreateChannelObject (this, channelType, channelId);
        channel.Initialize(index, GetMaxWindowSize(), GetMaxPacketSize());
        channel.SetRemoteInfo(senderChannel, windowSize, maxPacketSize);
        channel.SetForwarded (IsForwardingAllowed());
        ThreadWaiter.Put(ChannelTable, key, channel);

        packet = SshSession.NewPacket(91);  // SSH_MSG_CHANNEL_OPEN_CONFIRMATION
        // The client's channel number goes first, followed by _0y() and this side's window and
        // maximum packet size.
        packet.WriteInt32(channel.GetRemoteChannelId());
        packet.WriteInt32(channel._0y());
        packet.WriteInt32(channel.GetLocalWindowSize());
        packet.WriteInt32(channel.GetLocalMaxPacket());
        // The server is told of the channel before the confirmation is sent.
        NotifyChannelOpened(channel);
      }
      SendPacket(packet);
    }

    /// <summary>
    /// A refused service ends the connection with reason 7 rather than sending an error reply.
    /// </summary>
    private void HandleServiceRequest (DataEventArgs packet)
    {
      string serviceName = packet.ReadString();
      bool[] accept = {false};
      server.OnServiceRequest(ConnectionId, serviceName, accept);

      if (accept[0] == true) {
        DataEventArgs reply = SshSession.NewPacket(6);  // SSH_MSG_SERVICE_ACCEPT
        reply.WriteString(serviceName);
        SendPacket(reply);
      }
      else {
        string message = "Service \"" + serviceName + "\" is not available.";
        DisconnectAndClose(7, message);
      }
    }


    // Exchange authentication messages with the client once the encrypted tunnel has been established.
    private void AuthenticateClient()
    {
      // Counts failed rounds; a round is one pass of the loop, including the extra request read
      // after a failed "none".
      int attempts = 0;

      for(;;) {
        DataEventArgs request = WaitForByte(50);

        string user = null;
        // The user name is decoded as UTF-8 only when the server asks for it; the same choice is
        // repeated wherever a user name or password is read.
        if (server.GetUtf8Auth()) {
          user = request.ReadString("UTF-8");
        }
        else {
          user = request.ReadString();
        }

        string service = request.ReadString();
        // Lower-cased with the invariant culture so the comparisons below do not depend on the
        // machine's locale.
        string method = request.ReadString().ToLower(System.Globalization.CultureInfo.InvariantCulture);
        // One-element array so the handler can replace the method list sent back in failure
        // replies; gssapi-keyex is added when a Kerberos server token exists.
        string[] methods = { GetAuthMethods() };
        if (this.KerberosServerToken != null) {
          methods[0] += ",gssapi-keyex";
        }

        bool[] success = new bool[1];
        bool[] partial = new bool[1];

        // A "none" request goes to the handler; if it fails, the method list is sent and the
        // client's next request is read within the same round, so a failed "none" costs no attempt
        // by itself.
        if (BufferHelper.EqualsIgnoreCase(method, "none")) {
          CheckAuthRequest(user, service, method, "", success, partial, methods, "");
          if (!success[0]) {  // Authenticate failed, send auth failure message
            SendAuthFailure(methods, false);

            request = WaitForByte(50);  // Read client message again.
            if (server.GetUtf8Auth()) {
              user = request.ReadString("UTF-8");
            }
            else {
              user = request.ReadString();
            }
            service = request.ReadString();
            method = request.ReadString();
          }
        }

        if (!BufferHelper.EqualsIgnoreCase(method, "none")) {
          string[] allowedMethods = BufferHelper.Split(methods[0], ",");
          bool hasSignature = false;

          // A method not in the list falls through with success false and gets one failure reply
          // at the end of the round.
          bool supported = BufferHelper.ContainsIgnoreCase((object[]) allowedMethods, method);

          // Client was using an authentication method that isn't supported; the one failure
          // reply for it is sent below, with success still false.
          if (!supported) {
          }
          else if (BufferHelper.EqualsIgnoreCase(method, "password")) {
            hasSignature = request.ReadBoolean();
            string password = "";
            if (server.GetUtf8Auth()) {
              password = request.ReadString("UTF-8");
            }
            else {
              password = request.ReadString();
            }
            CheckAuthRequest(user, service, method, password, success, partial, methods, "");
          }
          else if (BufferHelper.EqualsIgnoreCase(method, "publickey")) {
            bool algorithmEnabled = true;
            hasSignature = request.ReadBoolean();
            string algorithm = request.ReadString();
            // An empty enabled list allows any algorithm; otherwise an unlisted algorithm skips
            // the handler, so success stays false, though the key blob is still read.
            string[] enabledAlgorithms = this.GetPublicKeyList();

            // Check that the client's public key algorithm is enabled.
            if (enabledAlgorithms.Length > 0) {
              supported = BufferHelper.ContainsIgnoreCase((object[]) enabledAlgorithms, algorithm);
              if (!supported) {
                LogInfo("Cannot perform public key authentication: Client used a public key signature algorithm that is not enabled (client: " + algorithm + " server: " + BufferHelper.Join(",", enabledAlgorithms) + ")");
                algorithmEnabled = false;
              }
            }

            byte[] keyBlob = request.ReadBlob();
            string b64key;
            // The handler gets the key as armored base64 text, labelled CERTIFICATE for
            // certificate algorithms and SSH2 PUBLIC KEY otherwise.
            if (IsCertificateAlgorithm(algorithm)) {
              b64key = BufferHelper.GetString(BufferHelper.Armor(keyBlob, "CERTIFICATE", 4));
            }
            else {
              b64key = BufferHelper.GetString(BufferHelper.Armor(keyBlob, "SSH2 PUBLIC KEY", 4));
            }

            if (algorithmEnabled) {
              CheckAuthRequest(user, service, method, b64key, success, partial, methods, algorithm);
            }

            // The key was accepted fully or partially, so the signature has to be checked.
            if (success[0] || partial[0]) {

              if (hasSignature == false) {  // client sent no signature
                // Query for signature
                DataEventArgs keyOk = SshSession.NewPacket(60);  // Userauth public key ok
                string requestedUser = user;
                string requestedService = service;
                string requestedAlgorithm = algorithm;

                keyOk.WriteString(algorithm);
                keyOk.WriteBlob(keyBlob);
                // Sends message 60 echoing the algorithm and key, then waits for the client's next
                // request, which replaces request so the signature below is read from it.
                request = SendAndWait(keyOk, 50);

                if (server.GetUtf8Auth()) {
                  user = request.ReadString("UTF-8");
                }
                else {
                  user = request.ReadString();
                }
                service = request.ReadString();
                method = request.ReadString().ToLower(System.Globalization.CultureInfo.InvariantCulture);
                hasSignature = request.ReadBoolean();
                algorithm = request.ReadString();
                byte[] signedBlob = request.ReadBlob();  // Blob

                // The signed request must match the request whose key was accepted.
                if (!string.Equals(user, requestedUser, StringComparison.Ordinal) ||
                    !string.Equals(service, requestedService, StringComparison.Ordinal) ||
                    !BufferHelper.EqualsIgnoreCase(method, "publickey") ||
                    !string.Equals(algorithm, requestedAlgorithm, StringComparison.Ordinal) ||
                    !BlobsEqual(keyBlob, signedBlob)) {
                  // A mismatch counts as a missing signature, so whatever the handler granted is
                  // withdrawn below.
                  hasSignature = false;
                }
              }

              if (hasSignature)  {
                NativeCertificate key = null;
                if (IsCertificateAlgorithm(algorithm)) {
                  key = new NativeCertificate(keyBlob);
                }
                else {
                  key = new NativeCertificate(10, keyBlob, "", "*");
                }

                DataEventArgs signedData = new DataEventArgs();
                // Signed data is the first exchange hash as a blob, then the request's bytes from
                // its start up to the signature, taken before the signature blob is read.
                signedData.WriteBlob(this.GetFirstExchangeHash());
                signedData.WriteRaw(request.GetRange(0, request.GetPosition()));

                byte[] data = signedData.ToArray();
                byte[] signature = request.ReadBlob();

                // The signature decides only the flag the handler set; full success cannot turn
                // into partial success here.
                if (success[0]) {
                  success[0] = VerifySignatureBlob(key, algorithm, signature, data);
                }
                else if (partial[0]) {
                  partial[0] = VerifySignatureBlob(key, algorithm, signature, data);
                }
              }
              else {
                // Without a signature nothing is granted, even if the handler accepted the key.
                if (success[0]) {
                  success[0] = false;
                }
                else if (partial[0]) {
                  partial[0] = false;
                }
              }

              // With GetIgnoreInvalid on, the handler is called again with method "sigstatus" and
              // credential "1" or "0", and may overwrite success and partial after seeing the
              // result.
              if (algorithmEnabled && GetIgnoreInvalid()) {
                // Report the signature status
                method = "sigstatus";
                b64key = success[0] || partial[0] ? "1" : "0";
                CheckAuthRequest(user, service, method, b64key, success, partial, methods, algorithm);
              }
            }
          }
          else if (BufferHelper.EqualsIgnoreCase(method, "gssapi-keyex")) {
            // The MIC covers the same kind of data as a public-key signature; the handler sees it
            // as text, and only the flag it set is then replaced by the Kerberos check.
            DataEventArgs signedData = new DataEventArgs();
            signedData.WriteBlob(this.GetFirstExchangeHash());
            signedData.WriteRaw(request.GetRange(0, request.GetPosition()));

            byte[] data = signedData.ToArray();
            byte[] mic = request.ReadBlob();
            string micText = BufferHelper.GetString(mic);
            CheckAuthRequest(user, service, method, micText, success, partial, methods, "");
            if (success[0]) {
              success[0] = VerifyKerberosSignature(data, mic);
            }
            else if (partial[0]) {
              partial[0] = VerifyKerberosSignature(data, mic);
            }
          }
          else if (BufferHelper.EqualsIgnoreCase(method, "keyboard-interactive")) {
            // promptIndex counts prompts already sent and answerIndex answers already checked,
            // both across rounds, so answers are reported as keyboard-interactive-1, -2 and so on.
            int promptIndex = 0;
            int answerIndex = 0;

            do {
              // Info request: empty name, the server's instruction text, empty language, then the
              // count of prompts not yet sent and each prompt with its echo flag.
              DataEventArgs infoRequest = SshSession.NewPacket(60);
              infoRequest.WriteString("", "UTF-8");
              infoRequest.WriteString(GetKeyboardInteractiveMessage(), "UTF-8");
              infoRequest.WriteString("");

              ObjectList promptList = this.GetPrompts();
              infoRequest.WriteInt32(promptList.Count - promptIndex);

              for (; promptIndex < promptList.Count; promptIndex++) {
                FileEntry prompt = (FileEntry) promptList[promptIndex];
                infoRequest.WriteString(prompt.GetName(), "UTF-8");
                infoRequest.WriteBoolean(prompt.GetIsDirectory());
              }

              request = this.SendAndWait(infoRequest, 61);

              int answerCount = request.ReadInt32();

              int answer = 0;
              while (answer < answerCount) {
                string response = request.ReadString("UTF-8");

                // Answers are checked one at a time, stopping at the first rejected one; with two
                // prompts, a wrong second answer leaves success false after the first was
                // accepted.
                CheckAuthRequest(user, service, "keyboard-interactive-" + (answerIndex + 1), response, success, partial, methods, "");
                if (!success[0]) {
                  break;
                }
                answer++;
                answerIndex++;
              }

              if (!success[0]) {
                break;
              }

              // Once all prompts are answered, the handler gets a final call with method
              // keyboard-interactive and an empty credential; if GetPrompts now returns a longer
              // list, another round sends only the prompts beyond promptIndex.
              if (promptIndex >= GetPrompts().Count) {
                CheckAuthRequest(user, service, "keyboard-interactive", "", success, partial, methods, "");
              }
            } while (promptIndex < GetPrompts().Count);
          }
          else if (EmptyBytes.GssapiWithMicAvailable && BufferHelper.EqualsIgnoreCase(method, "gssapi-with-mic") && EmptyBytes.IsWindows()) {
            AuthenticateGssApiWithMic(user, service, request, success, partial, methods);
          }
        }

        // AuthenticationComplete mirrors the final success flag of the round.
        AuthenticationComplete = success[0];
        if (success[0]) {  // Authenticate succeed
          DataEventArgs reply = SshSession.NewPacket(52);  // Userauth success
          SendPacket(reply);

          if (this.ClientCompressionName.Equals("zlib@openssh.com")) {
            EnableCompression();
          }

          return;
        }
        else {
          // partial[0] tells the client that a step succeeded but more methods are required.
          SendAuthFailure(methods, partial[0]);
        }

        if (maxAuthAttempts > 0) {
          if ((++attempts) >= maxAuthAttempts) break;
        }
      }

      // Reached only after maxAuthAttempts failed rounds; the throw is caught in ResetKeyState.
      DisconnectAndClose(11, "The maximum number of authentication attempts has been reached.");
      throw new EngineException(1300, "Could not authenticate client.");
    }

    /// <summary>
    /// Runs gssapi-with-mic: replies with the chosen mechanism OID, trades tokens with the client
    /// until the context is complete, checks the client's MIC, then hands the authenticated name
    /// and token handle to ValidateAuthRequest. The user name the client sent is replaced by the
    /// one the security context reports.
    /// </summary>
    private void AuthenticateGssApiWithMic (string user, string service, DataEventArgs packet, bool[] success, bool[] partial, string[] methods)
    {
      string mechanism = SshAlgorithms.NegotiateGssApiMechanism(packet, GetProtocolVersion());

      KerberosClient client = new KerberosClient();
      client.SetProtocol(mechanism);

      LogInfo("Starting GSSAPI authentication for user " + user + " using " + mechanism + ".");

      DataEventArgs response = SshSession.NewPacket(60);
      // Supported mechanism
      string oid = client.IsKerberos() ? "1.2.840.113554.1.2.2" : "1.3.6.1.4.1.311.2.2.10";
      GssApiToken token = new GssApiToken();
      token.SetMechanismOid(oid);
      response.WriteBlob(token.EncodeMechanismOid());

      // A service principal name is passed only for Kerberos.
      string spn = client.IsKerberos() ? this.GetTargetName() : "";
      bool continueNeeded = true;
      while (continueNeeded) {
        packet = SendAndWait(response, 61);

        byte[] clientToken = packet.ReadBlob();
        byte[] serverToken = null;

        LogInfo("Calling AcceptSecurityContext. Client token has " + clientToken.Length + " bytes.");
        // Returns true while more tokens are needed; a non-empty server token becomes the next
        // reply, which SendAndWait sends on the next pass.
        continueNeeded = client.Authenticate(spn, false, true,  clientToken, out serverToken);

        if (serverToken != null && serverToken.Length > 0) {
          response = SshSession.NewPacket(61);
          response.WriteBlob(serverToken);
          // No more call
          if (!continueNeeded) {
            // On the last step no answer is awaited, so the final token is sent directly.
            SendPacket(response);
          }
        }
      }

      // Read result MIC of client context
      packet = this.WaitForByte(66);  // SSH_MSG_USERAUTH_GSSAPI_MIC
      // MIC data is the first exchange hash, byte 50, the user as UTF-8, the service as US-ASCII
      // and the method name.
      DataEventArgs micData = new DataEventArgs();
      micData.WriteBlob(GetFirstExchangeHash());
      micData.WriteByteValue(50);
      micData.WriteString(user, "UTF-8");
      micData.WriteString(service, "US-ASCII");
      micData.WriteString("gssapi-with-mic");
      LogInfo("Processing GSSAPI MIC packet.");
      client.VerifySignature(micData.ToArray(), packet.ReadBlob());

      user = client.GetUserName();
      LogInfo("GSSAPI authentication for user " + user + " was successful.");

      // The handle is passed as hex text, so 0x1A4 becomes "1A4", and closed in finally whether or
      // not the handler throws.
      IntPtr handle = client.GetTokenHandle();
      try {
        string handleText = handle.ToInt64().ToString("X");
        this.ValidateAuthRequest(user, service, "gssapi-with-mic", handleText, success, partial, methods, "");
      }
      finally {
        client.CloseTokenHandle(handle);
      }
    }

    protected internal override bool IsKexComplete()
    {
      // Key exchange counts as complete only when the base says so and no renegotiation is
      // pending.
      return base.IsKexComplete() && !this.RenegotiationPending;
    }

    private void SendAuthFailure (string[] methods, bool partialSuccess)
    {
      // The failure reply carries the current method list and the partial-success flag.
      DataEventArgs packet = SshSession.NewPacket(51);  // Userauth failure
      packet.WriteString(methods[0]);
      packet.WriteBoolean(partialSuccess);
      this.SendPacket(packet);
    }

    /// <summary>
    /// Wraps ValidateAuthRequest so a banner the handler sets with SetAuthMessage is sent at once
    /// as message 53; text without a trailing newline gets one, so "Welcome" goes out as "Welcome"
    /// plus a newline.
    /// </summary>
    private void CheckAuthRequest (string user, string service, string method, string credential, bool[] success, bool[] partial, string[] methods, string algorithm)
    {
      this.authMessage = "";
      this.ValidateAuthRequest(user, service, method, credential, success, partial, methods, algorithm);

      if (authMessage.Length > 0)
      {
        if (!authMessage.EndsWith("\n", StringComparison.Ordinal))
          authMessage += "\n";

        DataEventArgs banner = SshSession.NewPacket(53);
        banner.WriteBlob(BufferHelper.GetBytes(authMessage));
        banner.WriteString("us-en");
        authMessage = "";
        this.SendPacket(banner);
      }
    }

    protected internal override bool HandleMessage (DataEventArgs packet)
    {
      // Until KexState reaches 4, packets go to HandleKexMessage; after that, only service and
      // global requests are handled here.
      if (KexState != 4) {  // Not connected
        return this.HandleKexMessage(packet);
      }

      switch (SshSession.GetMessageType(packet)) {
        case 5: {  // Service request
          HandleServiceRequest(packet);
          break;
        }
        case 80: {  // Global request
          this.HandleGlobalRequest(packet);
          break;
        }
        default: {
          return base.HandleMessage(packet);
        }
      }
      return true;
    }



    /// <summary>
    /// Dispatches key-exchange messages by algorithm family and enforces their order through
    /// KexState: group exchange goes from 1 to 2 on a size request and from 2 to 3 on init, other
    /// non-GSS exchanges go from 1 to 3 on init, and GSS sets 3 after its reply without checking
    /// the state first. Out-of-order messages throw ErrorUnexpectedMessage; other numbers go to
    /// base.HandleMessage.
    /// </summary>
    private bool HandleKexMessage (DataEventArgs packet)
    {
      // After a wrong first-packet guess, the next message other than type 2 is dropped once and
      // AlgorithmMismatch is cleared.
      if (KexState == 1 && this.AlgorithmMismatch && SshSession.GetMessageType(packet) != 2) {
        AlgorithmMismatch = false;  // Drop the key exchange packet sent on a wrong guess.
        LogInfo("Drop the first key exchanging packet.");
        return true;
      }

      if (SshAlgorithms.IsGroupExchangeAlgorithm(KexAlgorithmName)) {  // Diffie-Hellman group exchange
        switch (SshSession.GetMessageType(packet)) {
          case 30: {   // SSH_MSG_KEX_DH_GEX_REQUEST_OLD
            if (KexState != 1) {
              string message = "Received unexpected message SSH_MSG_KEX_DH_GEX_REQUEST_OLD from client.";
              throw new EngineException(ErrorUnexpectedMessage, message);
            }
            this.HandleGroupExchangeRequest(packet, true);
            KexState = 2;
            break;
          }
          case 34: {   // SSH_MSG_KEX_DH_GEX_REQUEST
            if (KexState != 1) {
              string message = "Received unexpected message SSH_MSG_KEX_DH_GEX_REQUEST from client.";
              throw new EngineException(ErrorUnexpectedMessage, message);
            }
            this.HandleGroupExchangeRequest(packet, false);
            KexState = 2;
            break;
          }
          case 32: {   // SSH_MSG_KEX_DH_GEX_INIT
            if (KexState != 2) {
              string message = "Received unexpected message SSH_MSG_KEX_DH_GEX_INIT from client.";
              throw new EngineException(ErrorUnexpectedMessage, message);
            }
            this.HandleDhInit(packet);
            KexState = 3;
            break;
          }
          default: return base.HandleMessage(packet);
        }
      }
      else if (SshAlgorithms.IsGssAlgorithm(KexAlgorithmName)) {
        switch (SshSession.GetMessageType(packet)) {
          case 30: {   // SSH_MSG_KEXGSS_INIT
            // The GSS init carries the client token first, then the client's EC or DH public
            // value.
            this.KerberosClientToken = packet.ReadBlob();
            if (SshAlgorithms.IsGssNistOrCurveAlgorithm(KexAlgorithmName)) {  // ECDH
              this.SetPeerPublicValue(packet.ReadBlob());
            }
            else {  // DH
              this.SetHostKey(new Asn1Integer(1, packet.ReadBlob()));
            }
            // Accepts the client's Kerberos context with the server's configured user, password,
            // realm and SPN before the exchange hash is signed.
            this.AuthenticateKerberos(true, true, server.GetKerberosUser(), server.GetKerberosPassword(), server.GetKerberosRealm(), server.GetKerberosSpn());

            byte[] mic = this.SignWithKerberos(this.GetExchangeHash());

            packet = SshSession.NewPacket(32);

            if (SshAlgorithms.IsGssNistOrCurveAlgorithm(KexAlgorithmName)) {
              packet.WriteBlob(this.ServerEcdhPublic);
            }
            else {
              packet.WriteBlob(GetDhServerPublic().ToByteArray());
            }

            packet.WriteBlob(mic);
            packet.WriteBoolean(true);  // Include MIC
            packet.WriteBlob(this.KerberosServerToken);
            this.SendPacketEx(packet, true);

            KexState = 3;

            this.DeriveKeys();
            // As in HandleDhInit, NEWKEYS is held back when SendLocalKeysAfterRemote is set.
            if (this.SendLocalKeysAfterRemote) break;

            this.SendNewKeys();
            break;
          }
          case 34: {   // SSH_MSG_KEXGSS_ERROR
            // Skips two integers, keeps the message text and skips the language tag.
            packet.ReadInt32();
            packet.ReadInt32();
            string message = packet.ReadString();
            packet.ReadString();

            throw new EngineException(ErrorUnexpectedMessage, "GSS Key exchange error: " + message);
          }

          default:  {
            return base.HandleMessage(packet);
          }
        }
      }
      else {
        switch (SshSession.GetMessageType(packet)) {  // SSH_MSG_KEXDH_INIT
          case 30: {
            if (KexState != 1) {
              string message = "Received unexpected message SSH_MSG_KEXDH_INIT from client.";
              throw new EngineException(ErrorUnexpectedMessage, message);
            }
            LogInfo("Received Diffie-Hellman key exchange initialization request from client.");
            HandleDhInit(packet);
            KexState = 3;
            break;
          }
          default: return base.HandleMessage(packet);
        }
      }

      return true;
    }


    private static bool BlobsEqual (byte[] a, byte[] b)
    {
      // Null on either side or a length difference counts as unequal; otherwise bytes are compared
      // one by one.
      if (a == null || b == null || a.Length != b.Length) return false;
      for (int i = 0; i < a.Length; i++) {
        if (a[i] != b[i]) return false;
      }
      return true;
    }

    private byte[] SignWithKerberos (byte[] data)
    {
      return this.KerberosState.Sign(data);
    }

    private bool VerifyKerberosSignature (byte[] data, byte[] signature)
    {
      // Any exception from the Kerberos check turns into false, so a bad MIC fails authentication
      // instead of ending the connection.
      bool valid = false;

      try {
        this.KerberosState.VerifySignature(data, signature);
        valid = true;
      }
      catch (Exception) {
      }
      return valid;
    }

    /// <summary>
    /// Handles tcpip-forward and cancel-tcpip-forward; other request names and refused forwards get
    /// a failure reply (82) only when the client asked for a reply.
    /// </summary>
    protected internal void HandleGlobalRequest (DataEventArgs packet)
    {
      string requestName = packet.ReadString();

      bool wantReply = packet.ReadBoolean();  // Want reply

      if (requestName.Equals("tcpip-forward")) {
        string address = packet.ReadString();
        // The port sits in an array so the handler can change it; the success reply carries
        // whatever value the array holds afterwards.
        int[] port = { packet.ReadInt32() };
        bool[] accepted = new bool[1];
        RequestPortForward(address, 1, port, accepted);

        if (accepted[0]) {
          if (wantReply) {
            DataEventArgs reply = SshSession.NewPacket(81);  // SSH_MSG_REQUEST_SUCCESS
            reply.WriteInt32(port[0]);
            this.SendPacket(reply);
          }
          return;
        }
      }
      else if (requestName.Equals("cancel-tcpip-forward")) {
        string address = packet.ReadString();
        int port = packet.ReadInt32();
        // Cancellation reports success whenever a reply is wanted, regardless of what the handler
        // does.
        this.CancelPortForward(address, port);
        if (wantReply) {
          SendPacket(SshSession.NewPacket(81));  // SSH_MSG_REQUEST_SUCCESS
        }
        return;
      }

      if (wantReply) {
        SendPacket(SshSession.NewPacket(82));  // SSH_MSG_REQUEST_FAILURE
      }
    }


    /// <summary>
    /// Sends in chunks while the peer window is open. When the window is 0, or HasQueuedData is true, the
    /// rest is queued on the channel. If the queued data reaches MaxWindowSize (128 MiB), the
    /// connection is closed.
    /// </summary>
    protected internal override void SendChannelDataWindow (SshChannel channel, byte[] data, int offset, int length)
    {
      int sent = 0;
      int chunk = 0;

      while (sent < length)
      {
        // Once data is queued, later data is queued behind it even if the window has reopened,
        // which keeps bytes in order.
        if (channel._ZLe() == 0 || channel.HasQueuedData())
        {
          SshChannel syncChannel = channel;
          lock (syncChannel) {
            // The whole remainder is queued at once under the channel lock, and the loop then
            // exits.
            channel.QueueData(data, offset + sent, length - sent);
            if (channel.GetPendingLength() >= MaxWindowSize)
            {
              string message = "Pending data has been reached the maximum window, disconnect the connection.";
              // Hitting the cap reports error 11 to the server, logs through SendDisconnect and
              // closes the connection.
              this.server.RelayError(this.ConnectionId, 11, message);
              this.SendDisconnect (1, message, InfoCategory);
              this.Close(false, false);
            }
          }
          break;
        }
        else
        {
          lock (SyncRoot)
          {
            // A chunk is at most what GetSendSize allows for the remaining length and the maximum
            // packet size; holding SyncRoot keeps chunks sent from different threads from
            // interleaving.
            chunk = channel.GetSendSize(length - sent, this.GetMaxPacketSize());
            SendChannelDataChunk(channel, data, offset + sent, chunk);
            sent += chunk;
          }
        }
      }
    }



    public override void OnCloseReceived (int code, string message)
    {
      // A close from the client is relayed through the server's RelayConnected with the same code
      // and message.
      server.RelayConnected(ConnectionId, code, message);
    }

    public override void OnDisconnectReceived (int code, string message)
    {
      // Authentication state is cleared first; this relay is skipped when no server is set.
      AuthenticationComplete = false;
      if (this.server != null) {
        server.RelayDisconnected(this.ConnectionId, code, message);
      }
    }


    /// <summary>
    /// Virtual hook: success, partial and methods are one-element output arrays the handler writes
    /// into, and algorithm is empty except for public-key and sigstatus calls.
    /// </summary>
    protected internal virtual void ValidateAuthRequest (string user, string service, string method, string credential, bool[] success, bool[] partial, string[] methods, string algorithm)
    {
      server.OnUserAuthRequest(ConnectionId, user, service, method, credential, success, partial, methods, algorithm);
    }


    protected internal override void NotifyChannelOpened (SshChannel channel)
    {
      server.OnChannelOpened(ConnectionId, channel);
    }

    protected internal override void NotifyChannelClosed (SshChannel channel)
    {
      server.OnChannelClosed(ConnectionId, channel);
    }


    protected internal override void NotifyChannelRequest (SshChannel channel, DataEventArgs packet)
    {
      // Reads one blob from the packet and passes it as incoming channel data.
      server.OnChannelDataIn(ConnectionId, channel.GetId(), packet.ReadBlob());
    }

    protected internal override void NotifyChannelEvent (SshChannel channel, string requestType, DataEventArgs packet, bool[] accept)
    {
      // The request packet is passed as raw bytes, and accept is the handler's answer slot.
      server.OnChannelRequest(ConnectionId, channel.GetId(), requestType, packet.ToArray(), accept);
    }


    protected internal override void NotifyChannelNotice (SshChannel channel, string requestType, DataEventArgs packet)
    {
      server.OnChannelRequested(ConnectionId, channel.GetId(), requestType, packet.ToArray());
    }

    protected internal override void NotifyServiceRequest (string message)
    {
      server.OnStatus(ConnectionId, message);
    }


    public override void SendDisconnect (int level, string message, string category)
    {
      // Sends nothing over the socket; level, message and category go to the server's OnLog.
      server.OnLog(ConnectionId, level, message, category);
    }

    protected internal override void OnChannelEof (SshChannel channel)
    {
      server.OnChannelEof(ConnectionId, channel.GetId());
    }

    protected internal override void CheckChannelOpen (string channelId, string channelType, byte[] data, bool[] accept)
    {
      server.OnChannelOpenRequest(ConnectionId, channelId, channelType, data, accept);
    }

    protected internal override void OnChannelReady (SshChannel channel)
    {
      this.server.OnChannelReadyToSend(ConnectionId, ConnectionId + "." + channel._0y().ToString());
    }



    /// <summary>
    /// Virtual so a subclass can decide forwarding; this version asks the server's
    /// OnTunnelRequested handler, which writes port and accepted.
    /// </summary>
    public virtual void RequestPortForward (string address, int requestType, int[] port, bool[] accepted)
    {
      server.OnTunnelRequested(ConnectionId, requestType, address, port, accepted);
    }

    public virtual void CancelPortForward (string address, int port)
    {
      server.OnTunnelClosed(ConnectionId, address, port);
    }

    public object Clone()
    {
      // Cloning a live connection is not supported, so every call throws ErrorUnsupported.
      throw new EngineException(ErrorUnsupported, "Clone is not supported by SSHConnection.");
    }
  }
}

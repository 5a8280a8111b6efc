/*
 * Handles a ClientHello on the server side and decides whether the handshake proceeds as TLS 1.3.
 * If the version or cipher suite rules out TLS 1.3, it either rejects the hello (in Tls13OnlyMode)
 * or passes the same record to HandleMessageAsync. Otherwise it negotiates groups, the cipher
 * suite, the signature scheme and PSK resumption, and lets the connection-request event swap the
 * certificate. It then sends a hello retry when no usable key share was offered, or builds the
 * server key share and finishes through SendIdentityAsync. Along the way it updates shared fields
 * such as isTls13, pskIndex, resumedTicket, handshakeState and packetBuffer.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CertificateModel;


namespace FileTransfer {
  internal partial class ServerHandshake : ICancellationProvider, ISshSession {
    /// <summary>
    /// buffer holds the record with the hello body, and length is the body size without the four
    /// header bytes.
    /// </summary>
    private async Task ProcessClientHelloAsync(HandshakeRecord buffer, int length) {
      AlgorithmList agreedGroups = new AlgorithmList();
      List<KeyShareEntry> keyShares = new List<KeyShareEntry>();
      AlgorithmList signatureSchemes = new AlgorithmList();
      CipherSuite cipherSuite = null;

      ClientHelloMessage clientHello = new ClientHelloMessage();
      // Per-hello state is reset first, so a second hello (for example after a retry) does not
      // inherit the previous PSK choice or ticket.
      isTls13 = true;
      pskIndex = -1;
      resumedTicket = null;
      currentClientHello = clientHello;
      // Keeps length + 4 bytes starting four bytes before buffer.GetLength(), so the stored raw
      // message includes the four bytes ahead of the body.
      clientHello.rawData = StringHelper.Slice(buffer.GetBuffer(), buffer.GetLength() - 4, length + 4);
      clientHello.Parse(buffer.ToArray(), new int[] {buffer.GetLength()});

      short version = await ReadClientHelloAsync(clientHello, false).ConfigureAwait(false);

      if (ConnectionState.IsSupportedVersion(version)) {
        if (clientHello.extensions.Contains(ExtendedOptionId)) {
          AlgorithmList offeredGroups = clientHello.extensions.Get(ExtendedOptionId).GetSupportedGroups();
          string[] configuredGroups = StringHelper.Split(supportedGroups, ",", true, false);
          // The outer loop walks the client's offer, so agreedGroups keeps the client's preference
          // order: if the client offers A then B and the configuration lists B,A, the result is
          // [A, B].
          for (int i = 0; i < offeredGroups.Count; i++) {
            int Tls13_SupportedGroup = (int)offeredGroups[i];
            for (int j = 0; j < configuredGroups.Length; j++) {
              // When LicenseChecker.IsLimited is set, only configured groups that also appear in
              // AllowedGroups can match.
              if (!LicenseChecker.IsLimited || AllowedGroups.Contains(configuredGroups[j])) {
                if (TlsKeyConstants.GetGroupId(configuredGroups[j]) == Tls13_SupportedGroup) {
                  agreedGroups.Add(Tls13_SupportedGroup);
                  break;
                }
              }
            }
          }
        }

        // The suite is chosen before isTls13 is final, because a suite from another version turns
        // the handshake away from the TLS 1.3 path below.
        cipherSuite = TlsKeyDerivation.SelectCipherSuite(clientHello.cipherSuites, certificate, agreedGroups,
                             cipherSuiteOptions, cipherSuiteFlags, cipherSuiteFilter,
                             true, version);
        if (cipherSuite != null &&
            cipherSuite.GetVersion() != 772) { // TLS 1.3
          isTls13 = false;
        }
      } else {
        isTls13 = false;
      }

      if (!isTls13) {
        // Tls13 disabled temporarily or permanently
        if (protocolMode == Tls13OnlyMode) {
          await ProcessCodeAsync(2,
                              40).ConfigureAwait(false);
          throw new SshException(HandshakeErrorCode,
              "Could not agree on tls version. Only tls 1.3 is accepted.");
        }
        // The untouched record and length go to HandleMessageAsync, so the non-1.3 path
        // reprocesses the same hello.
        await HandleMessageAsync(buffer, length).ConfigureAwait(false);
        return;
      }

      // A hello arriving in this phase while renegotiation is disabled gets a logged notice and a
      // sent code, and handling stops there without an exception.
      if (connectionPhase == ExtendedOptionId && !RenegotiationEnabled()) {
        await LogAsync("Renegotiate is disabled. Send NO_RENEGOTIATION " +
                    "alert message.").ConfigureAwait(false);
        await ProcessCodeAsync(1, 100).ConfigureAwait(false);
        return;
      }

      if (connectionPhase != ExtendedOptionId && connectionPhase != 2) {
        await LookupAsync("ClientHello").ConfigureAwait(false);
      }

      await LogAsync(DescribeClientHello()).ConfigureAwait(false);

      // Only create a new connection state if no hello retry was sent.
      if (handshakeState == null || !handshakeState.helloRetrySent) {
        ConnectionState state = await CreateConnectionStateAsync().ConfigureAwait(false);
        handshakeState = state;
      }
      // After a hello retry, the earlier connection state is reused and these fields are
      // overwritten with the second hello's values.
      handshakeState.clientVersion = (short)clientHello.clientVersion;
      handshakeState.negotiatedVersion = version;
      handshakeState.clientRandom = clientHello.random;
      var sessionId = clientHello.sessionId;
      var resumedSession = FindSession(sessionId);
      if (resumedSession != null) {
        await LogAsync("Resuming previous SSL session.").ConfigureAwait(false);
      }

      await LogAsync(DescribeCipherSuites(clientHello.cipherSuites)).ConfigureAwait(false);

      // Only a list holding exactly the single method 0 is accepted; for example, [0, 1] or [1]
      // ends the handshake.
      if (clientHello.compressionMethods.Length == 1 && clientHello.compressionMethods[0] == 0) {
        // common set
      } else {
        await ProcessCodeAsync(2, 40).ConfigureAwait(false);
        throw new SshException(HandshakeErrorCode, "Could not agree on a compression method");
      }

      if (clientHello.extensions.Contains(/*Tls13_ExtensionType.SignatureAlgorithm*/13)) {
        signatureSchemes = clientHello.extensions.Get(
            /*Tls13_ExtensionType.SignatureAlgorithm*/13).GetSignatureSchemes();
      }
      if (clientHello.extensions.Contains(/*Tls13_ExtensionType.KeyShare*/51)) {
        keyShares = clientHello.extensions.Get(
            /*Tls13_ExtensionType.KeyShare*/51).GetKeyShares();
      }
      if (clientHello.extensions.Contains(41/*Tls13_ExtensionType.PreSharedKey*/)) {
        byte[] pskData = clientHello.extensions.Get(
            41/*Tls13_ExtensionType.PreSharedKey*/).pskData;
        // Passes the bytes starting at offset 5, length + 4 long, as the transcript that
        // ResolvePskAsync uses when checking the PSK data.
        byte[] transcript = buffer.GetRange(
            5/*content tag*/, length + 4);
        // An async method cannot take out parameters, so the chosen PSK index comes back through
        // this one-element array; -1 means no identity was accepted.
        int[] pskIndexOut = new int[] {-1};
        SessionTicket ticket = await ResolvePskAsync(pskData, transcript,
                                              pskIndexOut).ConfigureAwait(false);
        resumedTicket = ticket;
        pskKeyExchangeMode = resumedTicket == null ? LicenseChecker.DefaultValue :
                                        resumedTicket.KeyExchangeMode;
        clientPskMode = LicenseChecker.DefaultValue;
        pskIndex = pskIndexOut[0];
        pskAccepted = (pskIndex >= 0);
        // Early data is accepted only when a PSK was accepted, the client sent the early-data
        // extension and the ticket allows more than zero bytes.
        earlyDataAccepted = pskAccepted && clientHello.extensions.Contains(42/*EarlyDataIndicationClientHelloExtension*/) && resumedTicket.MaxEarlyData > 0;
      }

      if (clientHello.extensions.Contains(23/*Tls13_ExtensionType.ExtendedMasterSecret*/) && features.extendedMasterSecret) {
        extendedMasterSecretAgreed = true;
      }

      // Negotiate algorithms
      string offeredSuites = "", offeredSchemes = "";
      // The loop both detects the renegotiation signal suite and builds the comma-separated list
      // of offered suites, leaving out any whose name starts with "Unknown".
      for (int i = 0; i < clientHello.cipherSuites.Length; i++) {
        if (clientHello.cipherSuites[i] == /*Tls13_CipherSuite.SignalRenegotiation*/0x00FF) {
          secureRenegotiation = true;
          serverVerifyData = expectedRenegotiationInfo = LicenseChecker.DefaultValue;
        }

        string suiteName = TlsKeyDerivation.CipherSuiteName(clientHello.cipherSuites[i]);
        if (!suiteName.StartsWith("Unknown", StringComparison.Ordinal)) {
          if (offeredSuites.Length > 0) {
            offeredSuites += ",";
          }

          offeredSuites += suiteName;
        }
      }

      for (int i = 0; i < signatureSchemes.Count; i++) {
        string Tls13_SignatureScheme = TlsKeyConstants.SignatureSchemeName((int)signatureSchemes[i]);
        // A scheme whose name equals its own decimal number is left out of the list, so only
        // schemes with a readable name reach the event.
        if (!Tls13_SignatureScheme.Equals(((int) signatureSchemes[i])
                                            .ToString() ?? "")) {
          if (offeredSchemes.Length > 0) {
            offeredSchemes += ",";
          }
          offeredSchemes += Tls13_SignatureScheme;
        }
      }

      // Single-element arrays let FireConnectionRequestAsync replace the store type, store,
      // password and subject; the originals are kept for the comparison that follows.
      string storeEncoded = StringHelper.FromBytes(certificate.GetStoreData());
      int[] storeType = new int[] {certificate.GetStoreType()};
      string[] store = new string[] {storeEncoded};
      string[] storePassword = new string[] {certificate.GetStorePassword()};
      string[] subject = new string[] {certificate.GetSubject()};

      // Callback of SSL connection request.
      await FireConnectionRequestAsync(offeredSuites, offeredSchemes, storeType, store, storePassword, subject).ConfigureAwait(false);

      // The certificate is replaced only when store, password and subject all come back non-null
      // and at least one of the four values differs from the current certificate.
      if (store[0] != null && storePassword[0] != null && subject[0] != null &&
          (storeType[0] != certificate.GetStoreType() ||
           !store[0].Equals(storeEncoded) ||
           !storePassword[0].Equals(certificate.GetStorePassword()) ||
           !subject[0].Equals(certificate.GetSubject()))) {
        // the certificate is changed in the event SSLConnectionRequest.
        certificate = new CertificateHandle(storeType[0], store[0], storePassword[0], subject[0]);
        handshakeState.certificate = certificate;
        await LogAsync(
            "The certificate is changed in the event SSLConnectionRequest.")
          .ConfigureAwait(false);
      }

      // Negotiate for Tls13_PeerSignatureScheme and Tls13_OurSignatureScheme.
      int selectedScheme = 0;
      if (signatureSchemes.Count > 0) {
        AlgorithmList ourSchemes =
            FilterExtensionCodes(certificate, signatureOptions);
        // The client's order wins: with client schemes [X, Y] and ours [Y, X], X is selected, and
        // both the peer and our scheme get that same value.
        for (int i = 0; i < signatureSchemes.Count; i++) {
          int Tls13_SignatureScheme = (int)signatureSchemes[i];
          for (int j = 0; j < ourSchemes.Count; j++) {
            if (Tls13_SignatureScheme == (int)ourSchemes[j]) {
              handshakeState.peerSignatureScheme = Tls13_SignatureScheme;
              selectedScheme = Tls13_SignatureScheme;
              break;
            }
          }
          if (selectedScheme != 0) {
            handshakeState.ourSignatureScheme = selectedScheme;
            break;
          }
        }
        if (verboseLogging) {
          await DebugLogAsync("Selected Tls13_PeerSignatureScheme:" +
                      TlsKeyConstants.SignatureSchemeName(handshakeState.peerSignatureScheme)).ConfigureAwait(false);
          await DebugLogAsync("Selected Tls13_OurSignatureScheme:" +
                      TlsKeyConstants.SignatureSchemeName(handshakeState.ourSignatureScheme)).ConfigureAwait(false);
        }
      }

      // Not found any matching algorithm.
      if (selectedScheme == 0) {
        // selectedScheme also stays 0 when the client sent no signature algorithms extension, so
        // that case reaches this failure too.
        await FailAsync(40, "Cannot find a matching " +
                    "signature scheme.").ConfigureAwait(false);
      }

      if (cipherSuite == null) {
        await ProcessCodeAsync(2, 40).ConfigureAwait(false);
        throw new SshException(HandshakeErrorCode, "Could not agree on a cipher suite");
      }

      await LogAsync(DescribeVersion(version)).ConfigureAwait(false);
      await LogAsync("Selected Cipher Suite: " + cipherSuite).ConfigureAwait(false);

      byte[] selectedKeyShare = null;
      int selectedGroup = 0;

      // This check comes before the key-share search, because with no agreed group neither a key
      // share nor a hello retry can be picked.
      if (agreedGroups.Count == 0) {
        await ProcessCodeAsync(2, 40).ConfigureAwait(false);
        throw new SshException(HandshakeErrorCode, "Could not agree on a group");
      }

      // Takes the first key share in the client's order whose group is agreed; with shares for
      // groups [C, A] and agreedGroups [A, C], the share for C is used.
      for (int i = 0; i < keyShares.Count; i++) {
        KeyShareEntry entry = keyShares[i];
        for (int j = 0; j < agreedGroups.Count; j++) {
          if ((int)agreedGroups[j] == entry.Group) {
            // found selected
            selectedKeyShare = entry.KeyData;
            selectedGroup = entry.Group;
            break;
          }
        }

        if (selectedKeyShare != null) {
          // selected
          break;
        }
      }

      await LogAsync("Selected Group: " + TlsKeyConstants.GroupName(selectedGroup)).ConfigureAwait(false);

      // No key share for an agreed group: ask the client to retry once.
      if (selectedKeyShare == null) {
        // Only one retry is allowed: if a retry was already sent and the second hello still has no
        // usable share, handling falls through to the failure below.
        if (agreedGroups.Count > 0 && !handshakeState.helloRetrySent) {
          handshakeState.sessionId = sessionId;
          // The suite is set on readState and Prepare runs before ComputeHash, so the hash over
          // packetBuffer is taken with the suite already in place.
          handshakeState.readState.SetCipherSuite(cipherSuite);
          handshakeState.Prepare();

          byte[] helloHash = handshakeState.ComputeHash(packetBuffer.ToArray());
          packetBuffer.Clear();
          // The earlier hello is replaced by a 4-byte header (type 254, two zero bytes, one length
          // byte) followed by its hash, so the hash must be shorter than 256 bytes.
          packetBuffer.WriteByte(254); //message_hash
          packetBuffer.WriteBytes(new byte[] { 0, 0 });
          packetBuffer.WriteByte(helloHash.Length);
          packetBuffer.WriteBytes(helloHash);
          // The retry asks for agreedGroups[0], which is the client's most preferred group that is
          // also configured.
          await SendHandshakeAsync(handshakeState,
              cipherSuite.GetId(),
              (int)agreedGroups[0]).ConfigureAwait(false);
          return;
        }

        // invalid key share
        await FailAsync(50,
                            "Invalid key share for DHE group.").ConfigureAwait(false);
      }

      // Respond key share exchange.
      ExtensionSet keyExchange;
      // The group decides which key share implementation is built, and any group not matched by
      // the first three checks is treated as finite field; only the named-curve and PQ branches
      // call GenerateKeyPair here.
      if (IsNamedCurveGroup(selectedGroup)) {
        keyExchange = ExtensionSet.CreateNamedCurve();
        HandshakeTranscript curveShare = (HandshakeTranscript)keyExchange;
        curveShare.SetCurve(selectedGroup, true);
        curveShare.GenerateKeyPair();
      } else if (IsEcdhGroup(selectedGroup)) {
        keyExchange = ExtensionSet.CreateEcdh();
        ((EcdhKeyShare)keyExchange).SetGroup(selectedGroup);
      } else if (IsPqGroup(selectedGroup)) {
        keyExchange = ExtensionSet.CreatePq();
        PqKeyShare pqShare = (PqKeyShare)keyExchange;
        pqShare.SetGroup(selectedGroup);
        pqShare.GenerateKeyPair();
      } else {
        keyExchange = ExtensionSet.CreateFiniteField();
        keyExchange.Initialize(false, selectedGroup, true);
      }
      handshakeState.keyShare = keyExchange;

      await DumpAsync("selectedKeyShare", selectedKeyShare).ConfigureAwait(false);
      // The client's share for the selected group becomes the peer key, which must happen after
      // the matching implementation is built above.
      handshakeState.keyShare.SetPeerKey(selectedKeyShare);

      handshakeState.sessionId = sessionId;
      // Both directions get the negotiated suite before Prepare, and resumedSession is passed on
      // even when it is null.
      handshakeState.readState.SetCipherSuite(cipherSuite);
      handshakeState.writeState.SetCipherSuite(cipherSuite);
      handshakeState.Prepare();
      await SendIdentityAsync(resumedSession).ConfigureAwait(false);
    }
  }
}

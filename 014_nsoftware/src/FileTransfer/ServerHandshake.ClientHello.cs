/*
 * Handles an incoming client hello on the server side of a TLS-style handshake. The method first
 * refuses renegotiation when it is disabled. Otherwise it stores a fresh ConnectionState in
 * handshakeState, negotiates the protocol version, and reads the random, session id, cipher list,
 * compression methods and extensions from the packet in wire order. Extensions fill
 * supportedGroups, signatureAlgorithms and the shared renegotiation and extended-master-secret
 * fields. FireConnectionRequestAsync may then swap the certificate, after which a cipher suite and
 * group are chosen, both record states are configured and SendIdentityAsync sends the reply.
 * Failures either send an alert through ProcessCodeAsync and throw SshException, or go through
 * FailAsync.
 */
using System;
using System.Threading.Tasks;
using CertificateModel;

namespace FileTransfer
{
	internal partial class ServerHandshake : ICancellationProvider, ISshSession
	{
		/// <summary>
		/// reader is consumed strictly in order, so each read below depends on every earlier read
		/// having taken exactly its field's bytes.
		/// </summary>
		private async Task HandleClientHelloAsync(Packet reader)
		{
			// In the ExtendedOptionId phase with renegotiation disabled, only a log line and
			// ProcessCodeAsync(1, 100) run, so no state is created and the rest of the packet is
			// never read.
			if (connectionPhase == ExtendedOptionId && !RenegotiationEnabled())
			{
				await LogAsync("Renegotiate is disabled. Send NO_RENEGOTIATION alert message.").ConfigureAwait(continueOnCapturedContext: false);
				await ProcessCodeAsync(1, 100).ConfigureAwait(continueOnCapturedContext: false);
				return;
			}
			if (connectionPhase != ExtendedOptionId && connectionPhase != 2)
			{
				await LookupAsync("ClientHello").ConfigureAwait(continueOnCapturedContext: false);
			}
			await LogAsync(DescribeClientHello()).ConfigureAwait(continueOnCapturedContext: false);
			// handshakeState is replaced before anything is parsed, so the ServerRandom changed
			// below and every later field belong to this new state.
			ConnectionState connectionState = await CreateConnectionStateAsync().ConfigureAwait(continueOnCapturedContext: false);
			handshakeState = connectionState;
			ClientHelloMessage clientHello = new ClientHelloMessage();
			// Parse gets the current position inside a new array, so reader itself does not move.
			// The following ReadUInt16 then advances reader past two bytes before the random is
			// read.
			clientHello.Parse(reader.GetBuffer(), new int[1] { reader.GetPosition() });
			reader.ReadUInt16();
			handshakeState.clientVersion = (short)clientHello.clientVersion;
			short selectedCipherSuite = await NegotiateVersionAsync(clientHello, true).ConfigureAwait(continueOnCapturedContext: false);
			byte[] downgradeMarker;
			// The marker is chosen from the suite value returned by NegotiateVersionAsync, so it must run after
			// that call and before ServerRandom is used in the reply.
			if (IsTls13Enabled())
			{
				downgradeMarker = null;
				// Only the returned values 771 and 770 pick a marker; any other value leaves
				// ServerRandom unchanged.
				if (selectedCipherSuite == 771)
				{
					downgradeMarker = TlsKeyConstants.Tls12DowngradeMarker;
				}
				else if (selectedCipherSuite == 770)
				{
					downgradeMarker = TlsKeyConstants.Tls11DowngradeMarker;
				}
				if (downgradeMarker != null)
				{
					// Overwrites the trailing bytes of ServerRandom with the marker, so ServerRandom must be at
					// least as long as the marker; earlier bytes are left as they are.
					Array.Copy(downgradeMarker, 0, handshakeState.ServerRandom, handshakeState.ServerRandom.Length - downgradeMarker.Length, downgradeMarker.Length);
				}
			}
			// This flag is cleared for every hello and is checked, together with cachedSession,
			// when the session id is assigned.
			keepClientSessionId = false;
			handshakeState.negotiatedVersion = selectedCipherSuite;
			handshakeState.ClientRandom = reader.ReadRaw(RandomLength);
			// The session id is prefixed by a one-byte length: a length byte of 32 reads 32 bytes,
			// and 0 yields an empty id.
			int sessionIdLength = reader.ReadByteValue();
			byte[] sessionId = reader.ReadRaw(sessionIdLength);
			CachedSession cachedSession = FindSession(sessionId);
			if (cachedSession != null)
			{
				await LogAsync("Resuming previous SSL session.").ConfigureAwait(continueOnCapturedContext: false);
			}
			// The prefix counts bytes at two per suite, so a length of 6 gives 3 suites, and an
			// odd length drops its last byte from the count.
			int cipherCount = reader.ReadUInt16() / 2;
			int[] cipherSuites = new int[cipherCount];
			for (int i = 0; i < cipherCount; i++)
			{
				cipherSuites[i] = reader.ReadUInt16() & 0xFFFF;
			}
			await LogAsync(DescribeCipherSuites(cipherSuites)).ConfigureAwait(continueOnCapturedContext: false);
			byte[] compressionMethods = reader.ReadRaw(reader.ReadByteValue());
			// Only method 0 is accepted: {1, 0} selects 0, while {1} or an empty list leaves -1
			// and fails.
			int compressionMethod = -1;
			for (int j = 0; j < compressionMethods.Length; j++)
			{
				if (compressionMethods[j] == 0)
				{
					compressionMethod = compressionMethods[j];
					break;
				}
			}
			if (compressionMethod != 0)
			{
				await ProcessCodeAsync(2, 40).ConfigureAwait(continueOnCapturedContext: false);
				throw new SshException(HandshakeErrorCode, "Could not agree on a compression method");
			}
			AlgorithmList extensionList = new AlgorithmList();
			AlgorithmList extensionData = new AlgorithmList();
			// ReadEntries must consume exactly the declared extension block. When that block is
			// absent or has zero length, every extension-derived list below stays empty.
			int extensionsLength = reader.ReadOptionalLength();
			if (extensionsLength > 0 && ReadEntries(reader, 2, 2, 2, extensionList, extensionData) != extensionsLength)
			{
				await FailAsync(50, "Invalid Extensions.").ConfigureAwait(continueOnCapturedContext: false);
			}
			AlgorithmList supportedGroups = new AlgorithmList();
			AlgorithmList signatureAlgorithms = new AlgorithmList();
			for (int extensionIndex = 0; extensionIndex < extensionList.Count; extensionIndex++)
			{
				// extensionList and extensionData are parallel lists, with index i holding a type
				// and its raw bytes. Types other than the four handled cases are ignored.
				int extensionType = (int)extensionList[extensionIndex] & 0xFFFF;
				byte[] data = (byte[])extensionData[extensionIndex];
				string[] configuredGroups;
				int groupIndex;
				switch (extensionType)
				{
				case 10:
				{
					AlgorithmList supportedGroupList = new AlgorithmList();
					if (ReadList(new Packet(data), 2, 2, supportedGroupList) != data.Length)
					{
						await FailAsync(50, "Invalid EXT_SUPPORTED_GROUPS").ConfigureAwait(continueOnCapturedContext: false);
					}
					// Client groups are kept only if a configured name in peerIds maps to them,
					// and they stay in client order. For example, a client sending 29 then 23 with
					// only 23 configured gives [23]; supportedGroups[0] is later the group used.
					configuredGroups = StringHelper.SplitList(peerIds, ",", true, false);
					for (int j = 0; j < supportedGroupList.Count; j++)
					{
						int group = (int)supportedGroupList[j];
						for (groupIndex = 0; groupIndex < configuredGroups.Length; groupIndex++)
						{
							if (TlsKeyConstants.GetGroupId(configuredGroups[groupIndex]) == group)
							{
								supportedGroups.Add(group);
								break;
							}
						}
					}
					break;
				}
				case 65281:
				{
					Packet renegotiationInfo = new Packet(data);
					int infoLength = renegotiationInfo.ReadByteValue();
					// Only the lengths 0, 12 and 36 are accepted. A length of 0 resets
					// expectedRenegotiationInfo, and 12 or 36 must match the stored expectedRenegotiationInfo, otherwise
					// the handshake fails.
					switch (infoLength)
					{
					case 0:
						// Both fields are set to LicenseChecker._gtC.
						expectedRenegotiationInfo = (serverVerifyData = LicenseChecker._gtC);
						secureRenegotiation = true;
						break;
					case 12:
					case 36:
						if (!StringHelper.BytesEqual(renegotiationInfo.ReadRaw(infoLength), expectedRenegotiationInfo))
						{
							await ProcessCodeAsync(2, 47).ConfigureAwait(continueOnCapturedContext: false);
							throw new SshException(RenegotiationErrorCode, "Invalid EXT_RENEGOTIATION_INFO");
						}
						// A matching value in the ExtendedOptionId phase marks a renegotiation as
						// started; in other phases it only enables secureRenegotiation.
						if (connectionPhase == ExtendedOptionId)
						{
							renegotiationStarted = true;
							await LogAsync("Rehandshake start").ConfigureAwait(continueOnCapturedContext: false);
						}
						secureRenegotiation = true;
						break;
					default:
						await ProcessCodeAsync(2, 47).ConfigureAwait(continueOnCapturedContext: false);
						throw new SshException(RenegotiationErrorCode, "Invalid EXT_RENEGOTIATION_INFO");
					}
					break;
				}
				case 13:
					if (ReadList(new Packet(data), 2, 2, signatureAlgorithms) != data.Length)
					{
						await FailAsync(50, "Invalid EXT_SIG_ALG").ConfigureAwait(continueOnCapturedContext: false);
					}
					break;
				case 23:
					// The extension counts only when features.extendedMasterSecret is set;
					// otherwise it is ignored.
					if (features.extendedMasterSecret)
					{
						extendedMasterSecretAgreed = true;
					}
					break;
				}
			}
			string cipherNames = "";
			for (int j = 0; j < cipherSuites.Length; j++)
			{
				// The value 255 in the cipher list has the same effect as an empty renegotiation
				// extension, resetting both fields to LicenseChecker._gtC.
				if (cipherSuites[j] == 255)
				{
					secureRenegotiation = true;
					serverVerifyData = (expectedRenegotiationInfo = LicenseChecker._gtC);
				}
				// Names starting with "Unknown" are dropped, so the event gets only recognized
				// suites as a comma-separated string.
				string cipherName = TlsKeyDerivation.CipherSuiteName(cipherSuites[j]);
				if (!cipherName.StartsWith("Unknown", StringComparison.Ordinal))
				{
					if (cipherNames.Length > 0)
					{
						cipherNames += ",";
					}
					cipherNames += cipherName;
				}
			}
			string signatureNames = "";
			for (int j = 0; j < signatureAlgorithms.Count; j++)
			{
				string algorithmName = TlsKeyConstants.SignatureSchemeName((int)signatureAlgorithms[j]);
				string displayName = algorithmName;
				// A scheme whose name is just its decimal number counts as unnamed and is left out
				// of signatureNames.
				bool isUnnamed = displayName.Equals(((int)signatureAlgorithms[j]).ToString() ?? "");
				if (!isUnnamed)
				{
					if (signatureNames.Length > 0)
					{
						signatureNames += ",";
					}
					signatureNames += algorithmName;
				}
			}
			string certificateData = StringHelper.GetString(certificate.GetStoreData());
			// One-element arrays let FireConnectionRequestAsync return a replacement certificate through the same slots.
			int[] certificateIds = [certificate.GetStoreType()];
			string[] certificateChains = [certificateData];
			string[] certificateKeyNames = [certificate.GetStorePassword()];
			string[] certificatePaths = [certificate.GetSubject()];
			await FireConnectionRequestAsync(cipherNames, signatureNames, certificateIds, certificateChains, certificateKeyNames, certificatePaths).ConfigureAwait(continueOnCapturedContext: false);
			// The certificate is replaced only when the chain, key name and path slots are all
			// non-null and at least one slot differs from the current certificate; a null slot
			// keeps it.
			if (certificateChains[0] != null && certificateKeyNames[0] != null && certificatePaths[0] != null && (certificateIds[0] != certificate.GetStoreType() || !certificateChains[0].Equals(certificateData) || !certificateKeyNames[0].Equals(certificate.GetStorePassword()) || !certificatePaths[0].Equals(certificate.GetSubject())))
			{
				certificate = new CertificateHandle(certificateIds[0], certificateChains[0], certificateKeyNames[0], certificatePaths[0]);
				handshakeState.certificate = certificate;
				await LogAsync("The certificate is changed in the event SSLConnectionRequest.").ConfigureAwait(continueOnCapturedContext: false);
			}
			// The negotiated version value is passed last, and a null result means no offered
			// suite could be used with this certificate and these groups.
			TlsKeyDerivation cipherSuite = TlsKeyDerivation.SelectCipherSuite(cipherSuites, certificate, supportedGroups, cipherSuiteOptions, cipherSuiteFlags, cipherSuiteFilter, false, selectedCipherSuite);
			if (cipherSuite == null)
			{
				await ProcessCodeAsync(2, 40).ConfigureAwait(continueOnCapturedContext: false);
				throw new SshException(HandshakeErrorCode, "Could not agree on a cipher suite");
			}
			await LogAsync(DescribeVersion(selectedCipherSuite)).ConfigureAwait(continueOnCapturedContext: false);
			await LogAsync("Selected Cipher Suite: " + cipherSuite).ConfigureAwait(continueOnCapturedContext: false);
			if (cipherSuite.IsEcdhKeyExchange())
			{
				int groupId;
				// Static ECDH takes the group from the certificate's curve and ignores the
				// client's groups. Other ECDH suites use the client's first accepted group and
				// fail if there is none.
				if (cipherSuite.IsStaticEcdh())
				{
					groupId = HandshakeTranscript.GroupForCurveIndex(((EcCurveKey)CertificateBuilder.GetEcParameters(certificate)).CurveId);
				}
				else
				{
					if (supportedGroups.Count == 0)
					{
						await ProcessCodeAsync(2, 40).ConfigureAwait(continueOnCapturedContext: false);
						throw new SshException(HandshakeErrorCode, "Could not agree on a group");
					}
					groupId = (int)supportedGroups[0];
				}
				await LogAsync("Selected Group: " + TlsKeyConstants.GroupName(groupId)).ConfigureAwait(continueOnCapturedContext: false);
				// The curve is set through the HandshakeTranscript view before the object is
				// stored in KeyExchange. Non-ECDH suites leave KeyExchange unset here.
				ExtensionSet keyShare = ExtensionSet.CreateNamedCurve();
				((HandshakeTranscript)(object)keyShare).SetCurve(groupId, false);
				handshakeState.KeyExchange = keyShare;
			}
			// A new session id is issued unless a cached session was found or keepClientSessionId is set; on
			// resumption the client's id is echoed back.
			if (!keepClientSessionId && cachedSession == null)
			{
				sessionId = NewSessionId();
			}
			handshakeState.sessionId = sessionId;
			// Both ReadState and WriteState get the same suite and compression, and Prepare runs only after both
			// are set.
			handshakeState.ReadState.SetCipherSuite(cipherSuite);
			handshakeState.ReadState.SetCompression(compressionMethod);
			handshakeState.WriteState.SetCipherSuite(cipherSuite);
			handshakeState.WriteState.SetCompression(compressionMethod);
			handshakeState.Prepare();
			// cachedSession is null for a full handshake and non-null when a previous session is
			// being resumed.
			await SendIdentityAsync(cachedSession).ConfigureAwait(continueOnCapturedContext: false);
		}
	}
}

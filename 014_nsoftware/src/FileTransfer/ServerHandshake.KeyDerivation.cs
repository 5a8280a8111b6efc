/*
 * Runs the server side of the TLS 1.3 key schedule once the key exchange has a peer share to work
 * with. A single method walks the chain from early secret to handshake secret to master secret. It
 * takes the hash, key and IV lengths from the cipher suite on the read state, and logs each
 * intermediate value through LogBytesAsync. The traffic keys, IVs, finished keys and master secret
 * are stored on handshakeState, both record states are activated, and the result is then published
 * to sessionState.
 */
using System;
using System.Net.Security;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;

namespace FileTransfer
{
	internal partial class ServerHandshake : ICancellationProvider, ISshSession
	{
		/// <summary>
		/// Must run after the key exchange holds the peer's share, because ComputeSharedSecret is
		/// called first and every later derivation depends on sharedSecret and on the ciphers that
		/// InitializeCiphers sets up.
		/// </summary>
		private async Task DeriveHandshakeKeysAsync(bool unusedFlag)
		{
			// Clearing PreSharedKey here means the else-if below fills it with zeros on every
			// non-resumed handshake, so a key from an earlier handshake cannot carry over.
			this.handshakeState.PreSharedKey = null;
			this.handshakeState.KeyExchange.ComputeSharedSecret();
			byte[] sharedSecret = this.handshakeState.KeyExchange.GetSharedSecret();
			await this.LogBytesAsync("dhSecret", sharedSecret).ConfigureAwait(false);
			// InitializeCiphers has to come before ReadState.CipherSuite is read, since that suite
			// supplies the hash and lengths for all steps below.
			this.handshakeState.InitializeCiphers();
			TlsKeyDerivation cipherSuite = this.handshakeState.ReadState.CipherSuite;
			// An all-zero string as long as the hash output, for example 32 zero bytes for a
			// 32-byte hash. It is the salt for the early secret and the input keying material for
			// the master secret.
			byte[] zeroHash = new byte[cipherSuite.HashLength()];
			if (this.isResumption)
			{
				// On resumption the PSK is expanded from the stored resumption master secret, with
				// the ticket nonce as context, and is one hash length long.
				this.handshakeState.PreSharedKey = TlsKeyDerivation.ExpandLabel(cipherSuite.GetHashId(), this.resumptionMasterSecret, StringHelper.ToBytes("resumption"), this.ticketNonce, cipherSuite.HashLength(), TlsKeyConstants.Tls13Mode);
			}
			else if (this.handshakeState.PreSharedKey == null)
			{
				this.handshakeState.PreSharedKey = zeroHash;
			}
			await this.LogBytesAsync("PSK", this.handshakeState.PreSharedKey).ConfigureAwait(false);
			// The early secret is an HKDF-Extract of the PSK with zeroHash as salt, so a full
			// handshake still gets a fixed starting value for each hash.
			byte[] earlySecret = TlsKeyDerivation.Extract(cipherSuite.GetHashId(), zeroHash, this.handshakeState.PreSharedKey);
			if (this.keyLogFile.Length > 0)
			{
				this.WriteKeyLog("CLIENT_EARLY_TRAFFIC_SECRET", this.handshakeState.ClientRandom, earlySecret);
			}
			await this.LogBytesAsync("Tls13_EarlySecret", earlySecret).ConfigureAwait(false);
			// Early traffic keys are derived only when early data was accepted, and they are bound
			// to the hash of the raw ClientHello bytes alone.
			if (this.earlyDataAccepted)
			{
				byte[] earlyTrafficSecret = TlsKeyDerivation.DeriveSecret(cipherSuite.GetHashId(), earlySecret, TlsKeyConstants.ClientEarlyTrafficLabel, CipherTransform.ComputeHash(cipherSuite.GetHashName(), this.clientHelloMessage.RawBytes), TlsKeyConstants.Tls13Mode);
				if (this.keyLogFile.Length > 0)
				{
					this.WriteKeyLog("CLIENT_EARLY_TRAFFIC_SECRET", this.handshakeState.ClientRandom, earlyTrafficSecret);
				}
				await this.LogBytesAsync("Tls13_ClientEarlyTrafficSecret", earlyTrafficSecret).ConfigureAwait(false);
				// Key and IV are expanded with the cipher's key and IV lengths and an empty
				// context, the same pattern the handshake keys use below.
				this.handshakeState.ClientEarlyKey = TlsKeyDerivation.ExpandLabel(cipherSuite.GetHashId(), earlyTrafficSecret, StringHelper.ToBytes("key"), LicenseChecker.EmptyBytes, cipherSuite.KeyLength(), TlsKeyConstants.Tls13Mode);
				await this.LogBytesAsync("Tls13_ClientEarlyTrafficKey", this.handshakeState.ClientEarlyKey).ConfigureAwait(false);
				this.handshakeState.ClientEarlyIv = TlsKeyDerivation.ExpandLabel(cipherSuite.GetHashId(), earlyTrafficSecret, StringHelper.ToBytes("iv"), LicenseChecker.EmptyBytes, cipherSuite.IvLength(), TlsKeyConstants.Tls13Mode);
				await this.LogBytesAsync("Tls13_ClientEarlyTrafficIV", this.handshakeState.ClientEarlyIv).ConfigureAwait(false);
			}
			// The hash of empty input is the context for both derived-label steps, which take no
			// transcript.
			byte[] emptyHash = CipherTransform.ComputeHash(cipherSuite.GetHashName(), LicenseChecker.EmptyBytes);
			await this.LogBytesAsync("h0", emptyHash).ConfigureAwait(false);
			byte[] derivedSecret = earlySecret;
			derivedSecret = TlsKeyDerivation.DeriveSecret(cipherSuite.GetHashId(), earlySecret, TlsKeyConstants.DerivedLabel, emptyHash, TlsKeyConstants.Tls13Mode);
			await this.LogBytesAsync("preHandshakeSecret", derivedSecret).ConfigureAwait(false);
			// The handshake secret mixes the key-exchange shared secret into the schedule, salted
			// by the secret derived from the early secret.
			byte[] handshakeSecret = TlsKeyDerivation.Extract(cipherSuite.GetHashId(), derivedSecret, sharedSecret);
			await this.LogBytesAsync("Tls13_HandshakeSecret", handshakeSecret).ConfigureAwait(false);
			if (this.verboseLogging)
			{
				await this.LogBytesAsync("h2 bytes:", this.packetBuffer.GetBytes()).ConfigureAwait(false);
			}
			// This transcript hash binds both handshake traffic secrets to the bytes in
			// packetBuffer. If the buffer differs from what the peer hashed, the two sides derive
			// different keys.
			byte[] handshakeTranscript = this.handshakeState.HashTranscript(this.packetBuffer.GetBytes());
			await this.LogBytesAsync("h2", handshakeTranscript).ConfigureAwait(false);
			// The client and server secrets share the same handshake secret and transcript and
			// differ only in label. They are kept in fields rather than locals.
			this.clientHandshakeTrafficSecret = TlsKeyDerivation.DeriveSecret(cipherSuite.GetHashId(), handshakeSecret, TlsKeyConstants.ClientHandshakeTrafficLabel, handshakeTranscript, TlsKeyConstants.Tls13Mode);
			if (this.keyLogFile.Length > 0)
			{
				this.WriteKeyLog("CLIENT_HANDSHAKE_TRAFFIC_SECRET", this.handshakeState.ClientRandom, this.clientHandshakeTrafficSecret);
			}
			await this.LogBytesAsync("Tls13_ClientHandshakeTrafficSecret", this.clientHandshakeTrafficSecret).ConfigureAwait(false);
			this.serverHandshakeTrafficSecret = TlsKeyDerivation.DeriveSecret(cipherSuite.GetHashId(), handshakeSecret, TlsKeyConstants.ServerHandshakeTrafficLabel, handshakeTranscript, TlsKeyConstants.Tls13Mode);
			if (this.keyLogFile.Length > 0)
			{
				this.WriteKeyLog("SERVER_HANDSHAKE_TRAFFIC_SECRET", this.handshakeState.ClientRandom, this.serverHandshakeTrafficSecret);
			}
			await this.LogBytesAsync("Tls13_ServerHandshakeTrafficSecret", this.serverHandshakeTrafficSecret).ConfigureAwait(false);
			byte[] clientHandshakeKey = TlsKeyDerivation.ExpandLabel(cipherSuite.GetHashId(), this.clientHandshakeTrafficSecret, StringHelper.ToBytes("key"), LicenseChecker.EmptyBytes, cipherSuite.KeyLength(), TlsKeyConstants.Tls13Mode);
			await this.LogBytesAsync("Tls13_ClientHandshakeKey", clientHandshakeKey).ConfigureAwait(false);
			byte[] clientHandshakeIv = TlsKeyDerivation.ExpandLabel(cipherSuite.GetHashId(), this.clientHandshakeTrafficSecret, StringHelper.ToBytes("iv"), LicenseChecker.EmptyBytes, cipherSuite.IvLength(), TlsKeyConstants.Tls13Mode);
			await this.LogBytesAsync("Tls13_ClientHandshakeIV", clientHandshakeIv).ConfigureAwait(false);
			this.handshakeState.ClientHandshakeKey = clientHandshakeKey;
			this.handshakeState.ClientHandshakeIv = clientHandshakeIv;
			byte[] serverHandshakeKey = TlsKeyDerivation.ExpandLabel(cipherSuite.GetHashId(), this.serverHandshakeTrafficSecret, StringHelper.ToBytes("key"), LicenseChecker.EmptyBytes, cipherSuite.KeyLength(), TlsKeyConstants.Tls13Mode);
			await this.LogBytesAsync("Tls13_ServerHandshakeKey", serverHandshakeKey).ConfigureAwait(false);
			byte[] serverHandshakeIv = TlsKeyDerivation.ExpandLabel(cipherSuite.GetHashId(), this.serverHandshakeTrafficSecret, StringHelper.ToBytes("iv"), LicenseChecker.EmptyBytes, cipherSuite.IvLength(), TlsKeyConstants.Tls13Mode);
			await this.LogBytesAsync("Tls13_ServerHandshakeIV", serverHandshakeIv).ConfigureAwait(false);
			byte[] masterDerivedSecret = TlsKeyDerivation.DeriveSecret(cipherSuite.GetHashId(), handshakeSecret, TlsKeyConstants.DerivedLabel, emptyHash, TlsKeyConstants.Tls13Mode);
			// The master secret is extracted from a second derived-label secret, using zeroHash as
			// input keying material because no further shared secret enters here.
			this.handshakeState.MasterSecret = TlsKeyDerivation.Extract(cipherSuite.GetHashId(), masterDerivedSecret, zeroHash);
			await this.LogBytesAsync("MasterSecret", this.handshakeState.MasterSecret).ConfigureAwait(false);
			// All keys, IVs and finished keys are set before ReadState and WriteState are
			// activated below.
			this.handshakeState.SetClientKeys(clientHandshakeKey, clientHandshakeIv);
			this.handshakeState.SetServerKeys(serverHandshakeKey, serverHandshakeIv);
			// Each finished key is one hash length long and comes from that side's handshake
			// traffic secret under the finished label. In TLS 1.3 it keys the MAC over the
			// transcript in the Finished message.
			byte[] clientFinishedKey = TlsKeyDerivation.ExpandLabel(cipherSuite.GetHashId(), this.clientHandshakeTrafficSecret, TlsKeyConstants.FinishedLabel, LicenseChecker.EmptyBytes, cipherSuite.HashLength(), TlsKeyConstants.Tls13Mode);
			await this.LogBytesAsync("client_finished_key", clientFinishedKey).ConfigureAwait(false);
			byte[] serverFinishedKey = TlsKeyDerivation.ExpandLabel(cipherSuite.GetHashId(), this.serverHandshakeTrafficSecret, TlsKeyConstants.FinishedLabel, LicenseChecker.EmptyBytes, cipherSuite.HashLength(), TlsKeyConstants.Tls13Mode);
			await this.LogBytesAsync("server_finished_key", serverFinishedKey).ConfigureAwait(false);
			this.handshakeState.ClientFinishedKey = clientFinishedKey;
			this.handshakeState.SetFinishedKeys(clientFinishedKey, serverFinishedKey);
			this.handshakeState.SetIvs(clientHandshakeIv, serverHandshakeIv);
			this.handshakeState.ReadState.Activate();
			this.handshakeState.WriteState.Activate();
			// On the first handshake, sessionState simply takes the handshakeState object itself.
			// Later handshakes copy the values into the existing object through CopyFrom instead
			// of replacing it.
			if (this.sessionState == null)
			{
				this.sessionState = this.handshakeState;
			}
			else
			{
				this.sessionState.CopyFrom(this.handshakeState);
			}
		}
	}
}

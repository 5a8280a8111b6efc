/*
 * Builds and hashes the SSH key-exchange hash input, drives one step of a Kerberos token exchange,
 * and drains queued packets. GetHashAsync fills SessionId on demand by calling SendNewKeysAsync,
 * which runs ComputeExchangeHashAsync. That method either runs ExchangeVersionsAsync and returns
 * when LicenseChecker.IsLimited, or awaits SendDisconnectAsync and then writes banners, both
 * KEXINIT payloads, the host key and the values of the chosen exchange into a Packet that DhEngine
 * hashes. AuthenticateAsync reads and writes the shared ClientKexPayload and ServerKexPayload
 * token fields. ExchangeHash takes only the first SessionId produced.
 */
#pragma warning disable 1591
namespace FileTransfer{
using System;
using System.Security.Cryptography;
using System.Threading.Tasks;

internal abstract partial class SshSessionBase : SshConnectionBase {


	/// <summary>
	/// Waits for exactly one reply by passing a count of 1 to the overload.
	/// </summary>
	internal async Task WaitForReplyAsync()
	{
		await this.WaitForReplyAsync(1).ConfigureAwait(false);
	}

	/// <summary>
	/// Does nothing here; derived sessions override it to react to an opened channel.
	/// </summary>
	protected virtual async Task OnChannelOpenedAsync()
	{
	}

	/// <summary>
	/// Only computes the exchange hash; GetHashAsync calls it when SessionId is still null.
	/// </summary>
	protected internal async Task SendNewKeysAsync()
	{
		await this.ComputeExchangeHashAsync().ConfigureAwait(false);
	}

	/// <summary>
	/// Empty hook that derived sessions can override for channel close.
	/// </summary>
	internal virtual async Task OnChannelClosedAsync()
	{
	}

	/// <summary>
	/// Handles HostKeyCollection from the front; the finally removes each head even when handling
	/// throws, so a failing packet is dropped rather than retried. A packet that
	/// TryHandlePacketAsync rejects ends the loop unless its type is 82. Example: queue [82
	/// rejected, 5 rejected, X] removes 82, removes 5, stops, leaves X.
	/// </summary>
	public async Task ProcessQueuedMessagesAsync()
	{
		while (this.HostKeyCollection.Count > 0)
		{
			Packet currentMessage = (Packet) this.HostKeyCollection[0];
			try
			{
				if (!await this.TryHandlePacketAsync(currentMessage).ConfigureAwait(false) && ReadMessageType(currentMessage) != 82)
					break;
			}
			finally
			{
				this.HostKeyCollection.RemoveAt(0);
			}
		}
	}

	/// <summary>
	/// Runs one token step: whichever side is acting clears its own token field, then Authenticate
	/// fills it from the peer's token.
	/// </summary>
	protected internal async Task AuthenticateAsync(
	  string configuredRealm,
	  string userName,
	  string servicePrefix,
	  string servicePrincipal,
	  bool isServer,
	  bool delegateCredentials)
	{
		if (this.ExchangeState == null)
			this.ExchangeState = new KerberosAuthenticator();
		string realm = configuredRealm;
		this.ExchangeState.SetProtocol("Kerberos");
		bool usesKerberos = this.ExchangeState.IsKerberos();
		bool hasUserName = userName != null && userName.Length > 0;
		// A default realm is looked up only under Kerberos with no realm given, and only when no
		// principal is configured or a user name is supplied.
		if (usesKerberos && (realm == null || realm.Length == 0) && ((this.GetConfiguredPrincipal() == null || this.GetConfiguredPrincipal().Length == 0) | hasUserName))
		{
			await this.SendMessageAsync("Looking up default Kerberos Realm.");
			realm = this.ExchangeState.GetDefaultRealm(null);
		}
		if (realm != null && realm.Length > 0)
			await this.SendMessageAsync("Using Kerberos Realm '" + realm + "'.");
		if (hasUserName)
			this.ExchangeState.SetCredentials(servicePrefix + (usesKerberos ? "@" + realm : ""), null, userName);
		string principal = servicePrincipal;
		if (usesKerberos && (principal == null || principal.Length == 0))
			principal = "host/" + this.GetServiceNameText() + "@" + realm;
		if (usesKerberos)
			await this.SendMessageAsync("Acquiring client Kerberos credentials with service principal '" + principal + "'.").ConfigureAwait(false);
		this.ExchangeState.AcquireCredentials(principal, isServer);
		if (isServer)
		{
			this.ServerKexPayload = null;
			await this.SendMessageAsync("Calling AcceptSecurityContext." + (this.ClientKexPayload != null ? " Client Token has " + this.ClientKexPayload.Length.ToString() + " bytes." : ""));
			// The server consumes ClientKexPayload and produces ServerKexPayload.
			this.ExchangeState.Authenticate(principal, delegateCredentials, isServer, this.ClientKexPayload, out this.ServerKexPayload);
		}
		else
		{
			this.ClientKexPayload = null;
			await this.SendMessageAsync("Calling InitializeSecurityContext." + (this.ServerKexPayload != null ? " Server Token has " + this.ServerKexPayload.Length.ToString() + " bytes." : ""));
			// The client consumes ServerKexPayload and produces ClientKexPayload.
			this.ExchangeState.Authenticate(principal, delegateCredentials, isServer, this.ServerKexPayload, out this.ClientKexPayload);
		}
		await this.SendMessageAsync("Authenticating with username '" + this.ExchangeState.GetUserName() + "'.");
	}

	private async Task ComputeExchangeHashAsync()
	{
		// On this branch SessionId is not set and no hash is computed.
		if (LicenseChecker.IsLimited)
		{
			await this.ExchangeVersionsAsync();
			return;
		}
		else
			await this.SendDisconnectAsync(this.GetCancellationToken()).ConfigureAwait(false);
		// Field order must match the peer's own hash input exactly, otherwise the two sides get
		// different hashes.
		Packet packet = new Packet();
		packet.WriteString(this.ExtractVersionString(this.ExpectedBanner));
		packet.WriteString(this.ExtractVersionString(this.LocalBanner));
		packet.WriteBytes(this.ClientKexInit);
		packet.WriteBytes(this.ServerKexInit);
		// A GSS exchange without a host key hashes LicenseChecker.EmptyHostKey in its place.
		if (SshAlgorithmLists.IsGssKex(this.GroupName) && this.HostKey == null)
			packet.WriteBytes(LicenseChecker.EmptyHostKey);
		else
			packet.WriteBytes(this.HostKey);
		if (SshAlgorithmLists.IsGroupExchangeKex(this.GroupName))
		{
			// Minimum and maximum sizes are hashed only when IsEncrypted is false; InitialWindow
			// is always hashed.
			if (!this.IsEncrypted)
				packet.WriteInt32(this.MinWindow);
			packet.WriteInt32(this.InitialWindow);
			if (!this.IsEncrypted)
				packet.WriteInt32(this.MaxWindow);
			packet.WriteBytes(this.Prime.ToByteArray());
			packet.WriteBytes(this.Generator.ToByteArray());
			packet.WriteBytes(this.SendMacKey.ToByteArray());
			packet.WriteBytes(this.ReceiveMacKey.ToByteArray());
			packet.WriteBytes(this.ExchangeHash2.ToByteArray());
		}
		else if (SshAlgorithmLists.IsEcdhKex(this.GroupName) || SshAlgorithmLists.IsGssEllipticCurveKex(this.GroupName))
		{
			// Elliptic-curve exchanges hash two raw byte arrays, then ExchangeHash2.
			packet.WriteBytes(this.EmptyKeyB);
			packet.WriteBytes(this.EmptyKeyA);
			packet.WriteBytes(this.ExchangeHash2.ToByteArray());
		}
		else if (SshAlgorithmLists.IsMlKemKex(this.GroupName))
		{
			// ML-KEM exchanges hash three byte arrays and no big numbers.
			packet.WriteBytes(this.EmptyMacB);
			packet.WriteBytes(this.EmptySecretA);
			packet.WriteBytes(this.EmptySecretB);
		}
		else
		{
			packet.WriteBytes(this.SendMacKey.ToByteArray());
			packet.WriteBytes(this.ReceiveMacKey.ToByteArray());
			packet.WriteBytes(this.ExchangeHash2.ToByteArray());
		}
		try
		{
			// CryptographicException is rethrown as SshException with ErrorCipher.
			this.SessionId = this.DhEngine.ComputeHash(packet.ToArray());
		}
		catch (CryptographicException ex)
		{
			throw new SshException(ErrorCipher, "Failed to generate exchange hash: " + SshException.DescribeException(ex));
		}
		// Later exchanges replace SessionId but keep the first ExchangeHash.
		if (this.ExchangeHash != null)
			return;
		this.ExchangeHash = this.SessionId;
	}

	private async Task ComputeExchangeHashFallbackAsync()
	{
		// For elliptic-curve exchanges a SendDisconnectAsync failure propagates; otherwise it is
		// caught and switches to the local secret path.
		bool isLegacyCipher = SshAlgorithmLists.IsEcdhKex(this.GroupName) || SshAlgorithmLists.IsGssEllipticCurveKex(this.GroupName);
		bool hasPreauthKey = true;
		if (isLegacyCipher)
			await this.SendDisconnectAsync(this.GetCancellationToken());
		else
			try
			{
				await this.SendDisconnectAsync(this.GetCancellationToken());
			}
			catch
			{
				hasPreauthKey = false;
			}
		if (!hasPreauthKey)
		{
			if (this.IsClient())
			{
				// The client derives ReceiveMacKey^PublicValue mod Prime; RetryDelay holds its
				// byte length, and a length with remainder 7 mod 8 aborts.
				BigNumber secret = this.ReceiveMacKey.ModPow(this.PublicValue, this.Prime);
				this.RetryDelay = secret.ToByteArray().Length;
				if (this.RetryDelay % 8 == 7)
					throw new SshException(MsgKexInit, "key length mod 8 equals 7");
			}
			else
			{
				BigNumber secret = this.SendMacKey.ModPow(this.PublicValue, this.Prime);
				this.RetryDelay = secret.ToByteArray().Length;
				// The server calls InitializeGroup and recomputes until the length mod 8 is not 7,
				// e.g. 15 bytes retries, 16 stops.
				while (this.RetryDelay % 8 == 7)
				{
					this.InitializeGroup();
					secret = this.SendMacKey.ModPow(this.PublicValue, this.Prime);
					this.RetryDelay = secret.ToByteArray().Length;
				}
			}
		}
		Packet packet = new Packet();
		packet.WriteString(this.ExtractVersionString(this.ExpectedBanner));
		packet.WriteString(this.ExtractVersionString(this.LocalBanner));
		packet.WriteBytes(this.ClientKexInit);
		packet.WriteBytes(this.ServerKexInit);
		if (SshAlgorithmLists.IsGssKex(this.GroupName) && this.HostKey == null)
			packet.WriteBytes(LicenseChecker.EmptyHostKey);
		else
			packet.WriteBytes(this.HostKey);
		if (SshAlgorithmLists.IsGroupExchangeKex(this.GroupName))
		{
			if (!this.IsEncrypted)
				packet.WriteInt32(this.MinWindow);
			packet.WriteInt32(this.InitialWindow);
			if (!this.IsEncrypted)
				packet.WriteInt32(this.MaxWindow);
			packet.WriteBytes(this.Prime.ToByteArray());
			packet.WriteBytes(this.Generator.ToByteArray());
			packet.WriteBytes(this.SendMacKey.ToByteArray());
			packet.WriteBytes(this.ReceiveMacKey.ToByteArray());
			if (hasPreauthKey)
			{
				packet.WriteBytes(this.ExchangeHash2.ToByteArray());
			}
			else
			{
				// Without ExchangeHash2 the secret length is hashed, plus a zero byte when length
				// mod 8 is 1, e.g. 17 gives 17 then 0.
				packet.WriteInt32(this.RetryDelay);
				if (this.RetryDelay % 8 == 1)
					packet.WriteByte((byte) 0);
			}
		}
		else if (isLegacyCipher)
		{
			packet.WriteBytes(this.EmptyKeyB);
			packet.WriteBytes(this.EmptyKeyA);
			packet.WriteBytes(this.ExchangeHash2.ToByteArray());
		}
		else
		{
			packet.WriteBytes(this.SendMacKey.ToByteArray());
			packet.WriteBytes(this.ReceiveMacKey.ToByteArray());
			if (hasPreauthKey)
			{
				packet.WriteBytes(this.ExchangeHash2.ToByteArray());
			}
			else
			{
				packet.WriteInt32(this.RetryDelay);
				if (this.RetryDelay % 8 == 1)
					packet.WriteByte((byte) 0);
			}
		}
		try
		{
			// Elliptic-curve or ExchangeHash2 cases hash with DhEngine; otherwise CryptoAlgorithm
			// computes it, with SendMacKey first on the server and ReceiveMacKey first on the
			// client.
			if ((isLegacyCipher | hasPreauthKey) || !this.IsClient())
				this.SessionId = !(isLegacyCipher | hasPreauthKey) ? CryptoAlgorithm.ComputeExchangeHash(this.SendMacKey, this.ReceiveMacKey, this.PublicValue, this.Prime, this.Generator, ChecksumTypes.Default, this.GetHashName(this.DhEngine), packet.ToArray(), null) : this.DhEngine.ComputeHash(packet.ToArray());
			else
				this.SessionId = CryptoAlgorithm.ComputeExchangeHash(this.ReceiveMacKey, this.SendMacKey, this.PublicValue, this.Prime, this.Generator, ChecksumTypes.Default, this.GetHashName(this.DhEngine), packet.ToArray(), null);
		}
		catch (CryptographicException ex)
		{
			throw new SshException(ErrorCipher, "Failed to generate exchange hash: " + SshException.DescribeException(ex));
		}
		// As in ComputeExchangeHashAsync, only the first SessionId becomes ExchangeHash.
		if (this.ExchangeHash != null)
			return;
		this.ExchangeHash = this.SessionId;
	}

	internal async Task<byte[]> GetHashAsync()
	{
		// Returns whatever SessionId holds after the attempt; the IsLimited branch leaves it unset
		// here.
		if (this.SessionId == null)
			await this.SendNewKeysAsync().ConfigureAwait(false);
		return this.SessionId;
	}
}
}
#pragma warning restore 1591

/*
 * Holds the session's option handling and a few thin async wrappers over base-class connection and
 * channel calls. ApplyOptionAsync tests an option name against a fixed chain. It reads or writes
 * the matching session field or helper, and hands any unmatched name to the base class.
 * ConnectSequenceAsync picks its connect path from the flag that the "ConnectAndLogin" option
 * sets. ProcessPacketAsync lets a failure pass quietly only while a disconnect is under way.
 */
using global::System;
using global::System.Threading.Tasks;

namespace FileTransfer
{
	internal partial class SshSession3 : SshSessionBase
	{
		/// <summary>
		/// Runs the base delay and catches any exception from it. If a disconnect is in progress
		/// and GetAuthState() is positive, the failure is dropped and the disconnect is completed.
		/// Any other failure is rethrown wrapped in an SshException, so callers see only that type.
		/// </summary>
		internal async Task ProcessPacketAsync(int attempt)
		{
			Exception failure = null;
			try
			{
				await DelayBaseAsync(attempt);
			}
			catch (Exception ex)
			{
				failure = ex;
			}
			if (failure != null)
			{
				if (disconnecting && GetAuthState() > 0)
				{
					CompleteDisconnect();
				}
				else
				{
					throw new SshException(failure);
				}
			}
		}

		/// <summary>
		/// Each option name is checked in order, and the first match wins. A query returns the
		/// current value as a string, so bools come back as "True" or "False". A set stores the new
		/// value and returns "". Names that match nothing here, including a set of the fingerprint
		/// names, reach GetBaseStatusAsync at the end.
		/// </summary>
		internal async Task<string> ApplyOptionAsync(OptionReader reader)
		{
			if (reader.Matches("UseNone"))
			{
				if (reader.IsQuery()) return useCompression.ToString();
				useCompression = reader.GetBool();
				return "";
			}
			if (reader.Matches("AcceptAnyServerCert") || reader.Matches("SSHAcceptAnyServerHostKey"))
			{
				if (reader.IsQuery()) return IsCertificateEnabled().ToString();
				SetCertificateEnabled(reader.GetBool());
				return "";
			}
			if (reader.Matches("SSHAcceptServerHostKeyFingerPrint"))
			{
				if (reader.IsQuery()) return clientVersion;
				clientVersion = reader.GetString();
				return "";
			}
			if (reader.Matches("SSHAcceptServerCAKey"))
			{
				if (reader.IsQuery()) return GetSignatureAlgorithm();
				SetSignatureAlgorithm(reader.GetString());
				return "";
			}
			if (reader.Matches("DoNotRepeatAuthMethods"))
			{
				if (reader.IsQuery()) return allowRekey.ToString();
				allowRekey = reader.GetBool();
				return "";
			}
			if (reader.Matches("DisableKeyboardInteractive"))
			{
				if (reader.IsQuery()) return useAgent.ToString();
				useAgent = reader.GetBool();
				return "";
			}
			if (reader.Matches("ClientSSHVersion") || reader.Matches("ClientSSHVersionString"))
			{
				if (reader.IsQuery()) return GetRemoteVersion();
				SetRemoteVersion(reader.GetString());
				return "";
			}
			if (reader.Matches("ServerSSHVersion") || reader.Matches("ServerSSHVersionString"))
			{
				if (reader.IsQuery()) return GetServerIdentity();
			}
			if (reader.Matches("KerberosRealm"))
			{
				if (reader.IsQuery()) return pendingPassword;
				pendingPassword = reader.GetValue();
				return "";
			}
			if (reader.Matches("KerberosDelegation"))
			{
				if (reader.IsQuery()) return verifyHostKey.ToString();
				verifyHostKey = reader.GetBool();
				return "";
			}
			if (reader.Matches("GSSAPIMechanisms"))
			{
				if (reader.IsQuery()) return GetMaxChannels().ToString();
				SetMaxChannels(reader.GetInt());
				return "";
			}
			if (reader.Matches("KerberosCacheCredentials"))
			{
				// The OS check runs before the query test, so on a non-Windows system even reading
				// this option throws error 702.
				if (!LicenseChecker.IsWindows())
				{
					throw new SshException(702, "KerberosCacheCredentials is not supported on this operating system.");
				}
				if (reader.IsQuery()) return KerberosAuthenticator.GetCacheCredentials().ToString();
				KerberosAuthenticator.ConfigureCacheCredentials(reader.GetBool());
				return "";
			}
			if (reader.Matches("KerberosCacheExpiration"))
			{
				if (!LicenseChecker.IsWindows())
				{
					throw new SshException(702, "KerberosCacheExpiration is not supported on this operating system.");
				}
				if (reader.IsQuery()) return KerberosAuthenticator.GetCredentialExpiration().ToString();
				KerberosAuthenticator.SetCredentialExpiration(reader.GetInt());
				return "";
			}
			// There is no query branch, so both a query and a set release the cached credentials.
			if (reader.Matches("KerberosReleaseCachedCredentials"))
			{
				if (!LicenseChecker.IsWindows())
				{
					throw new SshException(702, "KerberosReleaseCachedCredentials is not supported on this operating system.");
				}
				KerberosAuthenticator.ReleaseCachedCredentials();
				return "";
			}
			if (reader.Matches("PreferredDHGroupBits"))
			{
				if (reader.IsQuery()) return InitialWindow.ToString();
				// The value passes through ClampDhBits before it is stored, so a query returns the
				// clamped number rather than the raw input.
				InitialWindow = SshAlgorithmLists.ClampDhBits(reader.GetInt());
				return "";
			}
			if (reader.Matches("MaxDHGroupBits"))
			{
				if (reader.IsQuery()) return MaxWindow.ToString();
				MaxWindow = SshAlgorithmLists.ClampDhMaximumBits(reader.GetInt());
				return "";
			}
			if (reader.Matches("AllowRejectedSignature"))
			{
				if (reader.IsQuery()) return compressionEnabled.ToString();
				compressionEnabled = reader.GetBool();
				return "";
			}
			// Only a set is acted on. The value must split on commas into exactly four parts, for
			// example "ch1,80,24,true": the channel id "ch1", the numbers 80 and 24, and a
			// case-insensitive "true" for the flag. Any other count of parts is silently ignored.
			if (reader.Matches("UpdateTerminalSize") && !reader.IsQuery())
			{
				string[] parts = StringHelper.Split(reader.GetString(), ",");
				if (parts.Length == 4)
				{
					await ResizeTerminalAsync(GetChannelById(parts[0]), (int)StringHelper.ParseNumber(parts[1]), (int)StringHelper.ParseNumber(parts[2]), CompareNoCase(parts[3], "true") == 0).ConfigureAwait(false);
				}
				return "";
			}
			if (reader.Matches("SignedSSHCert"))
			{
				if (reader.IsQuery()) return kexAlgorithm ?? "";
				kexAlgorithm = reader.GetString();
				return "";
			}
			if (reader.Matches("SSHPubKeyAuthSigAlgorithms"))
			{
				if (reader.IsQuery()) return GetAlgorithmsServerKey();
				SetServerKeyList(reader.GetString());
				return "";
			}
			if (reader.Matches("PasswordPrompt"))
			{
				if (reader.IsQuery()) return encryptionAlgorithm;
				encryptionAlgorithm = reader.GetString();
				return "";
			}
			if (reader.Matches("AutoReconnect"))
			{
				if (reader.IsQuery()) return authState.ToString();
				authState = reader.GetInt();
				return "";
			}
			if (reader.Matches("MaxRetryCount"))
			{
				if (reader.IsQuery()) return windowLimit.ToString();
				windowLimit = reader.GetInt();
				return "";
			}
			if (reader.Matches("RetryInterval"))
			{
				if (reader.IsQuery()) return retryLimit.ToString();
				retryLimit = reader.GetInt();
				return "";
			}
			if (reader.Matches("SSHFingerprintHashAlgorithm"))
			{
				if (reader.IsQuery()) return GetSignatureHashAlgorithm();
				SetSignatureHashAlgorithm(reader.GetString());
				return "";
			}
			if (reader.Matches("SSHFingerprintEncoding"))
			{
				if (reader.IsQuery()) return minLogLevel.ToString();
				minLogLevel = reader.GetInt();
				return "";
			}
			if (reader.Matches("EnablePageantAuth"))
			{
				// Unlike the Kerberos options, the query returns before the OS check. On a
				// non-Windows system a set of 0 is accepted, and only a nonzero value throws 702.
				if (reader.IsQuery()) return retryCount.ToString();
				if (!LicenseChecker.IsWindows() && reader.GetInt() != 0)
				{
					throw new SshException(702, "EnablePageantAuth is not supported on this operating system.");
				}
				retryCount = reader.GetInt();
				return "";
			}
			if (reader.Matches("FallbackKeyboardAuth"))
			{
				if (reader.IsQuery()) return rekeyPending.ToString();
				rekeyPending = reader.GetBool();
				return "";
			}
			if (reader.Matches("FallbackPasswordAuth"))
			{
				if (reader.IsQuery()) return keepAlive.ToString();
				keepAlive = reader.GetBool();
				return "";
			}
			if (reader.Matches("WaitForServerDisconnect"))
			{
				if (reader.IsQuery()) return sessionActive.ToString();
				sessionActive = reader.GetBool();
				return "";
			}
			if (reader.Matches("WaitForChannelClose"))
			{
				if (reader.IsQuery()) return useAgentAuth.ToString();
				useAgentAuth = reader.GetBool();
				return "";
			}
			if (reader.Matches("ForceDisconnect"))
			{
				if (reader.IsQuery()) return paused.ToString();
				paused = reader.GetBool();
				return "";
			}
			if (reader.Matches("TryAllAvailableAuthMethods"))
			{
				if (reader.IsQuery()) return isServer.ToString();
				isServer = reader.GetBool();
				return "";
			}
			// These three fingerprint names answer only queries, and they return "" before any
			// host key is known. When minLogLevel is 0 the fingerprint is returned as given.
			// Otherwise the colons are removed, the hex is turned into bytes and then Base64. For
			// example, "ab:cd" becomes "abcd", then bytes 0xAB 0xCD, then "q80=".
			if (reader.Matches("SSHFingerPrintMD5") && reader.IsQuery())
			{
				if (serverHostKey == null) return "";
				return minLogLevel == 0 ? serverHostKey.GetFingerprint("MD5") : StringHelper.ToBase64(StringHelper.HexToBytes(serverHostKey.GetFingerprint("MD5").Replace(":", "")));
			}
			if (reader.Matches("SSHFingerPrintSHA1") && reader.IsQuery())
			{
				if (serverHostKey == null) return "";
				return minLogLevel == 0 ? serverHostKey.GetFingerprint("SHA1") : StringHelper.ToBase64(StringHelper.HexToBytes(serverHostKey.GetFingerprint("SHA1").Replace(":", "")));
			}
			if (reader.Matches("SSHFingerPrintSHA256") && reader.IsQuery())
			{
				if (serverHostKey == null) return "";
				return minLogLevel == 0 ? serverHostKey.GetFingerprint("SHA256") : StringHelper.ToBase64(StringHelper.HexToBytes(serverHostKey.GetFingerprint("SHA256").Replace(":", "")));
			}
			if (reader.Matches("SendExtInfoC"))
			{
				if (reader.IsQuery()) return IsUserAuthEnabled.ToString();
				IsUserAuthEnabled = reader.GetBool();
				return "";
			}
			if (reader.Matches("ConnectAndLogin"))
			{
				if (reader.IsQuery()) return enableFallback.ToString();
				enableFallback = reader.GetBool();
				return "";
			}
			return await GetBaseStatusAsync(reader).ConfigureAwait(false);
		}

		/// <summary>
		/// enableFallback, set by the "ConnectAndLogin" option, chooses the path. When it is true,
		/// the code only switches to blocking mode. When it is false, it connects through the base
		/// with false and then sets the base flag. Those two steps run in that order.
		/// </summary>
		internal async Task ConnectSequenceAsync()
		{
			if (enableFallback)
			{
				await SetBlockingAsync(true).ConfigureAwait(false);
			}
			else
			{
				await ConnectBaseAsync(false).ConfigureAwait(false);
				await SetBaseFlagAsync(true).ConfigureAwait(false);
			}
		}

		internal async Task SendHeartbeatAsync()
		{
			await ReadKexInitAsync().ConfigureAwait(false);
		}

		/// <summary>
		/// Sends a global request named by optionName and returns the local window of the channel
		/// it gives back, as decimal text.
		/// </summary>
		internal async Task<string> ReadBannerAsync(string optionName)
		{
			SshChannel2 channel = await SendGlobalRequestAsync(optionName, null).ConfigureAwait(false);
			return channel.GetLocalWindow().ToString() ?? "";
		}

		/// <summary>
		/// Opens a channel with the given arguments and reports that channel's local window as
		/// decimal text, the same way ReadBannerAsync does.
		/// </summary>
		internal async Task<string> EncryptDataAsync(string key, int index, string text, int limit)
		{
			SshChannel2 channel = await OpenChannelAsync(key, index, text, limit).ConfigureAwait(false);
			return channel.GetLocalWindow().ToString() ?? "";
		}

		/// <summary>
		/// The channel is looked up by its id before the terminal channel call. Every other
		/// argument is passed through unchanged.
		/// </summary>
		internal async Task SendDataAsync(string name, string text, int size, int mode, bool flag, string suffix)
		{
			await OpenTerminalChannelAsync(GetChannelById(name), text, size, mode, flag, suffix).ConfigureAwait(false);
		}

		/// <summary>
		/// ResetState runs only after the base stop finishes. If StopBaseAsync throws, the local
		/// state is left as it was.
		/// </summary>
		internal async Task InitializeAsync()
		{
			await StopBaseAsync().ConfigureAwait(false);
			ResetState();
		}
	}
}

/*
 * Forwards SSH session happenings (channel opens, channel requests, authentication prompts, status
 * text and server host-key checks) to optional sink objects, and each forwarder does nothing when
 * its sink is null. Channel events go to errorSink, while authentication and status events go to
 * logSink; methods without a token parameter take one from GetCancellationToken. Two methods do
 * key-exchange work instead: one drives a Kerberos context to sign a MIC, and the other derives
 * the shared secret for the negotiated exchange group and stores it on the session.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
namespace FileTransfer
{
	internal partial class SshSession3 : SshSessionBase
    {
        private async Task FireChannelOpenedAsync(SshChannel2 channel, CancellationToken cancellation)
		{
			if (errorSink != null)
			{
				// The local window value is turned into text for the event, and the
				// null-coalescing guard keeps the argument non-null.
				await errorSink.FireSSHChannelOpened(channel.GetLocalWindow().ToString() ?? "", cancellation).ConfigureAwait(false);
			}
		}

        private async Task OnChannelReadyToSendAsync(SshChannel2 channel, CancellationToken token)
		{
			if (errorSink != null)
			{
				await errorSink.FireSSHChannelReadyToSend(channel.GetLabel(), token).ConfigureAwait(false);
			}
		}

        private async Task OnChannelRequestAsync(SshChannel2 channel, string requestName, Packet requestData, bool[] wantReplyFlags, CancellationToken token)
		{
			if (errorSink != null)
			{
				// wantReplyFlags is passed as the array itself, so any element a handler sets is
				// visible to the caller after the await.
				await errorSink.FireSSHChannelRequest(channel.GetLabel(), requestName, requestData.ToArray(), wantReplyFlags, token).ConfigureAwait(false);
			}
		}

        private async Task OnChannelRequestedAsync(SshChannel2 channel, string requestName, Packet requestData, CancellationToken token)
		{
			if (errorSink != null)
			{
				await errorSink.FireSSHChannelRequested(channel.GetLabel(), requestName, requestData.ToArray(), token).ConfigureAwait(false);
			}
		}

		private async Task OnCustomAuthAsync(string[] responses)
		{
			if (logSink != null)
			{
				await logSink.FireSSHCustomAuth(responses, GetCancellationToken()).ConfigureAwait(false);
			}
		}

		private async Task OnKeyboardInteractiveAsync(string name, string instruction, string language, string[] prompts, bool echoPrompts)
		{
			if (logSink != null)
			{
				await logSink.FireSSHKeyboardInteractive(name, instruction, language, prompts, echoPrompts, GetCancellationToken()).ConfigureAwait(false);
			}
		}

		private async Task<byte[]> ComputeMicAsync(byte[] input)
		{
            // useDefaultRealm is true only for Kerberos exchanges; it controls the realm lookup,
            // the user-name suffix and the built principal below.
            bool useDefaultRealm = ExchangeState.IsKerberos();
            string realm = pendingPassword;
            bool hasIdentity = GetPassword() != null && GetPassword().Length > 0;

            // The default realm is looked up only when no realm is stored in pendingPassword and
            // either no service principal is set or a password is present. For example, with an
            // empty pendingPassword, principal "host/x" and password "p", the lookup runs; with an
            // empty password it is skipped.
            if (useDefaultRealm && (realm == null || realm.Length == 0) && ((GetServicePrincipal() == null || GetServicePrincipal().Length == 0) || hasIdentity))
            {
                await SendMessageAsync("Looking up default Kerberos Realm.");
                realm = ExchangeState.GetDefaultRealm(null);
            }

            if (realm != null && realm.Length > 0)
            {
                await SendMessageAsync("Using Kerberos Realm '" + realm + "'.");
            }

            if (hasIdentity)
            {
                // Under Kerberos the user name gets the realm appended, so user "bob" and realm
                // "R" give "bob@R"; otherwise the bare user name is used.
                ExchangeState.SetCredentials(GetUsername() + ((!useDefaultRealm) ? "" : ("@" + realm)), (string)null, GetPassword());
            }

            string servicePrincipal = GetServicePrincipal();
            if (useDefaultRealm)
            {
                if (servicePrincipal == null || servicePrincipal.Length == 0)
                {
                    // With no explicit principal, one is built as "host/" + service name + "@" +
                    // realm.
                    servicePrincipal = "host/" + GetServiceNameText() + "@" + realm;
                }
            }

            if (useDefaultRealm)
            {
                await SendMessageAsync("Acquiring client Kerberos credentials with service principal '" + servicePrincipal + "'.").ConfigureAwait(false);
            }

            // Order matters here: credentials are acquired before Authenticate, which takes
            // ServerKexPayload and writes the reply token to ClientKexPayload, and SignData then
            // uses the resulting context.
            ExchangeState.AcquireCredentials(servicePrincipal, false);
            await SendMessageAsync("Calling InitializeSecurityContext." + ((ServerKexPayload != null) ? (" Server Token has " + ServerKexPayload.Length + " bytes.") : ""));
            ExchangeState.Authenticate(servicePrincipal, verifyHostKey, false, ServerKexPayload, out ClientKexPayload);
            await SendMessageAsync("Authenticating with username '" + ExchangeState.GetUserName() + "'.");
            await SendMessageAsync("Signing GSSAPI MIC packet.");
            return ExchangeState.SignData(input);
        }

        private async Task ComputeExchangeHashAsync(CancellationToken token)
		{
            byte[] hash;
            // There are three paths. ECDH and GSS elliptic-curve groups store the ECDH secret as a
            // BigNumber in ExchangeHash2. ML-KEM groups SHA-256 hash ChallengeData followed by the
            // ECDH secret into EmptySecretB. All other groups compute a classic Diffie-Hellman
            // secret from PublicValue, Prime and Generator.
            if (!(SshAlgorithmLists.IsEcdhKex(GroupName) || SshAlgorithmLists.IsGssEllipticCurveKex(GroupName)))
            {
                if (SshAlgorithmLists.IsMlKemKex(GroupName))
                {
                    CipherTransform transform = null;
                    hash = null;
                    try
                    {
                        hash = CipherTransform.ComputeEcdhSecret(ActiveKeyExchange, new EcCurveKey(ActiveKeyExchange.CurveId, EmptyKeyA));

                    }
                    catch (Exception ex)
                    {
                        // The failure is reported through the error callback rather than thrown,
                        // and execution continues to the hashing step.
                        await OnErrorWithTokenAsync(ErrorProtocol, SshException.GetMessage(ex), token).ConfigureAwait(false);
                    }

                    transform = new CipherTransform();

                    try
                    {
                        transform.SetHashAlgorithm("SHA256");
                        transform.HashUpdate(ChallengeData, false);
                        transform.HashUpdate(hash, true);
                    }
                    catch (Exception ex)
                    {
                        // Hashing failures are wrapped in SshException and rethrown, unlike the
                        // reported secret-computation errors.
                        throw new SshException(ex);
                    }

                    EmptySecretB = transform.Finish();
                    hash = null;

                }
                else
                {
                    try
                    {
                        ExchangeHash2 = CipherTransform.ComputeDhSecret(ReceiveMacKey, PublicValue, Prime, Generator);
                    }
                    catch (Exception ex)
                    {
                        await OnErrorWithTokenAsync(1034, SshException.GetMessage(ex), token).ConfigureAwait(false);
                    }
                }

                return;
            }

            hash = null;
            try
            {
                hash = CipherTransform.ComputeEcdhSecret(ActiveKeyExchange, new EcCurveKey(ActiveKeyExchange.CurveId, EmptyKeyA));

            }
            catch (Exception ex)
            {
                await OnErrorWithTokenAsync(ErrorProtocol, SshException.GetMessage(ex), token).ConfigureAwait(false);
            }

            // Sign argument 1 makes the secret bytes read as a non-negative number.
            ExchangeHash2 = new BigNumber(1, hash);
            // The local reference to the raw secret is dropped once it has been stored.
            hash = null;
        }

		private async Task OnStatusAsync(string status, CancellationToken token)
		{
			if (logSink != null)
			{
				await logSink.FireSSHStatus(status, token).ConfigureAwait(false);
			}
		}

        private async Task OnServerAuthenticationAsync(byte[] hostKey, string algorithm, string fingerprint, string host, string username, string comment, bool[] flags)
		{
			if (logSink != null)
			{
				await logSink.FireSSHServerAuthentication(hostKey, algorithm, fingerprint, host, username, comment, flags, GetCancellationToken()).ConfigureAwait(false);
			}
		}
	}
}

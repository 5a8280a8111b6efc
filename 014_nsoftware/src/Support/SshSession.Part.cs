using System;

namespace AeadCiphers
{
	/// <summary>
	/// Key-exchange values and settings of SshSession under the names the client and server
	/// sessions use. The ephemeral and hybrid values are the ones the exchange hash reads
	/// (ClientEcdhPublic/ServerEcdhPublic, KemClientPublic/KemServerPublic/KemSharedSecret), so
	/// the names below are views of those fields, not copies.
	/// </summary>
	internal abstract partial class SshSession
	{
		/// <summary>The ML-KEM key pair of this exchange and the ML-KEM secret it decapsulated.</summary>
		protected internal byte[] MlKemPrivateKey = EmptyBytes.Empty;
		protected internal byte[] MlKemPublicKey = EmptyBytes.Empty;
		protected internal byte[] MlKemSharedSecret = EmptyBytes.Empty;
		/// <summary>The ML-KEM secret on the server side.</summary>
		protected internal byte[] ServerMlKemSharedSecret = EmptyBytes.Empty;

		protected internal byte[] ClientEphemeralKey { get { return ClientEcdhPublic; } set { ClientEcdhPublic = value; } }
		protected internal byte[] ServerEphemeralKey { get { return ServerEcdhPublic; } set { ServerEcdhPublic = value; } }
		protected internal byte[] ClientHybridPublic { get { return KemClientPublic; } set { KemClientPublic = value; } }
		protected internal byte[] ServerHybridReply { get { return KemServerPublic; } set { KemServerPublic = value; } }
		protected internal byte[] HybridSharedSecret { get { return KemSharedSecret; } set { KemSharedSecret = value; } }

		/// <summary>The signature algorithms the server announced in its server-sig-algs extension.</summary>
		protected internal string ServerSigAlgs { get { return ServerSignatureAlgorithms ?? ""; } }

		private string connectionName = "";

		/// <summary>The SSH user name (used for Kerberos); the client session gives its user.</summary>
		protected internal virtual string GetSshUser() { return ""; }

		/// <summary>Reports a key-exchange failure: it ends the exchange with the given code.</summary>
		protected internal void FailKeyExchange(int code, string message)
		{
			throw new EngineException(code, message);
		}

		// Algorithm lists given as arrays (the server copies its lists onto each connection).
		public void SetCompressionAlgorithms(string[] list) { SetCompressionList(list); }
		public void SetEncryptionAlgorithms(string[] list) { SetCipherList(list); }
		public void SetKeyExchangeAlgorithms(string[] list) { SetKexList(list); }
		public void SetMacAlgorithms(string[] list) { SetMacList(list); }
		public void SetPublicKeyAlgorithms(string[] list) { SetPublicKeyList(list); }
		public void SetHostKeyAlgorithms(string[] list) { SetPublicKeyList(list); }

		/// <summary>A name for the connection (server name and connection id).</summary>
		public void SetConnectionName(string value) { connectionName = value ?? ""; }
		public string GetConnectionName() { return connectionName; }

		/// <summary>Handles events once (the engine's event pump).</summary>
		public void Process() { DoEvents(); }
	}

	/// <summary>
	/// Client-session settings under the names the session and its engines use.
	/// </summary>
	internal partial class SshClientSession
	{
		private string servicePrincipal = "";

		/// <summary>The Kerberos service principal; empty means "host/&lt;remote host&gt;@realm".</summary>
		public string GetServicePrincipal() { return servicePrincipal; }
		public void SetServicePrincipal(string value) { servicePrincipal = value ?? ""; }

		protected internal override string GetSshUser() { return GetUsername(); }

		/// <summary>Whether connecting also logs in (ConnectAndLogin).</summary>
		public void SetLoginOnConnect(bool value) { connectAndLogin = value; }

		private const byte MsgUserAuthRequest = 50;
		private const byte MsgUserAuthFailure = 51;
		private const byte MsgUserAuthSuccess = 52;
		private const byte MsgUserAuthInfoRequest = 60;
		private const byte MsgUserAuthInfoResponse = 61;

		/// <summary>
		/// User authentication (RFC 4252) for <paramref name="service"/>, after the key exchange:
		/// the "ssh-userauth" service is requested, an optional "none" request learns the
		/// server's methods, then the method of the auth mode is tried (amPassword 2, amPublicKey
		/// 3, amKeyboardInteractive 4; amMultiFactor 1 goes through the methods the server still
		/// asks for). Keyboard-interactive prompts are offered to the SSHKeyboardInteractive event
		/// with the password as the default answer. Success marks the session authenticated and
		/// starts delayed (zlib@openssh.com) compression.
		/// </summary>
		protected internal void AuthenticateUser(string service)
		{
			RequestService("ssh-userauth");
			string[] methods = null;
			if (useNone || authMode == AuthModeNone)
			{
				DataEventArgs reply = SendUserAuth(NewUserAuth(service, "none"));
				if (GetMessageType(reply) == MsgUserAuthSuccess)
				{
					CompleteAuthentication();
					return;
				}
				methods = BufferHelper.SplitList(reply.ReadString(), ",", true, true);
				if (authMode == AuthModeNone) throw AuthenticationFailed(methods);
			}
			for (int round = 0; round < 8; round++)
			{
				string method = ChooseMethod(methods);
				if (method == null) throw AuthenticationFailed(methods);
				LogInfo("Attempting \"" + method + "\" authentication for user \"" + GetUsername() + "\".");
				DataEventArgs reply;
				if (method == "password")
				{
					DataEventArgs request = NewUserAuth(service, "password");
					request.WriteBoolean(false);
					request.WriteString(GetPassword());
					reply = SendUserAuth(request);
					if (GetMessageType(reply) == MsgUserAuthInfoRequest)
						throw new EngineException(ErrorAuthentication, "Authentication failed: the server asks for a password change.");
				}
				else if (method == "keyboard-interactive")
				{
					reply = KeyboardInteractive(service);
				}
				else
				{
					reply = PublicKey(service);
				}
				if (GetMessageType(reply) == MsgUserAuthSuccess)
				{
					CompleteAuthentication();
					return;
				}
				string[] remaining = BufferHelper.SplitList(reply.ReadString(), ",", true, true);
				bool partial = reply.ReadBoolean();
				if (!partial || authMode != 1) throw AuthenticationFailed(remaining);
				methods = remaining;
			}
			throw AuthenticationFailed(methods);
		}

		/// <summary>The method to try next: the one of the auth mode, or for multi-factor the first the server asks for that this session can do.</summary>
		private string ChooseMethod(string[] serverMethods)
		{
			switch (authMode)
			{
				case 2: return "password";
				case 3: return "publickey";
				case 4: return "keyboard-interactive";
				case 1:
					if (serverMethods == null) return "password";
					foreach (string m in serverMethods)
					{
						if (m == "publickey" && GetHostKey() != null) return m;
						if (m == "password" || m == "keyboard-interactive") return m;
					}
					return null;
				default:
					throw new EngineException(ErrorUnsupported, "The authentication mode " + authMode + " is not supported.");
			}
		}

		private DataEventArgs NewUserAuth(string service, string method)
		{
			DataEventArgs request = NewPacket(MsgUserAuthRequest);
			request.WriteString(GetUsername());
			request.WriteString(service);
			request.WriteString(method);
			return request;
		}

		private DataEventArgs SendUserAuth(DataEventArgs request)
		{
			return SendAndWaitBytes(request, new byte[] { MsgUserAuthSuccess, MsgUserAuthFailure, MsgUserAuthInfoRequest });
		}

		private DataEventArgs KeyboardInteractive(string service)
		{
			DataEventArgs request = NewUserAuth(service, "keyboard-interactive");
			request.WriteString("");
			request.WriteString("");
			DataEventArgs reply = SendUserAuth(request);
			while (GetMessageType(reply) == MsgUserAuthInfoRequest)
			{
				string name = reply.ReadString();
				string instruction = reply.ReadString();
				reply.ReadString();
				int count = reply.ReadInt32();
				DataEventArgs answer = NewPacket(MsgUserAuthInfoResponse);
				answer.WriteInt(count);
				for (int i = 0; i < count; i++)
				{
					string prompt = reply.ReadString();
					bool echo = reply.ReadBoolean();
					string[] response = new string[] { GetPassword() };
					OnKeyboardInteractive(name, instruction, prompt, response, echo);
					answer.WriteString(response[0] ?? "");
				}
				reply = SendUserAuth(answer);
			}
			return reply;
		}

		/// <summary>Public-key authentication with the SSHCert key, signed over the session id.</summary>
		private DataEventArgs PublicKey(string service)
		{
			if (GetHostKey() == null) throw new EngineException(ErrorAuthentication, "Public key authentication needs SSHCert.");
			string algorithm = SelectSignatureAlgorithm();
			byte[] blob = GetPublicKeyBlob(GetHostKey());
			DataEventArgs signed = new DataEventArgs();
			signed.WriteBlob(FirstExchangeHash);
			signed.WriteByte(MsgUserAuthRequest);
			signed.WriteString(GetUsername());
			signed.WriteString(service);
			signed.WriteString("publickey");
			signed.WriteBoolean(true);
			signed.WriteString(algorithm);
			signed.WriteBlob(blob);
			DataEventArgs request = NewUserAuth(service, "publickey");
			request.WriteBoolean(true);
			request.WriteString(algorithm);
			request.WriteBlob(blob);
			SignData(request, signed.ToArray(), algorithm);
			return SendUserAuth(request);
		}

		private void CompleteAuthentication()
		{
			AuthenticationComplete = true;
			LogInfo("User authentication succeeded.");
			if ("zlib@openssh.com".Equals(ServerCompressionName)) EnableCompression();
		}

		private EngineException AuthenticationFailed(string[] methods)
		{
			string offered = methods == null ? "" : " The server accepts: " + string.Join(",", methods) + ".";
			return new EngineException(ErrorAuthentication, "Authentication failed for user \"" + GetUsername() + "\"." + offered);
		}
	}

	/// <summary>The policy on Diffie-Hellman group sizes above 4096 bits.</summary>
	internal static class LargeKeyPolicy
	{
		/// <summary>Groups are limited to 4096 bits in FIPS mode or when the limit is switched on.</summary>
		public static bool Restricted { get { return EmptyBytes.FipsMode || EmptyBytes.LimitDhGroupSize; } }
	}
}

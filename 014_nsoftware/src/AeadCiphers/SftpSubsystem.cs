/*
 * Runs an SSH server limited to the SFTP subsystem. Server-wide defaults (protocol version, root
 * directory, line ending) live here and are handed to each new SftpSessionHandler by
 * CreateConnection. Per-connection settings are reached through ConfigureSetting, which uses the
 * connection id as its target. The SSH callbacks accept only the ssh-userauth service, session
 * channels and the sftp subsystem request. Each Fire method forwards to the IProtocolServer sink
 * when one is assigned and does nothing otherwise, so output arrays keep whatever the caller
 * preset.
 */
using System;

using System.Runtime;




using AeadCiphers;

namespace AeadCiphers
{
	internal class SftpSubsystem : SshServer
	{
		/// <summary>
		/// ErrorRootDirectory is what SetActive throws for an invalid RootDirectory.
		/// </summary>
		public const int ErrorInvalidSettings = 2000;
		public const int ErrorRootDirectory = 2001;
		public const int ErrorCommand = 2002;
		public const int ErrorUnsupported = 2003;

		private bool _unixStyleDateFormat;

		/// <summary>
		/// Event sink. It stays null when neither the owner nor AssignEvents supplies an
		/// IProtocolServer, and then every Fire and On forwarder does nothing.
		/// </summary>
		private IProtocolServer _events;
		
		private int _protocolVersion = ProtocolVersions.Version3;
		private String _rootDirectory = "";
		/// <summary>
		/// Overwritten with DefaultServerEol by ResetDefaults in the constructor.
		/// </summary>
		private String _serverEol = "\r\n";
	
		public SftpSubsystem(object owner, object context) :
			base(owner, context)
		{
			if (owner is IProtocolServer)
			{
				_events = (IProtocolServer)owner;
			}

			ResetDefaults();
		}

		/// <summary>
		/// Called from the constructor and from ResetServer. _unixStyleDateFormat is not reset
		/// here, so it keeps its value across ResetServer.
		/// </summary>
		private void ResetDefaults()
		{
			_protocolVersion = ProtocolVersions.Version3;
			_rootDirectory = "";
			_serverEol = DefaultServerEol;

			SetReceiveWindowSize(DefaultWindowSize);
			SetSendWindowSize(DefaultWindowSize);
            SetIncreaseBufFast(true);
		}

		/// <summary>
		/// Switching to the current state returns early. Only activation checks the root: a
		/// non-empty path that is not an existing directory throws ErrorRootDirectory before the
		/// base class runs, while an empty root skips the check.
		/// </summary>
		public override void SetActive(bool active)
		{
			if (active == GetActive()) { return; }
			if (active && _rootDirectory != null && _rootDirectory.Length > 0 && !ProtocolHelpers.IsExistingDirectory(_rootDirectory))
			{
				throw new EngineException(ErrorRootDirectory, "The path specified by RootDirectory is not valid: (" + _rootDirectory + ").");
			}
			base.SetActive(active);
		}

		/// <summary>
		/// An object that does not implement IProtocolServer is ignored, and the previous sink
		/// stays in place.
		/// </summary>
		public override void AssignEvents(Object events)
		{
			if (events is IProtocolServer)
			{
				_events = (IProtocolServer)events;
			}
		}

        public SftpSessionHandler GetSession(String connectionId)
		{
			return (SftpSessionHandler)GetConnection(connectionId);
		}
		public int GetProtocolVersion()
		{
			return _protocolVersion;
		}
		/// <summary>
		/// Clamps to the range 1 to 6: 0 or -2 become 1, and 9 becomes 6.
		/// </summary>
		public void SetProtocolVersion(int version)
		{
			if (version <= 0) { version = ProtocolVersions.Version1; }
			else
			if (version > ProtocolVersions.Version6) { version = ProtocolVersions.Version6; }

			_protocolVersion = version;
		}
		public String GetServerEol()
		{
			return _serverEol;
		}
		public void SetServerEol(String eol)
		{
			_serverEol = eol;
		}
		public String GetRootDirectory()
		{
			return _rootDirectory;
		}
		/// <summary>
		/// This server-level root is passed to sessions only in CreateConnection, so a change
		/// affects connections created afterwards. The RootDirectory configuration key instead sets
		/// one session's root.
		/// </summary>
		public void SetRootDirectory(String path)
		{
			if (path == null) { path = ""; }

			_rootDirectory = path;
		}
		public bool IsUnixStyleDateFormat()
		{
			return _unixStyleDateFormat;
		}
		/// <summary>
		/// When no session matches connectionId, nothing happens.
		/// </summary>
		public void SetUserKeys(String connectionId, String[] keys)
		{
            SftpSessionHandler session = (SftpSessionHandler)GetConnection(connectionId);
			if (session != null)
			{
				session.SetNameFilters(keys);
			}
		}
		public override void ResetServer()
		{
			base.ResetServer();
			ResetDefaults();
		}
		/// <summary>
		/// Dispatches on the setting name. A query returns the current value as text, with bools as
		/// "True" or "False", and a set returns an empty string. Per-connection names use
		/// args.GetTarget() as the connection id; when no session matches, both query and set
		/// return "". Names not handled here go to the base class.
		/// </summary>
		protected internal override String ConfigureSetting(ConfigArgs args)
		{
			if (args.IsName("ProtocolVersion"))
			{
				if (args.IsQuery()) { return GetProtocolVersion().ToString() ?? ""; }
				SetProtocolVersion(args.GetIntValue());
			}
			else if (args.IsName("ServerEOL"))
			{
				if (args.IsQuery()) { return GetServerEol() ?? ""; }
				SetServerEol(args.GetValue());
			}
			else if (args.IsName("LongName"))
			{
				String connectionId = args.GetTarget();
				
				SftpSessionHandler session = GetSession(connectionId);
		
				if (session != null)
				{
					if (args.IsQuery()) { return session.GetCurrentEntryName(); }
					session.SetCurrentEntryName(args.GetValue());
				}
			}
			else if (args.IsName("DirListBufferSize"))
			{
				String connectionId = args.GetTarget();
				
				SftpSessionHandler session = GetSession(connectionId);

				if (session != null)
				{
					if (args.IsQuery()) { return session.GetMaxBatchSize().ToString() ?? ""; }
					session.SetMaxBatchSize(args.GetIntValue());
				}
			}
			else if (args.IsName("SFTPErrorMessage") || args.IsName("StatusDescription"))
			{
				// Both names address the same session status detail.
				String connectionId = args.GetTarget();

                SftpSessionHandler session = GetSession(connectionId);
		
				if (session != null)
				{
					if (args.IsQuery()) { return session.GetStatusDetail(); }
					session.SetStatusDetail(args.GetValue());
				}
			}
			else if (args.IsName("RestrictUserToHomeDir"))
			{
				String connectionId = args.GetTarget();

                SftpSessionHandler session = GetSession(connectionId);
		
				if (session != null)
				{
					if (args.IsQuery()) { return session.GetRestrictToHomeDir().ToString() ?? ""; }
					session.SetRestrictToHomeDir(args.GetBoolValue());
				}
			}
			else if (args.IsName("RootDirectory") || args.IsName("UserRootDirectory"))
			{
				// Both names address the targeted session's working root, not _rootDirectory.
				String connectionId = args.GetTarget();

                SftpSessionHandler session = GetSession(connectionId);
		
				if (session != null)
				{
					if (args.IsQuery()) { return session.GetWorkingRoot(); }
					session.SetWorkingRoot(args.GetValue());
				}
			}
			else if (args.IsName("ResolveOwnerAndGroup"))
			{
				// This name reads and writes the session's FollowLinks setting.
				String connectionId = args.GetTarget();

                SftpSessionHandler session = GetSession(connectionId);
		
				if (session != null)
				{
					if (args.IsQuery()) { return session.GetFollowLinks().ToString() ?? ""; }
					session.SetFollowLinks(args.GetBoolValue());
				}
			}
			else if (args.IsName("UnixStyleDateFormat"))
			{
				// Server-wide setting, so no target is needed.
				if (args.IsQuery()) { return _unixStyleDateFormat.ToString() ?? ""; }
				_unixStyleDateFormat = args.GetBoolValue();
			}
			else
			{
				return base.ConfigureSetting(args);
			}
			return "";
		}
		/// <summary>
		/// Builds the session for an accepted socket and passes the server's current settings to
		/// it. When GetPublicKeyAlgorithms returns an empty list, EngineException 1005 is thrown
		/// and no session is returned.
		/// </summary>
		protected internal override ConnectionBase CreateConnection(System.Net.Sockets.Socket socket, String connectionId)
		{
            SftpSessionHandler session = new SftpSessionHandler(this, socket, connectionId);

            session.SetHostKeyList(GetAltCertificates());
            session.SetCompressionAlgorithms(GetCompressionAlgorithms());
            session.SetEncryptionAlgorithms(GetEncryptionAlgorithms());
            session.SetKeyExchangeAlgorithms(GetKeyExchangeAlgorithms());
            session.SetMacAlgorithms(GetMacAlgorithms());
            String[] algorithms = GetPublicKeyAlgorithms();
            if (algorithms.Length == 0) {
                throw new EngineException(1005, "The specified certificate does not support any configured SSHPublicKeyAlgorithms.");
            }
            session.SetPublicKeyAlgorithms(algorithms);
            session.SetSignatureAlgorithms(GetPubKeyAuthSigAlgorithmsString());
            session.SetValidateHostKeys(GetSendExtInfoCReply());
            session.SetRemoteVersionString(GetServerSshVersion());
            // The session's maximum version is the clamped ProtocolVersion setting.
            session.SetMaxVersion(GetProtocolVersion());
            session.SetWorkingRoot(GetRootDirectory());
            session.SetLogDebug(GetLogDebug());
            session.SetLogLevel(GetLogLevel());
            session.SetAuthMethods(GetAuthMethods());
            session.SetKeyRenegotiationThreshold(GetKeyRenegotiationThreshold());
            session.SetMaxAuthAttempts(GetMaxAuthAttempts());
            session.SetKeepAliveInterval(GetKeepAliveInterval());
            session.SetKeepAliveCountMax(GetKeepAliveCountMax());
            session.SetMaxPacketSize(GetMaxPacketSize());
            session.SetIgnoreInvalid(GetFireAuthRequestAfterSig());
            session.SetForwardingAllowed(GetIncreaseBufFast());
            session.SetStrictKexMode(GetUseStrictKeyExchange());
            session.SetMaskPublicKeys(GetMaskPublicKeys());

            return session;
        }

        /// <summary>
        /// When active connections reach the MaxStartups limit (10 of 10, say), the request is
        /// logged and accept[0] is set to false. The ConnectionRequest event still fires afterwards
        /// with that array and can overwrite the value.
        /// </summary>
        protected internal override void OnConnectionRequest(String address, int port, bool[] accept)
        {
            if (CountActiveConnections() >= GetMaxStartupsConnections())
            {
                LogInfo("-1", "MaxStartups throttling, drop connection from [" + address + "]:" + port + " past MaxStartups");
                accept[0] = false;
            }

            if (_events != null)
            {
                _events.FireConnectionRequest(address, port, accept);
            }
        }
		protected internal override void OnError(String connectionId, int errorCode, String description)
		{
			if (_events != null)
			{
				_events.FireError(connectionId, errorCode, description);
			}
		}
		/// <summary>
		/// The channel is closed as soon as the client signals end of input, after the base class
		/// has handled the EOF.
		/// </summary>
		public override void OnChannelEof(String connectionId, String channelId)
		{
			base.OnChannelEof(connectionId, channelId);
			CloseChannel(channelId);
		}
		/// <summary>
		/// The session is looked up before the event fires. homeDir starts as an empty string; when
		/// the handler accepts, whatever it put there becomes the session's current directory, and
		/// the user name is stored through SetLastRequestedPath.
		/// </summary>
		public override void OnUserAuthRequest(String connectionId, String user, String service, String authMethod, String authParam, bool[] accept, bool[] partialSuccess, String[] availableMethods, String keyAlgorithm)
		{
            SftpSessionHandler session = (SftpSessionHandler) GetConnections()[connectionId];
            String[] homeDir = { "" };
			FireUserAuthRequest(connectionId, user, service, authMethod, authParam, accept, partialSuccess, availableMethods, homeDir, keyAlgorithm);
			if (accept[0])
			{
                session.SetCurrentDirectory(homeDir[0]);
				session.SetLastRequestedPath(user);
			}
		}
		public virtual void FireUserAuthRequest(String connectionId, String user, String service, String authMethod, String authParam, bool[] accept, bool[] partialSuccess, String[] availableMethods, String[] homeDir, String keyAlgorithm)
		{
			if (_events != null)
			{
					_events.FireSSHUserAuthRequest(connectionId, user, service, authMethod, authParam, accept, partialSuccess, availableMethods, homeDir, keyAlgorithm);
			}
		}
		/// <summary>
		/// Only channels of type "session", in any letter case, are accepted.
		/// </summary>
		public override void OnChannelOpenRequest(String connectionId, String channelId, String service, byte[] parameters, bool[] accept)
		{
			LogStatus(connectionId, "Received open channel request for " + service + " service.");
			if (BufferHelper.EqualsIgnoreCase(service, "session"))
			{
				accept[0] = true;
				return;
			}
			accept[0] = false;
		}
		public override void OnChannelDataIn(String connectionId, String channelId, byte[] data)
		{
			base.OnChannelDataIn(connectionId, channelId, data);
		}
		/// <summary>
		/// For subsystem requests, the data is parsed by skipping a byte, an int32, a string and a
		/// boolean, then reading the subsystem name. A case-insensitive "sftp" succeeds and records
		/// channelId through SetChrootPath, but only if the session has no chroot path yet. Any
		/// other request type or subsystem name is logged and refused.
		/// </summary>
		public override void OnChannelRequest(String connectionId, String channelId, String requestType, byte[] requestData, bool[] success)
		{
			
			if (BufferHelper.EqualsIgnoreCase(requestType, "subsystem"))
			{
				DataEventArgs packet = new DataEventArgs(requestData);
				
				packet.ReadByte();
				packet.ReadInt32();
				packet.ReadString();
				packet.ReadBoolean();
				String subsystem = packet.ReadString();

				SftpSessionHandler session = GetSession(connectionId);
				
				LogStatus(connectionId, "Received channel request for subsystem " + subsystem + ".");
				if (BufferHelper.EqualsIgnoreCase(subsystem, "sftp"))
				{
					if (session.GetChrootPath().Length == 0)
					{
						session.SetChrootPath(channelId);
					}
					success[0] = true;
					return;
				}
			}
			LogStatus(connectionId, "Received channel request for " + requestType + " .");
			success[0] = false;
		}
		public override void OnChannelRequested(String connectionId, String channelId, String requestType, byte[] requestData)
		{
			base.OnChannelRequested(connectionId, channelId, requestType, requestData);
		}
		/// <summary>
		/// Only the ssh-userauth service is accepted; any other service name is refused.
		/// </summary>
		public override void OnServiceRequest(String connectionId, String service, bool[] accept)
		{
			LogStatus(connectionId, "Received request for service " + service + ".");
			if (BufferHelper.EqualsIgnoreCase(service, "ssh-userauth"))
			{
				accept[0] = true;
				return;
			}
			accept[0] = false;
		}
		/// <summary>
		/// Reports each message twice: as a Status event and as a level-1 Log entry of InfoLogType.
		/// </summary>
		public void LogStatus(String connectionId, String message)
		{
			OnStatus(connectionId, message);
			OnLog(connectionId, 1, message, InfoLogType);
		}
		public override void OnStatus(String connectionId, String message)
		{
			if (_events != null)
			{
				_events.FireSSHStatus(connectionId, message);
			}
		}
		public override void OnLog(String connectionId, int logLevel, String message, String logType)
		{
			if (_events != null)
			{
				_events.FireLog(connectionId, logLevel, message, logType);
			}
		}
		public override void OnChannelClosed(String connectionId, SshChannel channel)
		{
			base.OnChannelClosed(connectionId, channel);
			CheckConnections(false, false);
		}
		public override void OnConnected(String connectionId, int statusCode, String description, int[] certStoreType, String[] certStore, String[] certPassword, String[] certSubject)
		{
			base.OnConnected(connectionId, statusCode, description, certStoreType, certStore, certPassword, certSubject);
			if (_events != null)
			{
				_events.FireConnected(connectionId, statusCode, description, certStoreType, certStore, certPassword, certSubject);
			}
		}
		protected internal override void OnDisconnected(String connectionId, int statusCode, String description)
		{
			base.OnDisconnected(connectionId, statusCode, description);
			if (_events != null)
			{
				_events.FireDisconnected(connectionId, statusCode, description);
			}
		}
		/// <summary>
		/// realPath and statusCode are one-element out arrays; with no sink they stay as the caller
		/// set them.
		/// </summary>
		public virtual void FireResolvePath(String connectionId, String user, String path, int operation, String[] realPath, int[] statusCode)
		{
			if (_events != null)
			{
				_events.FireResolvePath(connectionId, user, path, operation, realPath, statusCode);
			}
		}
		public virtual void FireDirList(String connectionId, String user, String path, bool beforeExec, int[] statusCode)
		{
			if (_events != null)
			{
				_events.FireDirList(connectionId, user, path, beforeExec, statusCode);
			}
		}
		public virtual void FireFileClose(String connectionId, String user, String path, String handle, int[] statusCode)
		{
			if (_events != null)
			{
				_events.FireFileClose(connectionId, user, path, handle, statusCode);
			}
		}
		/// <summary>
		/// Each attribute goes to the handler in a one-element array so the handler can replace it,
		/// and the extended fields travel as one string from SerializeAttributes. Values are copied
		/// back, and the string parsed with ParseAttributes, only when the handler leaves
		/// statusCode[0] at 0; any other status leaves attributes unchanged.
		/// </summary>
		public virtual void FireGetAttributes(String connectionId, String user, String path, int flags, SftpAttributes attributes, int[] statusCode)
		{
			if (_events != null)
			{
				int[] fileType = { attributes.GetVersion() };
				long[] size = { attributes.GetSize() };
				String[] owner = { attributes.GetOwnerName() };
				String[] group = { attributes.GetGroupName() };
				int[] permissions = { attributes.GetPermissions() };
				long[] accessTime = { attributes.GetAccessTime() };
				long[] modifyTime = { attributes.GetModifyTime() };
				long[] createTime = { attributes.GetCreateTime() };
				int[] userId = { attributes.GetUserId() };
				int[] groupId = { attributes.GetGroupId() };
				String[] extended = { ProtocolHelpers.SerializeAttributes(attributes) };
				_events.FireGetAttributes(connectionId, user, path, flags, fileType, size, owner, group, permissions, accessTime, modifyTime, createTime, userId, groupId, extended, statusCode);
				if (statusCode[0] == 0)
				{
					attributes.SetVersion(fileType[0]);
					attributes.SetSize(size[0]);
					attributes.SetOwnerName(owner[0]);
					attributes.SetGroupName(group[0]);
					attributes.SetPermissions(permissions[0]);
					attributes.SetAccessTime(accessTime[0]);
					attributes.SetModifyTime(modifyTime[0]);
					attributes.SetCreateTime(createTime[0]);
					attributes.SetUserId(userId[0]);
					attributes.SetGroupId(groupId[0]);
					ProtocolHelpers.ParseAttributes(attributes, extended[0]);
				}
			}
		}
		/// <summary>
		/// Attributes are passed as plain values, so handler changes to them are not copied back;
		/// only statusCode carries a result.
		/// </summary>
		public virtual void FireDirCreate(String connectionId, String user, String path, SftpAttributes attributes, bool beforeExec, int[] statusCode)
		{
			if (_events != null)
			{
				_events.FireDirCreate(connectionId, user, path, attributes.GetVersion(), attributes.GetSize(), attributes.GetOwnerName(), attributes.GetGroupName(), attributes.GetPermissions(), attributes.GetAccessTime(), attributes.GetModifyTime(), attributes.GetCreateTime(), attributes.GetUserId(), attributes.GetGroupId(), ProtocolHelpers.SerializeAttributes(attributes), beforeExec, statusCode);
			}
		}
		public void FireDirRemove(String connectionId, String user, String path, bool beforeExec, int[] statusCode)
		{
			if (_events != null)
			{
				_events.FireDirRemove(connectionId, user, path, beforeExec, statusCode);
			}
		}
		/// <summary>
		/// As in FireDirCreate, only statusCode carries a result back.
		/// </summary>
		public virtual void FireSetAttributes(String connectionId, String user, String path, SftpAttributes attributes, bool beforeExec, int[] statusCode)
		{
			if (_events != null)
			{
				_events.FireSetAttributes(connectionId, user, path, attributes.GetVersion(), attributes.GetSize(), attributes.GetOwnerName(), attributes.GetGroupName(), attributes.GetPermissions(), attributes.GetAccessTime(), attributes.GetModifyTime(), attributes.GetCreateTime(), attributes.GetUserId(), attributes.GetGroupId(), ProtocolHelpers.SerializeAttributes(attributes), beforeExec, statusCode);
			}
		}
		/// <summary>
		/// Attributes go out as plain values; the handler's results come back only through
		/// handle[0] and statusCode[0].
		/// </summary>
		public virtual void FireFileOpen(String connectionId, String user, String path, int desiredAccess, int flags, SftpAttributes attributes, String[] handle, bool beforeExec, int[] statusCode)
		{
			if (_events != null)
			{
				_events.FireFileOpen(connectionId, user, path, desiredAccess, flags, attributes.GetVersion(), attributes.GetSize(), attributes.GetOwnerName(), attributes.GetGroupName(), attributes.GetPermissions(), attributes.GetAccessTime(), attributes.GetModifyTime(), attributes.GetCreateTime(), attributes.GetUserId(), attributes.GetGroupId(), ProtocolHelpers.SerializeAttributes(attributes), handle, beforeExec, statusCode);
			}
		}
		public void FireFileRead(String connectionId, String user, String handle, long offset, int length, int[] statusCode)
		{
			if (_events != null)
			{
				_events.FireFileRead(connectionId, user, handle, offset, length, statusCode);
			}
		}
		public void FireFileWrite(String connectionId, String user, String handle, long offset, bool beforeExec, int[] statusCode)
		{
			if (_events != null)
			{
				_events.FireFileWrite(connectionId, user, handle, offset, beforeExec, statusCode);
			}
		}
		public void FireFileRename(String connectionId, String user, String path, String newPath, int flags, bool beforeExec, int[] statusCode)
		{
			if (_events != null)
			{
				_events.FireFileRename(connectionId, user, path, newPath, flags, beforeExec, statusCode);
			}
		}
		public void FireFileRemove(String connectionId, String user, String path, bool beforeExec, int[] statusCode)
		{
			if (_events != null)
			{
				_events.FireFileRemove(connectionId, user, path, beforeExec, statusCode);
			}
		}
	}
}

/*
 * Exposes an SSH reverse-tunnel engine session as a designer-friendly .NET component. Properties
 * and action methods forward to one SshTunnelSession, and the public Fire methods turn engine
 * callbacks into .NET events. The constructor builds the session, seeds its defaults, and then
 * licenses the component: a supplied runtime key is checked by RTKCheck, otherwise LicenseManager
 * validates it. Action methods call RTKCheck before touching the session and rethrow session
 * EngineExceptions as RaldaRixException. Exceptions from event handlers are caught, reported
 * through OnError and recorded on the session, and values a handler may change travel in
 * one-element arrays that are copied back after the handler runs.
 */
using System;
using System.ComponentModel;
using System.Threading;
using AeadCiphers;

namespace nsoftware.RaldaRix
{
	/// <summary>
	/// OnSSHStatus is the event a designer opens by default, and the LicenseProvider attribute
	/// tells LicenseManager.Validate which provider checks this type.
	/// </summary>
	[DefaultEvent("OnSSHStatus")]
	[LicenseProvider(typeof(SSHReverseTunnelExtraValues))]
	public class SSHReverseTunnel : Component, ITunnelComponent, IRuntimeLicensed
	{
		/// <summary>
		/// Engine session holding all connection state; it is built with a reference to this
		/// component and the shared lock object, and it is used by every property, action method
		/// and Fire method.
		/// </summary>
		private SshTunnelSession obj;
		/// <summary>
		/// Lock object created before the session and passed to the session's constructor; this
		/// class does not read it again.
		/// </summary>
		private object syncObj;
		/// <summary>
		/// Runtime license key. It stays null until it is passed to the constructor, assigned
		/// through RuntimeLicense, or derived by the RuntimeLicense getter.
		/// </summary>
		private string rtk;
		/// <summary>
		/// Becomes true only after CheckRuntimeKey returns, so a passed check is not repeated; if
		/// the check throws, the flag stays false.
		/// </summary>
		private bool rtk_pass;
		/// <summary>
		/// License from LicenseManager.Validate. It stays null when the constructor received a
		/// runtime key, and MyDispose releases it.
		/// </summary>
		private License lob;

		/// <summary>
		/// The three shorter constructors chain to the (container, rtk) constructor with null for
		/// the missing arguments, so all setup happens in one place.
		/// </summary>
		public SSHReverseTunnel() : this((IContainer)null, (string)null)
		{
		}

		public SSHReverseTunnel(string rtk) : this((IContainer)null, rtk)
		{
		}

		public SSHReverseTunnel(IContainer container) : this(container, (string)null)
		{
		}

		/// <summary>
		/// Runs in a fixed order: join the container, build and seed the session, then license. A
		/// non-null rtk is checked at once and returns early; otherwise LicenseManager validates
		/// the type and keeps the result in lob.
		/// </summary>
		public SSHReverseTunnel(IContainer container, string rtk)
		{
			// A null container is allowed; the component is then not added to any container and is
			// disposed only when its owner disposes it.
			if (container != null)
			{
				container.Add(this);
			}
			// An EngineException from any setter in this block is swallowed, so construction
			// continues with only the defaults applied before the failing call.
			try
			{
				// The lock object must exist before the session because the session receives it in
				// its constructor.
				syncObj = new object();
				obj = new SshTunnelSession(this, syncObj);
				obj.SetProductName("RaldaRix");
				obj.SetBuildNumber("9786");
				// These seeded values (LocalPort 0, the compression and cipher lists, empty
				// password and username, Timeout 60) match the DefaultValue attributes on the
				// related properties, so a designer treats a fresh component as unchanged.
				obj.SetLocalPort(0);
				obj.SetAuthMode(2);
				obj.SetCompressionAlgorithms("none,zlib");
				obj.SetCipherAlgorithms("aes256-ctr,aes192-ctr,aes128-ctr,3des-ctr,aes256-gcm@openssh.com,aes128-gcm@openssh.com,chacha20-poly1305@openssh.com");
				obj.SetRemoteVersion2("");
				obj.SetPassword("");
				obj.SetMaxChannelCountInternal(22);
				obj.SetUsername("");
				obj.SetTimeout(60);
			}
			catch (EngineException)
			{
			}
			// An empty-string key is still non-null and also takes this branch, which skips
			// LicenseManager and leaves lob null.
			if (rtk != null)
			{
				this.rtk = rtk;
				RTKCheck();
				return;
			}
			// LicenseManager.Validate throws LicenseException when the provider rejects the type,
			// so construction fails here in that case.
			lob = LicenseManager.Validate(typeof(SSHReverseTunnel), this);
		}

		[ParenthesizePropertyName(true)]
		[Editor("nsoftware.RaldaRix.AboutSSHReverseTunnelTypeEditor, nsoftware.RaldaRix.Design, Version=26.0.0.0, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf", "System.Drawing.Design.UITypeEditor, System.Drawing, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
		[Description("Information about the component. Click to visit the product web page.")]
		[DefaultValue("RaldaRix 2026 - www.component-vendor.example")]
		public string About
		{
			// The getter always returns the same text and the setter discards what it is given;
			// the property exists so the designer can show the About editor.
			get { return "RaldaRix 2026 [Build 9786]"; }
			set { }
		}

		[DefaultValue("")]
		[Category("SSHReverseTunnel")]
		[Description("Runtime license key (derived automatically from the development license).")]
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public string RuntimeLicense
		{
			get
			{
				// A cached non-empty key is returned as is; an empty string falls through to
				// derivation, just as null does.
				if (rtk != null && rtk.Length > 0)
				{
					return rtk;
				}
				try
				{
					// The helper fills errorCode, but the value is not inspected. Any exception is
					// swallowed, so reading this property does not throw.
					int errorCode = 0;
					rtk = RuntimeLicenseHelper.GetRuntimeKey(19, typeof(SSHReverseTunnel), ref errorCode);
				}
				catch (Exception)
				{
				}
				// When derivation yields null, the caller gets "" while rtk stays null, so the
				// next read tries to derive the key again.
				return rtk ?? "";
			}
			set
			{
				// Null and empty values are ignored, so assigning "" cannot clear a key that is
				// already stored.
				if (value != null && value.Length > 0)
				{
					rtk = value;
				}
				// "-" clears the key: the branch above first stores "-", then this line replaces
				// it with null, so the next read of the getter derives a key again.
				if (value == "-")
				{
					rtk = null;
				}
			}
		}

		/// <summary>
		/// Called first by each action method, and by the constructor when a key is supplied. The
		/// key is read at check time, and after a pass a later change through RuntimeLicense does
		/// not cause another check.
		/// </summary>
		private void RTKCheck()
		{
			if (!rtk_pass)
			{
				// If this throws, rtk_pass is never set and the same check runs again on the next
				// action call.
				RuntimeLicenseHelper.CheckRuntimeKey(19, typeof(SSHReverseTunnel), rtk);
				rtk_pass = true;
			}
		}

		private void MyDispose()
		{
			// The license is disposed and nulled before the session is disposed; because lob is
			// null afterwards, a second call skips it.
			if (lob != null)
			{
				lob.Dispose();
				lob = null;
			}
			if (obj != null)
			{
				obj.Dispose();
			}
		}

		protected override void Dispose(bool disposing)
		{
			try
			{
				// Putting MyDispose inside try with base.Dispose in finally means
				// Component.Dispose still runs, which removes the component from its container,
				// even if disposing the session throws.
				MyDispose();
			}
			finally
			{
				base.Dispose(disposing);
			}
		}

		[Description("Fired immediately after a connection completes (or fails).")]
		public event OnConnectedHandler OnConnected;

		/// <summary>
		/// Each Fire method works the same way. It builds event args only when a handler is
		/// attached, copies the session charset and the engine's values into them, and calls the
		/// handlers. A handler exception is wrapped as EngineException code -1 with the handler's
		/// message, sent to OnError through ReportEventError, and recorded on the session, so it
		/// does not reach the caller.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireConnected(int statusCode, string description)
		{
			if (OnConnected != null)
			{
				SSHReverseTunnelConnectedEventArgs e = new SSHReverseTunnelConnectedEventArgs();
				e.Charset = obj.GetCharset();
				e._StatusCode = statusCode;
				e._Description = description;
				try
				{
					OnConnected(this, e);
				}
				catch (Exception ex)
				{
					// Code -1 and the event name in the message let an OnError handler tell a
					// failed event handler apart from errors that come from the session itself.
					EngineException error = new EngineException(ex, -1, "An unhandled error occurred in the Connected event handler: " + ex.Message);
					ReportEventError(error);
					obj.RecordEventError(error);
				}
			}
		}

		[Description("Fired to indicate changes in the connection state.")]
		public event OnConnectionStatusHandler OnConnectionStatus;

		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireConnectionStatus(string connectionEvent, int statusCode, string description)
		{
			if (OnConnectionStatus != null)
			{
				SSHReverseTunnelConnectionStatusEventArgs e = new SSHReverseTunnelConnectionStatusEventArgs();
				e.Charset = obj.GetCharset();
				e._ConnectionEvent = connectionEvent;
				e._StatusCode = statusCode;
				e._Description = description;
				try
				{
					OnConnectionStatus(this, e);
				}
				catch (Exception ex)
				{
					EngineException error = new EngineException(ex, -1, "An unhandled error occurred in the ConnectionStatus event handler: " + ex.Message);
					ReportEventError(error);
					obj.RecordEventError(error);
				}
			}
		}

		[Description("Fired when a connection is closed.")]
		public event OnDisconnectedHandler OnDisconnected;

		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireDisconnected(int statusCode, string description)
		{
			if (OnDisconnected != null)
			{
				SSHReverseTunnelDisconnectedEventArgs e = new SSHReverseTunnelDisconnectedEventArgs();
				e.Charset = obj.GetCharset();
				e._StatusCode = statusCode;
				e._Description = description;
				try
				{
					OnDisconnected(this, e);
				}
				catch (Exception ex)
				{
					EngineException error = new EngineException(ex, -1, "An unhandled error occurred in the Disconnected event handler: " + ex.Message);
					ReportEventError(error);
					obj.RecordEventError(error);
				}
			}
		}

		[Description("Fired when information is available about errors during data delivery.")]
		public event OnErrorHandler OnError;

		/// <summary>
		/// Unlike the other Fire methods, a handler exception here is only recorded on the session.
		/// Passing it to ReportEventError would call the same OnError handler that just failed.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireError(int errorCode, string description)
		{
			if (OnError != null)
			{
				SSHReverseTunnelErrorEventArgs e = new SSHReverseTunnelErrorEventArgs();
				e.Charset = obj.GetCharset();
				e._ErrorCode = errorCode;
				e._Description = description;
				try
				{
					OnError(this, e);
				}
				catch (Exception ex)
				{
					EngineException error = new EngineException(ex, -1, "An unhandled error occurred in the Error event handler: " + ex.Message);
					obj.RecordEventError(error);
				}
			}
		}

		[Description("Fired once for each log message.")]
		public event OnLogHandler OnLog;

		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireLog(int logLevel, string message, string logType)
		{
			if (OnLog != null)
			{
				SSHReverseTunnelLogEventArgs e = new SSHReverseTunnelLogEventArgs();
				e.Charset = obj.GetCharset();
				e._LogLevel = logLevel;
				e._Message = message;
				e._LogType = logType;
				try
				{
					OnLog(this, e);
				}
				catch (Exception ex)
				{
					EngineException error = new EngineException(ex, -1, "An unhandled error occurred in the Log event handler: " + ex.Message);
					ReportEventError(error);
					obj.RecordEventError(error);
				}
			}
		}

		[Description("Fired when attempting to reconnect.")]
		public event OnReconnectAttemptHandler OnReconnectAttempt;

		/// <summary>
		/// cancel is a one-element array used as an in/out value. cancel[0] seeds e._Cancel, and
		/// whatever the handler leaves there is copied back for the caller to read.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireReconnectAttempt(string host, int port, int retryCount, int retriesRemaining, int maxRetryCount, int retryInterval, int retryType, int remoteListeningPort, bool[] cancel)
		{
			if (OnReconnectAttempt != null)
			{
				SSHReverseTunnelReconnectAttemptEventArgs e = new SSHReverseTunnelReconnectAttemptEventArgs();
				e.Charset = obj.GetCharset();
				e._Host = host;
				e._Port = port;
				e._RetryCount = retryCount;
				e._RetriesRemaining = retriesRemaining;
				e._MaxRetryCount = maxRetryCount;
				e._RetryInterval = retryInterval;
				e._RetryType = retryType;
				e._RemoteListeningPort = remoteListeningPort;
				e._Cancel = cancel[0];
				try
				{
					OnReconnectAttempt(this, e);
				}
				catch (Exception ex)
				{
					EngineException error = new EngineException(ex, -1, "An unhandled error occurred in the ReconnectAttempt event handler: " + ex.Message);
					ReportEventError(error);
					obj.RecordEventError(error);
				}
				// The copy-back comes after the try/catch, so it runs even when the handler threw:
				// a handler that sets Cancel and then throws still cancels. With no handler
				// attached, cancel[0] keeps the value the caller passed.
				cancel[0] = e._Cancel;
			}
		}

		[Description("Fired when a channel is closed.")]
		public event OnSSHChannelClosedHandler OnSSHChannelClosed;

		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireSSHChannelClosed(string channelId)
		{
			if (OnSSHChannelClosed != null)
			{
				SSHReverseTunnelSSHChannelClosedEventArgs e = new SSHReverseTunnelSSHChannelClosedEventArgs();
				e.Charset = obj.GetCharset();
				e._ChannelId = channelId;
				try
				{
					OnSSHChannelClosed(this, e);
				}
				catch (Exception ex)
				{
					EngineException error = new EngineException(ex, -1, "An unhandled error occurred in the SSHChannelClosed event handler: " + ex.Message);
					ReportEventError(error);
					obj.RecordEventError(error);
				}
			}
		}

		[Description("Fired when the SSHHost sends channel data to the client.")]
		public event OnSSHChannelDataHandler OnSSHChannelData;

		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireSSHChannelData(string channelId, byte[] channelData, bool channelDataEOLFound)
		{
			if (OnSSHChannelData != null)
			{
				SSHReverseTunnelSSHChannelDataEventArgs e = new SSHReverseTunnelSSHChannelDataEventArgs();
				e.Charset = obj.GetCharset();
				e._ChannelId = channelId;
				e._ChannelDataB = channelData;
				e._ChannelDataEOLFound = channelDataEOLFound;
				try
				{
					OnSSHChannelData(this, e);
				}
				catch (Exception ex)
				{
					EngineException error = new EngineException(ex, -1, "An unhandled error occurred in the SSHChannelData event handler: " + ex.Message);
					ReportEventError(error);
					obj.RecordEventError(error);
				}
			}
		}

		[Description("Fired when the remote peer signals the end of the data stream for the channel.")]
		public event OnSSHChannelEOFHandler OnSSHChannelEOF;

		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireSSHChannelEOF(string channelId)
		{
			if (OnSSHChannelEOF != null)
			{
				SSHReverseTunnelSSHChannelEOFEventArgs e = new SSHReverseTunnelSSHChannelEOFEventArgs();
				e.Charset = obj.GetCharset();
				e._ChannelId = channelId;
				try
				{
					OnSSHChannelEOF(this, e);
				}
				catch (Exception ex)
				{
					EngineException error = new EngineException(ex, -1, "An unhandled error occurred in the SSHChannelEOF event handler: " + ex.Message);
					ReportEventError(error);
					obj.RecordEventError(error);
				}
			}
		}

		[Description("Fired when a channel is successfully opened.")]
		public event OnSSHChannelOpenedHandler OnSSHChannelOpened;

		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireSSHChannelOpened(string channelId)
		{
			if (OnSSHChannelOpened != null)
			{
				SSHReverseTunnelSSHChannelOpenedEventArgs e = new SSHReverseTunnelSSHChannelOpenedEventArgs();
				e.Charset = obj.GetCharset();
				e._ChannelId = channelId;
				try
				{
					OnSSHChannelOpened(this, e);
				}
				catch (Exception ex)
				{
					EngineException error = new EngineException(ex, -1, "An unhandled error occurred in the SSHChannelOpened event handler: " + ex.Message);
					ReportEventError(error);
					obj.RecordEventError(error);
				}
			}
		}

		[Description("Fired when the peer attempts to open a new channel.")]
		public event OnSSHChannelOpenRequestHandler OnSSHChannelOpenRequest;

		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireSSHChannelOpenRequest(string channelId, string service, string connectedAddress, int connectedPort, string originAddress, int originPort, bool[] accept)
		{
			if (OnSSHChannelOpenRequest != null)
			{
				SSHReverseTunnelSSHChannelOpenRequestEventArgs e = new SSHReverseTunnelSSHChannelOpenRequestEventArgs();
				e.Charset = obj.GetCharset();
				e._ChannelId = channelId;
				e._Service = service;
				e._ConnectedAddress = connectedAddress;
				e._ConnectedPort = connectedPort;
				e._OriginAddress = originAddress;
				e._OriginPort = originPort;
				e._Accept = accept[0];
				try
				{
					OnSSHChannelOpenRequest(this, e);
				}
				catch (Exception ex)
				{
					EngineException error = new EngineException(ex, -1, "An unhandled error occurred in the SSHChannelOpenRequest event handler: " + ex.Message);
					ReportEventError(error);
					obj.RecordEventError(error);
				}
				// The copy-back runs even if the handler threw, so accept[0] holds the last value
				// the handler set.
				accept[0] = e._Accept;
			}
		}

		[Description("Fired when the component is ready to send data.")]
		public event OnSSHChannelReadyToSendHandler OnSSHChannelReadyToSend;

		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireSSHChannelReadyToSend(string channelId)
		{
			if (OnSSHChannelReadyToSend != null)
			{
				SSHReverseTunnelSSHChannelReadyToSendEventArgs e = new SSHReverseTunnelSSHChannelReadyToSendEventArgs();
				e.Charset = obj.GetCharset();
				e._ChannelId = channelId;
				try
				{
					OnSSHChannelReadyToSend(this, e);
				}
				catch (Exception ex)
				{
					EngineException error = new EngineException(ex, -1, "An unhandled error occurred in the SSHChannelReadyToSend event handler: " + ex.Message);
					ReportEventError(error);
					obj.RecordEventError(error);
				}
			}
		}

		[Description("Fired when the SSHHost sends a channel request to the client.")]
		public event OnSSHChannelRequestHandler OnSSHChannelRequest;

		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireSSHChannelRequest(string channelId, string requestType, byte[] packet, bool[] success)
		{
			if (OnSSHChannelRequest != null)
			{
				SSHReverseTunnelSSHChannelRequestEventArgs e = new SSHReverseTunnelSSHChannelRequestEventArgs();
				e.Charset = obj.GetCharset();
				e._ChannelId = channelId;
				e._RequestType = requestType;
				e._PacketB = packet;
				e._Success = success[0];
				try
				{
					OnSSHChannelRequest(this, e);
				}
				catch (Exception ex)
				{
					EngineException error = new EngineException(ex, -1, "An unhandled error occurred in the SSHChannelRequest event handler: " + ex.Message);
					ReportEventError(error);
					obj.RecordEventError(error);
				}
				// The copy-back runs after the catch, so the caller sees the handler's last value
				// even when the handler threw.
				success[0] = e._Success;
			}
		}

		[Description("Fired if the SSHChannelRequest was successful; any further processing for the channel request should be done here.")]
		public event OnSSHChannelRequestedHandler OnSSHChannelRequested;

		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireSSHChannelRequested(string channelId, string requestType, byte[] packet)
		{
			if (OnSSHChannelRequested != null)
			{
				SSHReverseTunnelSSHChannelRequestedEventArgs e = new SSHReverseTunnelSSHChannelRequestedEventArgs();
				e.Charset = obj.GetCharset();
				e._ChannelId = channelId;
				e._RequestType = requestType;
				e._PacketB = packet;
				try
				{
					OnSSHChannelRequested(this, e);
				}
				catch (Exception ex)
				{
					EngineException error = new EngineException(ex, -1, "An unhandled error occurred in the SSHChannelRequested event handler: " + ex.Message);
					ReportEventError(error);
					obj.RecordEventError(error);
				}
			}
		}

		[Description("Fired when the component is doing a custom authentication.")]
		public event OnSSHCustomAuthHandler OnSSHCustomAuth;

		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireSSHCustomAuth(string[] packet)
		{
			if (OnSSHCustomAuth != null)
			{
				SSHReverseTunnelSSHCustomAuthEventArgs e = new SSHReverseTunnelSSHCustomAuthEventArgs();
				e.Charset = obj.GetCharset();
				e._Packet = packet[0];
				try
				{
					OnSSHCustomAuth(this, e);
				}
				catch (Exception ex)
				{
					EngineException error = new EngineException(ex, -1, "An unhandled error occurred in the SSHCustomAuth event handler: " + ex.Message);
					ReportEventError(error);
					obj.RecordEventError(error);
				}
				packet[0] = e._Packet;
			}
		}

		[Description("Fired when the component receives a request for user input from the server.")]
		public event OnSSHKeyboardInteractiveHandler OnSSHKeyboardInteractive;

		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireSSHKeyboardInteractive(string name, string instructions, string prompt, string[] response, bool echoResponse)
		{
			if (OnSSHKeyboardInteractive != null)
			{
				SSHReverseTunnelSSHKeyboardInteractiveEventArgs e = new SSHReverseTunnelSSHKeyboardInteractiveEventArgs();
				e.Charset = obj.GetCharset();
				e._Name = name;
				e._Instructions = instructions;
				e._Prompt = prompt;
				e._Response = response[0];
				e._EchoResponse = echoResponse;
				try
				{
					OnSSHKeyboardInteractive(this, e);
				}
				catch (Exception ex)
				{
					EngineException error = new EngineException(ex, -1, "An unhandled error occurred in the SSHKeyboardInteractive event handler: " + ex.Message);
					ReportEventError(error);
					obj.RecordEventError(error);
				}
				// Copied back even when the handler threw, so a partly filled response still
				// reaches the caller.
				response[0] = e._Response;
			}
		}

		[Description("Fired after the server presents its public key to the client.")]
		public event OnSSHServerAuthenticationHandler OnSSHServerAuthentication;

		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireSSHServerAuthentication(byte[] hostKey, string fingerprint, string keyAlgorithm, string certSubject, string certIssuer, string status, bool[] accept)
		{
			if (OnSSHServerAuthentication != null)
			{
				SSHReverseTunnelSSHServerAuthenticationEventArgs e = new SSHReverseTunnelSSHServerAuthenticationEventArgs();
				e.Charset = obj.GetCharset();
				e._HostKeyB = hostKey;
				e._Fingerprint = fingerprint;
				e._KeyAlgorithm = keyAlgorithm;
				e._CertSubject = certSubject;
				e._CertIssuer = certIssuer;
				e._Status = status;
				e._Accept = accept[0];
				try
				{
					OnSSHServerAuthentication(this, e);
				}
				catch (Exception ex)
				{
					EngineException error = new EngineException(ex, -1, "An unhandled error occurred in the SSHServerAuthentication event handler: " + ex.Message);
					ReportEventError(error);
					obj.RecordEventError(error);
				}
				// Copy-back after the catch: the caller sees the handler's last decision whether
				// or not the handler threw.
				accept[0] = e._Accept;
			}
		}

		[Description("Fired to track the progress of the secure connection.")]
		public event OnSSHStatusHandler OnSSHStatus;

		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireSSHStatus(string message)
		{
			if (OnSSHStatus != null)
			{
				SSHReverseTunnelSSHStatusEventArgs e = new SSHReverseTunnelSSHStatusEventArgs();
				e.Charset = obj.GetCharset();
				e._Message = message;
				try
				{
					OnSSHStatus(this, e);
				}
				catch (Exception ex)
				{
					EngineException error = new EngineException(ex, -1, "An unhandled error occurred in the SSHStatus event handler: " + ex.Message);
					ReportEventError(error);
					obj.RecordEventError(error);
				}
			}
		}

		/// <summary>
		/// Raises OnError with the code and description from the wrapped error. Callers run it only
		/// when a non-Error handler fails, and these args carry no Charset.
		/// </summary>
		private void ReportEventError(EngineException ce)
		{
			if (OnError != null)
			{
				SSHReverseTunnelErrorEventArgs e = new SSHReverseTunnelErrorEventArgs();
				e._ErrorCode = ce.GetCode();
				e._Description = ce.GetDescription();
				OnError(this, e);
			}
		}

		[Description("If set to a valid Control, all event calls are synchronized through it.")]
		[DefaultValue((string)null)]
		[Browsable(true)]
		public SynchronizationContext InvokeThrough
		{
			// Both accessors always throw RaldaRixException, so this property can be neither read
			// nor assigned on this target.
			get { throw new RaldaRixException("InvokeThrough is not supported in net6.0", (Exception)null, "SSHReverseTunnel"); }
			set { throw new RaldaRixException("InvokeThrough is not supported in net6.0", (Exception)null, "SSHReverseTunnel"); }
		}

		[Description("Gets or sets an object that can be used to synchronize access to this component.")]
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public object SyncRoot
		{
			// Both accessors pass straight through to the session, which owns the value.
			get { return obj.GetSyncRoot(); }
			set { obj.SetSyncRoot(value); }
		}

		[Category("SSHReverseTunnel")]
		[Description("A collection of currently open channels.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[Browsable(true)]
		public SSHRTChannelMap Channels
		{
			get
			{
				try
				{
					// Each read builds a new SSHRTChannelMap around the session's current
					// channels, so two reads return different wrapper objects.
					return new SSHRTChannelMap(obj.GetChannels());
				}
				catch (EngineException ex)
				{
					throw new RaldaRixException(ex, "SSHReverseTunnel");
				}
			}
		}

		[Category("SSHReverseTunnel")]
		[Description("The component to be connected.")]
		[DefaultValue(false)]
		[ReadOnly(true)]
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public bool Connected
		{
			get
			{
				try
				{
					return obj.IsConnected();
				}
				catch (EngineException ex)
				{
					throw new RaldaRixException(ex, "SSHReverseTunnel");
				}
			}
		}

		[Category("SSHReverseTunnel")]
		[Description("A set of properties related to firewall access.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		[Browsable(true)]
		public Firewall Firewall
		{
			get
			{
				try
				{
					// A null firewall from the session is returned as null rather than as an empty
					// wrapper.
					NativeFirewall firewall = obj.GetFirewall();
					return firewall != null ? new Firewall(firewall) : null;
				}
				catch (EngineException ex)
				{
					throw new RaldaRixException(ex, "SSHReverseTunnel");
				}
			}
			set
			{
				try
				{
					// Assigning null passes null to the session; any other value is unwrapped to
					// its native form first.
					obj.SetFirewall(value != null ? value.Unwrap() : null);
				}
				catch (EngineException ex)
				{
					throw new RaldaRixException(ex, "SSHReverseTunnel");
				}
			}
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		private bool ShouldSerializeFirewall()
		{
			// The designer finds this method by its ShouldSerialize name and persists Firewall
			// only when it is non-null. It reads the property, so a session error surfaces here as
			// RaldaRixException.
			return this.Firewall != null;
		}

		[Category("SSHReverseTunnel")]
		[Description("The name of the local host or user-assigned IP interface through which connections are initiated or accepted.")]
		[DefaultValue("")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public string LocalHost
		{
			get
			{
				try
				{
					// Like the other property accessors, this forwards to the session and rethrows
					// an EngineException as RaldaRixException tagged with the component name.
					return obj.GetLocalHost();
				}
				catch (EngineException ex)
				{
					throw new RaldaRixException(ex, "SSHReverseTunnel");
				}
			}
			set
			{
				try
				{
					obj.SetLocalHost(value);
				}
				catch (EngineException ex)
				{
					throw new RaldaRixException(ex, "SSHReverseTunnel");
				}
			}
		}

		[Category("SSHReverseTunnel")]
		[Description("The TCP port in the local host where the component binds.")]
		[DefaultValue(0)]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public int LocalPort
		{
			get
			{
				try
				{
					// The constructor seeds 0, which matches this property's DefaultValue.
					return obj.GetLocalPort();
				}
				catch (EngineException ex)
				{
					throw new RaldaRixException(ex, "SSHReverseTunnel");
				}
			}
			set
			{
				try
				{
					obj.SetLocalPort(value);
				}
				catch (EngineException ex)
				{
					throw new RaldaRixException(ex, "SSHReverseTunnel");
				}
			}
		}

		[Category("SSHReverseTunnel")]
		[Description("Instructs the component to accept the server host key that matches the supplied key.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		[Browsable(true)]
		[Editor("nsoftware.RaldaRix.CertificateUITypeEditor, nsoftware.RaldaRix.Design, Version=26.0.0.0, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf", "System.Drawing.Design.UITypeEditor, System.Drawing, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
		public Certificate SSHAcceptServerHostKey
		{
			get
			{
				try
				{
					// Null from the session stays null here; a non-null native certificate gets a
					// new Certificate wrapper on each read.
					NativeCertificate cert = obj.GetHostKey2();
					return cert != null ? new Certificate(cert) : null;
				}
				catch (EngineException ex)
				{
					throw new RaldaRixException(ex, "SSHReverseTunnel");
				}
			}
			set
			{
				try
				{
					obj.SetHostKey2(value != null ? value.Unwrap() : null);
				}
				catch (EngineException ex)
				{
					throw new RaldaRixException(ex, "SSHReverseTunnel");
				}
			}
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		private bool ShouldSerializeSSHAcceptServerHostKey()
		{
			// Persisted only when a host key is set; reading it goes through the getter and can
			// throw RaldaRixException.
			return SSHAcceptServerHostKey != null;
		}

		[Category("SSHReverseTunnel")]
		[Description("The authentication method to be used with the component when calling SSHLogon .")]
		[DefaultValue(SSHReverseTunnelSSHAuthModes.amPassword)]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public SSHReverseTunnelSSHAuthModes SSHAuthMode
		{
			get
			{
				try
				{
					// The session's integer is cast to the enum; a value with no matching member
					// still casts without error.
					return (SSHReverseTunnelSSHAuthModes)obj.GetAuthMode();
				}
				catch (EngineException ex)
				{
					throw new RaldaRixException(ex, "SSHReverseTunnel");
				}
			}
			set
			{
				try
				{
					obj.SetAuthMode((int)value);
				}
				catch (EngineException ex)
				{
					throw new RaldaRixException(ex, "SSHReverseTunnel");
				}
			}
		}

		[Category("SSHReverseTunnel")]
		[Description("A certificate to be used for authenticating the SSHUser .")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		[Browsable(true)]
		[Editor("nsoftware.RaldaRix.CertificateUITypeEditor, nsoftware.RaldaRix.Design, Version=26.0.0.0, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf", "System.Drawing.Design.UITypeEditor, System.Drawing, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
		public Certificate SSHCert
		{
			get
			{
				try
				{
					NativeCertificate cert = obj.GetHostKey();
					return cert != null ? new Certificate(cert) : null;
				}
				catch (EngineException ex)
				{
					throw new RaldaRixException(ex, "SSHReverseTunnel");
				}
			}
			set
			{
				try
				{
					obj.SetHostKey(value != null ? value.Unwrap() : null);
				}
				catch (EngineException ex)
				{
					throw new RaldaRixException(ex, "SSHReverseTunnel");
				}
			}
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		private bool ShouldSerializeSSHCert()
		{
			// Same designer pattern as ShouldSerializeFirewall: SSHCert is persisted only when the
			// getter returns non-null.
			return SSHCert != null;
		}

		[Category("SSHReverseTunnel")]
		[Description("The comma-separated list containing all allowable compression algorithms.")]
		[DefaultValue("none,zlib")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public string SSHCompressionAlgorithms
		{
			get
			{
				try
				{
					// The session starts with "none,zlib" from the constructor, which matches the
					// DefaultValue.
					return obj.GetCompressionAlgorithms();
				}
				catch (EngineException ex)
				{
					throw new RaldaRixException(ex, "SSHReverseTunnel");
				}
			}
			set
			{
				try
				{
					obj.SetCompressionAlgorithms(value);
				}
				catch (EngineException ex)
				{
					throw new RaldaRixException(ex, "SSHReverseTunnel");
				}
			}
		}

		[Category("SSHReverseTunnel")]
		[Description("The comma-separated list containing all allowable encryption algorithms.")]
		[DefaultValue("aes256-ctr,aes192-ctr,aes128-ctr,3des-ctr,aes256-gcm@openssh.com,aes128-gcm@openssh.com,chacha20-poly1305@openssh.com")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public string SSHEncryptionAlgorithms
		{
			get
			{
				try
				{
					return obj.GetCipherAlgorithms();
				}
				catch (EngineException ex)
				{
					throw new RaldaRixException(ex, "SSHReverseTunnel");
				}
			}
			set
			{
				try
				{
					obj.SetCipherAlgorithms(value);
				}
				catch (EngineException ex)
				{
					throw new RaldaRixException(ex, "SSHReverseTunnel");
				}
			}
		}

		[Category("SSHReverseTunnel")]
		[Description("The address of the Secure Shell (SSH) host.")]
		[DefaultValue("")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public string SSHHost
		{
			get
			{
				try
				{
					return obj.GetLocalHostName();
				}
				catch (EngineException ex)
				{
					throw new RaldaRixException(ex, "SSHReverseTunnel");
				}
			}
			set
			{
				try
				{
					obj.SetRemoteVersion2(value);
				}
				catch (EngineException ex)
				{
					throw new RaldaRixException(ex, "SSHReverseTunnel");
				}
			}
		}

		[Category("SSHReverseTunnel")]
		[Description("The password for Secure Shell (SSH) password-based authentication.")]
		[DefaultValue("")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public string SSHPassword
		{
			get
			{
				try
				{
					return obj.GetPassword();
				}
				catch (EngineException ex)
				{
					throw new RaldaRixException(ex, "SSHReverseTunnel");
				}
			}
			set
			{
				try
				{
					obj.SetPassword(value);
				}
				catch (EngineException ex)
				{
					throw new RaldaRixException(ex, "SSHReverseTunnel");
				}
			}
		}

		[Category("SSHReverseTunnel")]
		[Description("The port on the Secure Shell (SSH) server where the SSH service is running; by default, 22.")]
		[DefaultValue(22)]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public int SSHPort
		{
			get
			{
				try
				{
					return obj.GetChannelWindowDefault();
				}
				catch (EngineException ex)
				{
					throw new RaldaRixException(ex, "SSHReverseTunnel");
				}
			}
			set
			{
				try
				{
					obj.SetMaxChannelCountInternal(value);
				}
				catch (EngineException ex)
				{
					throw new RaldaRixException(ex, "SSHReverseTunnel");
				}
			}
		}

		[Category("SSHReverseTunnel")]
		[Description("The username for Secure Shell (SSH) authentication.")]
		[DefaultValue("")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public string SSHUser
		{
			get
			{
				try
				{
					return obj.GetUsername();
				}
				catch (EngineException ex)
				{
					throw new RaldaRixException(ex, "SSHReverseTunnel");
				}
			}
			set
			{
				try
				{
					obj.SetUsername(value);
				}
				catch (EngineException ex)
				{
					throw new RaldaRixException(ex, "SSHReverseTunnel");
				}
			}
		}

		[Category("SSHReverseTunnel")]
		[Description("This property includes the timeout for the component.")]
		[DefaultValue(60)]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public int Timeout
		{
			get
			{
				try
				{
					// The session starts with 60 from the constructor, which matches the
					// DefaultValue.
					return obj.GetTimeout();
				}
				catch (EngineException ex)
				{
					throw new RaldaRixException(ex, "SSHReverseTunnel");
				}
			}
			set
			{
				try
				{
					obj.SetTimeout(value);
				}
				catch (EngineException ex)
				{
					throw new RaldaRixException(ex, "SSHReverseTunnel");
				}
			}
		}

		/// <summary>
		/// Undoes a forwarding identified by address and port, the first two arguments given to
		/// RequestForwarding.
		/// </summary>
		public void CancelForwarding(string address, int port)
		{
			// Each action method starts with RTKCheck, so a failing license check throws before
			// the session is touched. A session EngineException is rethrown as RaldaRixException
			// tagged with the component name.
			RTKCheck();
			try
			{
				obj.CancelForwardPort(address, port);
			}
			catch (EngineException ex)
			{
				throw new RaldaRixException(ex, "SSHReverseTunnel");
			}
		}

		public void CloseChannel(string channelId)
		{
			RTKCheck();
			try
			{
				obj.CloseChannel(channelId);
			}
			catch (EngineException ex)
			{
				throw new RaldaRixException(ex, "SSHReverseTunnel");
			}
		}

		/// <summary>
		/// Answers a few exact keys locally and passes everything else to the session. The local
		/// keys return before RTKCheck, so they work even when the runtime key has not passed.
		/// </summary>
		public string Config(string configurationString)
		{
			// These comparisons are exact and case-sensitive: "NodeID" is answered here, while
			// "nodeid" goes on to the session.
			if (configurationString == "NodeID")
			{
				return MachineIdentity.GetNodeId();
			}
			if (configurationString == "BuildInfo")
			{
				return "26.0.9786";
			}
			if (configurationString == "MajorVersion")
			{
				return "26";
			}
			if (configurationString == "LicenseInfo")
			{
				// Uses the current rtk, which may be null if no key was supplied or derived.
				return RuntimeLicenseHelper.GetLicenseInfo(19, typeof(SSHReverseTunnel), rtk, "");
			}
			// Everything after the prefix goes to the helper; for "SetEditionAndPlat=X" that is
			// "X". It returns "" and skips both RTKCheck and the session.
			if (configurationString != null && configurationString.StartsWith("SetEditionAndPlat=", StringComparison.InvariantCulture))
			{
				RuntimeLicenseHelper.SetEditionAndPlatform(configurationString.Substring("SetEditionAndPlat=".Length));
				return "";
			}
			// Example: "UseFIPSCompliantAPI=true" has '=' at index 19, so the FIPS license check
			// runs and the string still goes to the session. "UseFIPSCompliantAPI" with no '='
			// skips the check. The prefix test uses the trimmed string, but the '=' search uses
			// the original.
			if (configurationString != null && configurationString.Trim().StartsWith("UseFIPSCompliantAPI", StringComparison.CurrentCultureIgnoreCase) && configurationString.IndexOf('=') > 0)
			{
				RuntimeLicenseHelper.CheckFipsLicense(rtk);
			}
			// Any key not answered above, including a null configurationString, reaches the
			// session only after the runtime key check.
			RTKCheck();
			try
			{
				return obj.Config(configurationString);
			}
			catch (EngineException ex)
			{
				throw new RaldaRixException(ex, "SSHReverseTunnel");
			}
		}

		/// <summary>
		/// Returns the bytes from the session's FromHexString; EncodePacket below goes the other
		/// way through ToHexString.
		/// </summary>
		public byte[] DecodePacket(string encodedPacket)
		{
			RTKCheck();
			try
			{
				return obj.FromHexString(encodedPacket);
			}
			catch (EngineException ex)
			{
				throw new RaldaRixException(ex, "SSHReverseTunnel");
			}
		}

		public void DoEvents()
		{
			// Runs the session's event processing on the calling thread, so event handlers can run
			// inside this call.
			RTKCheck();
			try
			{
				obj.DoEvents();
			}
			catch (EngineException ex)
			{
				throw new RaldaRixException(ex, "SSHReverseTunnel");
			}
		}

		public string EncodePacket(byte[] packet)
		{
			RTKCheck();
			try
			{
				return obj.ToHexString(packet);
			}
			catch (EngineException ex)
			{
				throw new RaldaRixException(ex, "SSHReverseTunnel");
			}
		}

		public void ExchangeKeys()
		{
			RTKCheck();
			try
			{
				obj.SendHeartbeat();
			}
			catch (EngineException ex)
			{
				throw new RaldaRixException(ex, "SSHReverseTunnel");
			}
		}

		public string GetSSHParam(byte[] payload, string field)
		{
			RTKCheck();
			try
			{
				return obj.DecryptToString(payload, field);
			}
			catch (EngineException ex)
			{
				throw new RaldaRixException(ex, "SSHReverseTunnel");
			}
		}

		public byte[] GetSSHParamBytes(byte[] payload, string field)
		{
			RTKCheck();
			try
			{
				return obj.EncryptBytes(payload, field);
			}
			catch (EngineException ex)
			{
				throw new RaldaRixException(ex, "SSHReverseTunnel");
			}
		}

		public void Interrupt()
		{
			// Interrupt forwards to the session like the other actions; a failing license check
			// throws before the session is reached.
			RTKCheck();
			try
			{
				obj.Interrupt();
			}
			catch (EngineException ex)
			{
				throw new RaldaRixException(ex, "SSHReverseTunnel");
			}
		}

		/// <summary>
		/// The address and port given here identify the forwarding later when passed to
		/// CancelForwarding; forwardingHost and forwardingPort go to the session as given.
		/// </summary>
		public void RequestForwarding(string address, int port, string forwardingHost, int forwardingPort)
		{
			RTKCheck();
			try
			{
				obj.ForwardPort(address, port, forwardingHost, forwardingPort);
			}
			catch (EngineException ex)
			{
				throw new RaldaRixException(ex, "SSHReverseTunnel");
			}
		}

		public void Reset()
		{
			RTKCheck();
			try
			{
				// Goes to the session's ResetSessionState; the properties of this class are read
				// back from the session, so they show whatever the session holds afterwards.
				obj.ResetSessionState();
			}
			catch (EngineException ex)
			{
				throw new RaldaRixException(ex, "SSHReverseTunnel");
			}
		}

		public void SendChannelData(string channelId, byte[] data)
		{
			RTKCheck();
			try
			{
				// Data goes to the session's windowed send for the given channel; handlers of
				// OnSSHChannelReadyToSend are raised through FireSSHChannelReadyToSend for a
				// channel id.
				obj.SendChannelDataWindowed(channelId, data);
			}
			catch (EngineException ex)
			{
				throw new RaldaRixException(ex, "SSHReverseTunnel");
			}
		}

		public byte[] SetSSHParam(byte[] payload, string fieldType, string fieldValue)
		{
			RTKCheck();
			try
			{
				return obj.HashBytes(payload, fieldType, fieldValue);
			}
			catch (EngineException ex)
			{
				throw new RaldaRixException(ex, "SSHReverseTunnel");
			}
		}

		/// <summary>
		/// Closes the session. Any errors from the engine come back as RaldaRixException, the
		/// same as for the other methods.
		/// </summary>
		public void SSHLogoff()
		{
			RTKCheck();
			try
			{
				obj.Logoff();
			}
			catch (EngineException ex)
			{
				throw new RaldaRixException(ex, "SSHReverseTunnel");
			}
		}

		/// <summary>
		/// The parameters shadow the SSHHost and SSHPort properties, so the values passed to this
		/// call, not the property values, reach ConnectTo.
		/// </summary>
		public void SSHLogon(string SSHHost, int SSHPort)
		{
			RTKCheck();
			try
			{
				obj.ConnectTo(SSHHost, SSHPort);
			}
			catch (EngineException ex)
			{
				throw new RaldaRixException(ex, "SSHReverseTunnel");
			}
		}

		/// <summary>
		/// One delegate type per event; each takes the component as sender and the matching
		/// SSHReverseTunnel event-args class that its Fire method fills.
		/// </summary>
		public delegate void OnConnectedHandler(object sender, SSHReverseTunnelConnectedEventArgs e);
		public delegate void OnConnectionStatusHandler(object sender, SSHReverseTunnelConnectionStatusEventArgs e);
		public delegate void OnDisconnectedHandler(object sender, SSHReverseTunnelDisconnectedEventArgs e);
		public delegate void OnErrorHandler(object sender, SSHReverseTunnelErrorEventArgs e);
		public delegate void OnLogHandler(object sender, SSHReverseTunnelLogEventArgs e);
		public delegate void OnReconnectAttemptHandler(object sender, SSHReverseTunnelReconnectAttemptEventArgs e);
		public delegate void OnSSHChannelClosedHandler(object sender, SSHReverseTunnelSSHChannelClosedEventArgs e);
		public delegate void OnSSHChannelDataHandler(object sender, SSHReverseTunnelSSHChannelDataEventArgs e);
		public delegate void OnSSHChannelEOFHandler(object sender, SSHReverseTunnelSSHChannelEOFEventArgs e);
		public delegate void OnSSHChannelOpenRequestHandler(object sender, SSHReverseTunnelSSHChannelOpenRequestEventArgs e);
		public delegate void OnSSHChannelOpenedHandler(object sender, SSHReverseTunnelSSHChannelOpenedEventArgs e);
		public delegate void OnSSHChannelReadyToSendHandler(object sender, SSHReverseTunnelSSHChannelReadyToSendEventArgs e);
		public delegate void OnSSHChannelRequestHandler(object sender, SSHReverseTunnelSSHChannelRequestEventArgs e);
		public delegate void OnSSHChannelRequestedHandler(object sender, SSHReverseTunnelSSHChannelRequestedEventArgs e);
		public delegate void OnSSHCustomAuthHandler(object sender, SSHReverseTunnelSSHCustomAuthEventArgs e);
		public delegate void OnSSHKeyboardInteractiveHandler(object sender, SSHReverseTunnelSSHKeyboardInteractiveEventArgs e);
		public delegate void OnSSHServerAuthenticationHandler(object sender, SSHReverseTunnelSSHServerAuthenticationEventArgs e);
		public delegate void OnSSHStatusHandler(object sender, SSHReverseTunnelSSHStatusEventArgs e);
	}
}

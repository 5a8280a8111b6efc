/*
 * Wraps an SSH server engine, held in obj, as a designer-friendly component. The constructor
 * builds the engine with default algorithms, port and timeouts, then checks a license. Properties
 * and methods forward to the engine and rethrow its EngineException as RaldaRixException tagged
 * "SSHServer". In the other direction, the hidden Fire methods turn raw callback arguments into
 * event-args objects, raise the matching public event, and copy values the handler may edit back
 * into single-element arrays so the caller sees the handler's decision. Handler exceptions are
 * caught, wrapped, reported through OnError and recorded on the engine. Most public methods run a
 * one-time runtime license check before touching the engine, and Dispose releases the license and
 * the engine.
 */
using System;
using System.ComponentModel;
using System.Threading;
using AeadCiphers;

namespace nsoftware.RaldaRix {
	[DefaultEvent("OnSSHUserAuthRequest")]
	[LicenseProvider(typeof(nsoftware.RaldaRix.SSHServerExtraValues))]
	public class SSHServer : System.ComponentModel.Component, 
	AeadCiphers.ISSHServerControl, AeadCiphers.ISSHServerState {

		/// <summary>
		/// Cached context object that GetHttpContext consults first. The constructor uses a
		/// non-null result, together with runtime usage mode, to choose the scoped
		/// license-validation branch.
		/// </summary>
		private static object httpCtx = null;
		/// <summary>
		/// Any exception from the lookup is swallowed and turned into null, so the constructor's
		/// licensing choice falls through to another branch instead of failing.
		/// </summary>
		static object GetHttpContext() {
			try { return httpCtx ?? GetHttpContextBase(); }
			catch { return null; }
		}
		/// <summary>
		/// Fallback for GetHttpContext. It returns null, so while httpCtx is unset GetHttpContext
		/// yields null.
		/// </summary>
		static object GetHttpContextBase() {
			return null;
		}

		// Event delegates

		// OnConnected
		public delegate void OnConnectedHandler(object sender, SSHServerConnectedEventArgs e);
		// OnConnectionRequest
		public delegate void OnConnectionRequestHandler(object sender, SSHServerConnectionRequestEventArgs e);
		// OnDisconnected
		public delegate void OnDisconnectedHandler(object sender, SSHServerDisconnectedEventArgs e);
		// OnError
		public delegate void OnErrorHandler(object sender, SSHServerErrorEventArgs e);
		// OnLog
		public delegate void OnLogHandler(object sender, SSHServerLogEventArgs e);
		// OnSSHChannelClosed
		public delegate void OnSSHChannelClosedHandler(object sender, SSHServerSSHChannelClosedEventArgs e);
		// OnSSHChannelDataIn
		public delegate void OnSSHChannelDataInHandler(object sender, SSHServerSSHChannelDataInEventArgs e);
		// OnSSHChannelEOF
		public delegate void OnSSHChannelEOFHandler(object sender, SSHServerSSHChannelEOFEventArgs e);
		// OnSSHChannelOpenRequest
		public delegate void OnSSHChannelOpenRequestHandler(object sender, SSHServerSSHChannelOpenRequestEventArgs e);
		// OnSSHChannelOpened
		public delegate void OnSSHChannelOpenedHandler(object sender, SSHServerSSHChannelOpenedEventArgs e);
		// OnSSHChannelReadyToSend
		public delegate void OnSSHChannelReadyToSendHandler(object sender, SSHServerSSHChannelReadyToSendEventArgs e);
		// OnSSHChannelRequest
		public delegate void OnSSHChannelRequestHandler(object sender, SSHServerSSHChannelRequestEventArgs e);
		// OnSSHChannelRequested
		public delegate void OnSSHChannelRequestedHandler(object sender, SSHServerSSHChannelRequestedEventArgs e);
		// OnSSHServiceRequest
		public delegate void OnSSHServiceRequestHandler(object sender, SSHServerSSHServiceRequestEventArgs e);
		// OnSSHStatus
		public delegate void OnSSHStatusHandler(object sender, SSHServerSSHStatusEventArgs e);
		// OnSSHTunnelClosed
		public delegate void OnSSHTunnelClosedHandler(object sender, SSHServerSSHTunnelClosedEventArgs e);
		// OnSSHTunnelRequested
		public delegate void OnSSHTunnelRequestedHandler(object sender, SSHServerSSHTunnelRequestedEventArgs e);
		// OnSSHUserAuthRequest
		public delegate void OnSSHUserAuthRequestHandler(object sender, SSHServerSSHUserAuthRequestEventArgs e);

		// Event declarations

		// Connected

		/// <summary>Fired immediately after a connection completes (or fails).</summary>
		[Description("Fired immediately after a connection completes (or fails).")]
		public event OnConnectedHandler OnConnected;

		/// <summary>
		/// Raises OnConnected. The four certificate arrays are single-element in/out slots: element
		/// 0 seeds the event args, and after the handler runs it receives whatever the handler left
		/// in the matching field. For example, if certStore[0] is "" and the handler sets CertStore
		/// to "my", the caller reads "my" from certStore[0] after this returns.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireConnected(string connectionId, int statusCode, string description
				, int[] certStoreType, string[] certStore, string[] certPassword, string[] certSubject)
		{
			// With no subscriber nothing happens: no args object is built and every in/out array
			// keeps its incoming value.
			if(OnConnected != null) {
				SSHServerConnectedEventArgs e = new SSHServerConnectedEventArgs();
				// Charset is copied from the engine on each raise, so a later change to the
				// engine's charset applies to the next event.
				e.Charset = obj.GetCharset();
				e._ConnectionId = connectionId;
				e._StatusCode = statusCode;
				e._Description = description;
				// Only index 0 is read. A null array throws NullReferenceException and an empty
				// one throws IndexOutOfRangeException, and both happen outside the try, so they
				// reach the caller.
				e._CertStoreType = certStoreType[0];
				e._CertStore = certStore[0];
				e._CertPassword = certPassword[0];
				e._CertSubject = certSubject[0];
				try {
					// When a synchronization context is set and differs from the current one,
					// InvokeEvent posts the handler there and blocks until it finishes. Otherwise
					// the handler runs inline on the calling thread. Either way the code after the
					// try reads e after the handler is done.
					if (invoker != null && (invoker != SynchronizationContext.Current))
		                	InvokeEvent(OnConnected, e);
					else
						OnConnected(this, e);
				} catch(Exception ex){
					// A handler exception is wrapped with error code -1 and a message naming the
					// event. It is raised through OnError by ReportEventError and then stored on
					// the engine with SetEventError.
					EngineException handlerError = new EngineException(ex, -1, "An unhandled error occurred in the Connected event handler: " + ex.Message);
					ReportEventError(handlerError);
					obj.SetEventError(handlerError);
				}
				// The copy-back sits after the catch, so values the handler set before throwing
				// still reach the caller.
				certStoreType[0] = e._CertStoreType;
				certStore[0] = e._CertStore;
				certPassword[0] = e._CertPassword;
				certSubject[0] = e._CertSubject;
			}
		}

		// ConnectionRequest

		/// <summary>This event is fired when a request for connection comes from a remote host.</summary>
		[Description("This event is fired when a request for connection comes from a remote host.")]
		public event OnConnectionRequestHandler OnConnectionRequest;

		/// <summary>
		/// accept is a one-element in/out flag. Its incoming value is the default shown to the
		/// handler, and the handler's Accept is written back. Example: accept[0] is true, the
		/// handler sets Accept to false, and the caller then reads false.
		/// </summary>
		[EditorBrowsableAttribute(EditorBrowsableState.Never)]
		public void FireConnectionRequest(string address, int port
				, bool[] accept)
		{
			if(OnConnectionRequest != null) {
				SSHServerConnectionRequestEventArgs e = new SSHServerConnectionRequestEventArgs();
				e.Charset = obj.GetCharset();
				e._Address = address;
				e._Port = port;
				e._Accept = accept[0];
				try {
					if (invoker != null && (invoker != SynchronizationContext.Current))
		                	InvokeEvent(OnConnectionRequest, e);
					else
						OnConnectionRequest(this, e);
				} catch(Exception ex){
					EngineException handlerError = new EngineException(ex, -1, "An unhandled error occurred in the ConnectionRequest event handler: " + ex.Message);
					ReportEventError(handlerError);
					obj.SetEventError(handlerError);
				}
				// Written back even when the handler threw, so a choice the handler made before
				// failing still stands.
				accept[0] = e._Accept;
			}
		}

		// Disconnected

		/// <summary>This event is fired when a connection is closed.</summary>
		[Description("This event is fired when a connection is closed.")]
		public event OnDisconnectedHandler OnDisconnected;

		/// <summary>
		/// Notification only. There are no array parameters, so nothing the handler does flows back
		/// to the caller.
		/// </summary>
		[EditorBrowsableAttribute(EditorBrowsableState.Never)]
		public void FireDisconnected(string connectionId, int statusCode, string description)
		{
			if(OnDisconnected != null) {
				SSHServerDisconnectedEventArgs e = new SSHServerDisconnectedEventArgs();
				e.Charset = obj.GetCharset();
				e._ConnectionId = connectionId;
				e._StatusCode = statusCode;
				e._Description = description;
				try {
					if (invoker != null && (invoker != SynchronizationContext.Current))
		                	InvokeEvent(OnDisconnected, e);
					else
						OnDisconnected(this, e);
				} catch(Exception ex){
					EngineException handlerError = new EngineException(ex, -1, "An unhandled error occurred in the Disconnected event handler: " + ex.Message);
					ReportEventError(handlerError);
					obj.SetEventError(handlerError);
				}
			}
		}

		// Error

		/// <summary>Fired when errors occur during data delivery.</summary>
		[Description("Fired when errors occur during data delivery.")]
		public event OnErrorHandler OnError;

		/// <summary>
		/// Raises OnError for errors passed in by the caller. Unlike the other Fire methods, a
		/// handler exception here is only stored on the engine and is not passed to
		/// ReportEventError, which itself raises OnError and would call the same handler again.
		/// </summary>
		[EditorBrowsableAttribute(EditorBrowsableState.Never)]
		public void FireError(string connectionId, int errorCode, string description)
		{
			if(OnError != null) {
				SSHServerErrorEventArgs e = new SSHServerErrorEventArgs();
				e.Charset = obj.GetCharset();
				e._ConnectionId = connectionId;
				e._ErrorCode = errorCode;
				e._Description = description;
				try {
					if (invoker != null && (invoker != SynchronizationContext.Current))
		                	InvokeEvent(OnError, e);
					else
						OnError(this, e);
				} catch(Exception ex){
					EngineException handlerError = new EngineException(ex, -1, "An unhandled error occurred in the Error event handler: " + ex.Message);
					obj.SetEventError(handlerError);
				}
			}
		}

		// Log

		/// <summary>Fired once for each log message.</summary>
		[Description("Fired once for each log message.")]
		public event OnLogHandler OnLog;

		/// <summary>
		/// Passes one log record (connection, level, text and type) to OnLog. Nothing is read back
		/// from the handler.
		/// </summary>
		[EditorBrowsableAttribute(EditorBrowsableState.Never)]
		public void FireLog(string connectionId, int logLevel, string message, string logType)
		{
			if(OnLog != null) {
				SSHServerLogEventArgs e = new SSHServerLogEventArgs();
				e.Charset = obj.GetCharset();
				e._ConnectionId = connectionId;
				e._LogLevel = logLevel;
				e._Message = message;
				e._LogType = logType;
				try {
					if (invoker != null && (invoker != SynchronizationContext.Current))
		                	InvokeEvent(OnLog, e);
					else
						OnLog(this, e);
				} catch(Exception ex){
					EngineException handlerError = new EngineException(ex, -1, "An unhandled error occurred in the Log event handler: " + ex.Message);
					ReportEventError(handlerError);
					obj.SetEventError(handlerError);
				}
			}
		}

		// SSHChannelClosed

		/// <summary>Fired when a channel is closed.</summary>
		[Description("Fired when a channel is closed.")]
		public event OnSSHChannelClosedHandler OnSSHChannelClosed;

		/// <summary>
		/// Carries only the connection and channel ids. Handler failures follow the same wrap,
		/// report and record path as the other events.
		/// </summary>
		[EditorBrowsableAttribute(EditorBrowsableState.Never)]
		public void FireSSHChannelClosed(string connectionId, string channelId)
		{
			if(OnSSHChannelClosed != null) {
				SSHServerSSHChannelClosedEventArgs e = new SSHServerSSHChannelClosedEventArgs();
				e.Charset = obj.GetCharset();
				e._ConnectionId = connectionId;
				e._ChannelId = channelId;
				try {
					if (invoker != null && (invoker != SynchronizationContext.Current))
		                	InvokeEvent(OnSSHChannelClosed, e);
					else
						OnSSHChannelClosed(this, e);
				} catch(Exception ex){
					EngineException handlerError = new EngineException(ex, -1, "An unhandled error occurred in the SSHChannelClosed event handler: " + ex.Message);
					ReportEventError(handlerError);
					obj.SetEventError(handlerError);
				}
			}
		}

		// SSHChannelDataIn

		/// <summary>Fired when data are received on a Secure Shell (SSH) channel.</summary>
		[Description("Fired when data are received on a Secure Shell (SSH) channel.")]
		public event OnSSHChannelDataInHandler OnSSHChannelDataIn;

		/// <summary>
		/// Raises OnSSHChannelDataIn with the received bytes.
		/// </summary>
		[EditorBrowsableAttribute(EditorBrowsableState.Never)]
		public void FireSSHChannelDataIn(string connectionId, string channelId, byte[] data)
		{
			if(OnSSHChannelDataIn != null) {
				SSHServerSSHChannelDataInEventArgs e = new SSHServerSSHChannelDataInEventArgs();
				e.Charset = obj.GetCharset();
				e._ConnectionId = connectionId;
				e._ChannelId = channelId;
				// The array reference is stored on the args object with no copy made in this
				// method.
				e._DataB = data;
				try {
					if (invoker != null && (invoker != SynchronizationContext.Current))
		                	InvokeEvent(OnSSHChannelDataIn, e);
					else
						OnSSHChannelDataIn(this, e);
				} catch(Exception ex){
					EngineException handlerError = new EngineException(ex, -1, "An unhandled error occurred in the SSHChannelDataIn event handler: " + ex.Message);
					ReportEventError(handlerError);
					obj.SetEventError(handlerError);
				}
			}
		}

		// SSHChannelEOF

		/// <summary>Fired when the remote peer signals the end of the data stream for the channel.</summary>
		[Description("Fired when the remote peer signals the end of the data stream for the channel.")]
		public event OnSSHChannelEOFHandler OnSSHChannelEOF;

		/// <summary>
		/// Same shape as FireSSHChannelClosed: ids in, nothing read back.
		/// </summary>
		[EditorBrowsableAttribute(EditorBrowsableState.Never)]
		public void FireSSHChannelEOF(string connectionId, string channelId)
		{
			if(OnSSHChannelEOF != null) {
				SSHServerSSHChannelEOFEventArgs e = new SSHServerSSHChannelEOFEventArgs();
				e.Charset = obj.GetCharset();
				e._ConnectionId = connectionId;
				e._ChannelId = channelId;
				try {
					if (invoker != null && (invoker != SynchronizationContext.Current))
		                	InvokeEvent(OnSSHChannelEOF, e);
					else
						OnSSHChannelEOF(this, e);
				} catch(Exception ex){
					EngineException handlerError = new EngineException(ex, -1, "An unhandled error occurred in the SSHChannelEOF event handler: " + ex.Message);
					ReportEventError(handlerError);
					obj.SetEventError(handlerError);
				}
			}
		}

		// SSHChannelOpened

		/// <summary>Fired when a channel is successfully opened.</summary>
		[Description("Fired when a channel is successfully opened.")]
		public event OnSSHChannelOpenedHandler OnSSHChannelOpened;

		/// <summary>
		/// Same ids-only shape. Handler failures are wrapped with this event's name in the message.
		/// </summary>
		[EditorBrowsableAttribute(EditorBrowsableState.Never)]
		public void FireSSHChannelOpened(string connectionId, string channelId)
		{
			if(OnSSHChannelOpened != null) {
				SSHServerSSHChannelOpenedEventArgs e = new SSHServerSSHChannelOpenedEventArgs();
				e.Charset = obj.GetCharset();
				e._ConnectionId = connectionId;
				e._ChannelId = channelId;
				try {
					if (invoker != null && (invoker != SynchronizationContext.Current))
		                	InvokeEvent(OnSSHChannelOpened, e);
					else
						OnSSHChannelOpened(this, e);
				} catch(Exception ex){
					EngineException handlerError = new EngineException(ex, -1, "An unhandled error occurred in the SSHChannelOpened event handler: " + ex.Message);
					ReportEventError(handlerError);
					obj.SetEventError(handlerError);
				}
			}
		}

		// SSHChannelOpenRequest

		/// <summary>Fired when a client attempts to open a new channel.</summary>
		[Description("Fired when a client attempts to open a new channel.")]
		public event OnSSHChannelOpenRequestHandler OnSSHChannelOpenRequest;

		/// <summary>
		/// Offers a client's channel-open attempt to the handler. service and parameters are inputs
		/// only, and accept[0] carries the decision in and out.
		/// </summary>
		[EditorBrowsableAttribute(EditorBrowsableState.Never)]
		public void FireSSHChannelOpenRequest(string connectionId, string channelId
				, string service, byte[] parameters, bool[] accept)
		{
			if(OnSSHChannelOpenRequest != null) {
				SSHServerSSHChannelOpenRequestEventArgs e = new SSHServerSSHChannelOpenRequestEventArgs();
				e.Charset = obj.GetCharset();
				e._ConnectionId = connectionId;
				e._ChannelId = channelId;
				e._Service = service;
				e._ParametersB = parameters;
				// The incoming accept[0] is the default the handler sees if it does not set
				// Accept.
				e._Accept = accept[0];
				try {
					if (invoker != null && (invoker != SynchronizationContext.Current))
		                	InvokeEvent(OnSSHChannelOpenRequest, e);
					else
						OnSSHChannelOpenRequest(this, e);
				} catch(Exception ex){
					EngineException handlerError = new EngineException(ex, -1, "An unhandled error occurred in the SSHChannelOpenRequest event handler: " + ex.Message);
					ReportEventError(handlerError);
					obj.SetEventError(handlerError);
				}
				// Copied back after the catch, so the caller gets the handler's last value even if
				// the handler threw.
				accept[0] = e._Accept;
			}
		}

		// SSHChannelReadyToSend

		/// <summary>Fired when the component is ready to send data.</summary>
		[Description("Fired when the component is ready to send data.")]
		public event OnSSHChannelReadyToSendHandler OnSSHChannelReadyToSend;

		/// <summary>
		/// Ids only. The handler may respond by sending through the public send methods, but
		/// nothing is returned here.
		/// </summary>
		[EditorBrowsableAttribute(EditorBrowsableState.Never)]
		public void FireSSHChannelReadyToSend(string connectionId, string channelId)
		{
			if(OnSSHChannelReadyToSend != null) {
				SSHServerSSHChannelReadyToSendEventArgs e = new SSHServerSSHChannelReadyToSendEventArgs();
				e.Charset = obj.GetCharset();
				e._ConnectionId = connectionId;
				e._ChannelId = channelId;
				try {
					if (invoker != null && (invoker != SynchronizationContext.Current))
		                	InvokeEvent(OnSSHChannelReadyToSend, e);
					else
						OnSSHChannelReadyToSend(this, e);
				} catch(Exception ex){
					EngineException handlerError = new EngineException(ex, -1, "An unhandled error occurred in the SSHChannelReadyToSend event handler: " + ex.Message);
					ReportEventError(handlerError);
					obj.SetEventError(handlerError);
				}
			}
		}

		// SSHChannelRequest

		/// <summary>Fired when the client sends a channel request to the SSHHost .</summary>
		[Description("Fired when the client sends a channel request to the SSHHost .")]
		public event OnSSHChannelRequestHandler OnSSHChannelRequest;

		/// <summary>
		/// success[0] is the in/out result of the request. The incoming value is the default, the
		/// handler may change Success, and the final value is copied back. Example: success[0]
		/// false, handler sets Success true, and the caller reads true.
		/// </summary>
		[EditorBrowsableAttribute(EditorBrowsableState.Never)]
		public void FireSSHChannelRequest(string connectionId, string channelId
				, string requestType, byte[] packet, bool[] success)
		{
			if(OnSSHChannelRequest != null) {
				SSHServerSSHChannelRequestEventArgs e = new SSHServerSSHChannelRequestEventArgs();
				e.Charset = obj.GetCharset();
				e._ConnectionId = connectionId;
				e._ChannelId = channelId;
				e._RequestType = requestType;
				e._PacketB = packet;
				e._Success = success[0];
				try {
					if (invoker != null && (invoker != SynchronizationContext.Current))
		                	InvokeEvent(OnSSHChannelRequest, e);
					else
						OnSSHChannelRequest(this, e);
				} catch(Exception ex){
					EngineException handlerError = new EngineException(ex, -1, "An unhandled error occurred in the SSHChannelRequest event handler: " + ex.Message);
					ReportEventError(handlerError);
					obj.SetEventError(handlerError);
				}
				success[0] = e._Success;
			}
		}

		// SSHChannelRequested

		/// <summary>Fired if the SSHChannelRequest was successful, any further processing for the channel request should be done here.</summary>
		[Description("Fired if the SSHChannelRequest was successful, any further processing for the channel request should be done here.")]
		public event OnSSHChannelRequestedHandler OnSSHChannelRequested;

		/// <summary>
		/// Takes the same request type and packet as FireSSHChannelRequest but has no result slot,
		/// so the handler cannot change anything the caller reads.
		/// </summary>
		[EditorBrowsableAttribute(EditorBrowsableState.Never)]
		public void FireSSHChannelRequested(string connectionId, string channelId
				, string requestType, byte[] packet)
		{
			if(OnSSHChannelRequested != null) {
				SSHServerSSHChannelRequestedEventArgs e = new SSHServerSSHChannelRequestedEventArgs();
				e.Charset = obj.GetCharset();
				e._ConnectionId = connectionId;
				e._ChannelId = channelId;
				e._RequestType = requestType;
				e._PacketB = packet;
				try {
					if (invoker != null && (invoker != SynchronizationContext.Current))
		                	InvokeEvent(OnSSHChannelRequested, e);
					else
						OnSSHChannelRequested(this, e);
				} catch(Exception ex){
					EngineException handlerError = new EngineException(ex, -1, "An unhandled error occurred in the SSHChannelRequested event handler: " + ex.Message);
					ReportEventError(handlerError);
					obj.SetEventError(handlerError);
				}
			}
		}

		// SSHServiceRequest

		/// <summary>Fired when a client requests a service to be started.</summary>
		[Description("Fired when a client requests a service to be started.")]
		public event OnSSHServiceRequestHandler OnSSHServiceRequest;

		/// <summary>
		/// Same accept in/out pattern as FireConnectionRequest, keyed by connection id and the
		/// requested service name.
		/// </summary>
		[EditorBrowsableAttribute(EditorBrowsableState.Never)]
		public void FireSSHServiceRequest(string connectionId, string service
				, bool[] accept)
		{
			if(OnSSHServiceRequest != null) {
				SSHServerSSHServiceRequestEventArgs e = new SSHServerSSHServiceRequestEventArgs();
				e.Charset = obj.GetCharset();
				e._ConnectionId = connectionId;
				e._Service = service;
				e._Accept = accept[0];
				try {
					if (invoker != null && (invoker != SynchronizationContext.Current))
		                	InvokeEvent(OnSSHServiceRequest, e);
					else
						OnSSHServiceRequest(this, e);
				} catch(Exception ex){
					EngineException handlerError = new EngineException(ex, -1, "An unhandled error occurred in the SSHServiceRequest event handler: " + ex.Message);
					ReportEventError(handlerError);
					obj.SetEventError(handlerError);
				}
				// Runs after the catch, so a throwing handler's last Accept value still applies.
				accept[0] = e._Accept;
			}
		}

		// SSHStatus

		/// <summary>Fired to show the progress of the secure connection.</summary>
		[Description("Fired to show the progress of the secure connection.")]
		public event OnSSHStatusHandler OnSSHStatus;

		/// <summary>
		/// Passes a progress message for one connection. Nothing is read back.
		/// </summary>
		[EditorBrowsableAttribute(EditorBrowsableState.Never)]
		public void FireSSHStatus(string connectionId, string message)
		{
			if(OnSSHStatus != null) {
				SSHServerSSHStatusEventArgs e = new SSHServerSSHStatusEventArgs();
				e.Charset = obj.GetCharset();
				e._ConnectionId = connectionId;
				e._Message = message;
				try {
					if (invoker != null && (invoker != SynchronizationContext.Current))
		                	InvokeEvent(OnSSHStatus, e);
					else
						OnSSHStatus(this, e);
				} catch(Exception ex){
					EngineException handlerError = new EngineException(ex, -1, "An unhandled error occurred in the SSHStatus event handler: " + ex.Message);
					ReportEventError(handlerError);
					obj.SetEventError(handlerError);
				}
			}
		}

		// SSHTunnelClosed

		/// <summary>Fired when a connected client attempts to close a tunnel.</summary>
		[Description("Fired when a connected client attempts to close a tunnel.")]
		public event OnSSHTunnelClosedHandler OnSSHTunnelClosed;

		/// <summary>
		/// Reports the closed tunnel's address and port. These are inputs only.
		/// </summary>
		[EditorBrowsableAttribute(EditorBrowsableState.Never)]
		public void FireSSHTunnelClosed(string connectionId, string address, int port)
		{
			if(OnSSHTunnelClosed != null) {
				SSHServerSSHTunnelClosedEventArgs e = new SSHServerSSHTunnelClosedEventArgs();
				e.Charset = obj.GetCharset();
				e._ConnectionId = connectionId;
				e._Address = address;
				e._Port = port;
				try {
					if (invoker != null && (invoker != SynchronizationContext.Current))
		                	InvokeEvent(OnSSHTunnelClosed, e);
					else
						OnSSHTunnelClosed(this, e);
				} catch(Exception ex){
					EngineException handlerError = new EngineException(ex, -1, "An unhandled error occurred in the SSHTunnelClosed event handler: " + ex.Message);
					ReportEventError(handlerError);
					obj.SetEventError(handlerError);
				}
			}
		}

		// SSHTunnelRequested

		/// <summary>Fired when a connected client attempts to establish a forward or reverse tunnel.</summary>
		[Description("Fired when a connected client attempts to establish a forward or reverse tunnel.")]
		public event OnSSHTunnelRequestedHandler OnSSHTunnelRequested;

		/// <summary>
		/// Uses two in/out slots, port[0] and accept[0], while direction and address are inputs
		/// only. Example: port[0] is 0 on entry, the handler sets Port to 2222 and Accept to true,
		/// and the caller reads 2222 and true.
		/// </summary>
		[EditorBrowsableAttribute(EditorBrowsableState.Never)]
		public void FireSSHTunnelRequested(string connectionId, int direction, string address
				, int[] port, bool[] accept)
		{
			if(OnSSHTunnelRequested != null) {
				SSHServerSSHTunnelRequestedEventArgs e = new SSHServerSSHTunnelRequestedEventArgs();
				e.Charset = obj.GetCharset();
				e._ConnectionId = connectionId;
				e._Direction = direction;
				e._Address = address;
				// Reading port[0] here throws for a null or empty array before any handler runs,
				// the same as with the other slots.
				e._Port = port[0];
				e._Accept = accept[0];
				try {
					if (invoker != null && (invoker != SynchronizationContext.Current))
		                	InvokeEvent(OnSSHTunnelRequested, e);
					else
						OnSSHTunnelRequested(this, e);
				} catch(Exception ex){
					EngineException handlerError = new EngineException(ex, -1, "An unhandled error occurred in the SSHTunnelRequested event handler: " + ex.Message);
					ReportEventError(handlerError);
					obj.SetEventError(handlerError);
				}
				// Both slots are written back in this order after the handler, even if it threw.
				port[0] = e._Port;
				accept[0] = e._Accept;
			}
		}

		// SSHUserAuthRequest

		/// <summary>Fired when a client attempts to authenticate a connection.</summary>
		[Description("Fired when a client attempts to authenticate a connection.")]
		public event OnSSHUserAuthRequestHandler OnSSHUserAuthRequest;

		/// <summary>
		/// Uses three in/out slots: accept, partialSuccess and availableMethods. User, service,
		/// method, parameter and key algorithm are inputs only. Example: a handler that leaves
		/// Accept false, sets PartialSuccess true and sets AvailableMethods to "publickey" makes
		/// the caller read false, true and "publickey".
		/// </summary>
		[EditorBrowsableAttribute(EditorBrowsableState.Never)]
		public void FireSSHUserAuthRequest(string connectionId, string user, string service
				, string authMethod, string authParam, bool[] accept, bool[] partialSuccess, string[] availableMethods
				, string keyAlgorithm)
		{
			if(OnSSHUserAuthRequest != null) {
				SSHServerSSHUserAuthRequestEventArgs e = new SSHServerSSHUserAuthRequestEventArgs();
				e.Charset = obj.GetCharset();
				e._ConnectionId = connectionId;
				e._User = user;
				e._Service = service;
				e._AuthMethod = authMethod;
				e._AuthParam = authParam;
				e._Accept = accept[0];
				e._PartialSuccess = partialSuccess[0];
				// availableMethods[0] is the current method list the handler starts from and may
				// replace.
				e._AvailableMethods = availableMethods[0];
				e._KeyAlgorithm = keyAlgorithm;
				try {
					if (invoker != null && (invoker != SynchronizationContext.Current))
		                	InvokeEvent(OnSSHUserAuthRequest, e);
					else
						OnSSHUserAuthRequest(this, e);
				} catch(Exception ex){
					EngineException handlerError = new EngineException(ex, -1, "An unhandled error occurred in the SSHUserAuthRequest event handler: " + ex.Message);
					ReportEventError(handlerError);
					obj.SetEventError(handlerError);
				}
				// All three slots are copied back after the catch, so a partial decision survives
				// a throwing handler.
				accept[0] = e._Accept;
				partialSuccess[0] = e._PartialSuccess;
				availableMethods[0] = e._AvailableMethods;
			}
		}

		#region ReportEvErr

		/// <summary>
		/// Turns a wrapped handler failure into an OnError event, using the exception's code and
		/// message text. Connection id and charset are not set on this args object. OnError is
		/// called directly on the current thread rather than through InvokeEvent.
		/// </summary>
		private void ReportEventError(AeadCiphers.EngineException ce) {
			// When an exception occurs in an event delegate, report it through OnError if possible.
			if(OnError != null) {
				SSHServerErrorEventArgs e = new SSHServerErrorEventArgs();
				e._ErrorCode = ce.GetErrorCode();
				e._Description = ce.GetMessageText();
				OnError(this, e);
			}
		}

		#endregion

		/// <summary>
		/// Key passed to LicenseManager.LockContext and UnlockContext while the constructor swaps
		/// in a RuntimeLicenseContext. It is static, so every instance uses the same key.
		/// </summary>
		private static readonly object licenseManagerLock = new object();

		#region Constructors and Destructors
		/// <summary>
		/// No container and no runtime key, so licensing goes through LicenseManager rather than
		/// RTKCheck.
		/// </summary>
		public SSHServer()
			: this((IContainer)null, null) {
		}

		public SSHServer(string rtk) : this((IContainer)null, rtk) { }
		public SSHServer(IContainer container) : this(container, null) { }

		/// <summary>
		/// The engine and its defaults are set up before the license is checked. If an engine
		/// setter throws EngineException, the setters after it are skipped, but construction goes
		/// on to the licensing step.
		/// </summary>
		public SSHServer(IContainer container, string rtk) {
			// Adding the component to a container lets that container dispose it along with its
			// other components.
			if (container != null) {
				container.Add(this);
			}

			try {
				// syncObj is shared with the engine and is the monitor that InvokeEvent locks and
				// waits on.
				syncObj = new object();
				obj = new TunnelSessionHandler(this, syncObj);
				obj.SetProductName("RaldaRix");
				obj.SetBuildNumber("9786");

				// These values match the DefaultValue attributes on DefaultAuthMethods,
				// DefaultIdleTimeout, DefaultTimeout, KeyboardInteractiveMessage, LocalPort,
				// SSHCompressionAlgorithms and SSHEncryptionAlgorithms, so a freshly built
				// component reports its properties as unchanged.
				obj.SetAuthMethods("password,publickey");
				obj.SetDefaultIdleTimeout(0);
				obj.SetDefaultTimeout(60);
				obj.SetKeyboardInteractiveMessage("");
				obj.SetLocalPort(22);
				obj.SetCompressionAlgorithms("none,zlib");
				obj.SetEncryptionAlgorithms("aes256-ctr,aes192-ctr,aes128-ctr,3des-ctr,aes256-gcm@openssh.com,aes128-gcm@openssh.com,chacha20-poly1305@openssh.com");
			} catch(EngineException) {
			}

			// An explicit runtime key takes priority: it is stored and checked at once through
			// RTKCheck, and LicenseManager is not consulted.
			if (rtk != null) {
				this.rtk = rtk;
				RTKCheck();
			}
			else if ((GetHttpContext() != null) && (LicenseManager.CurrentContext.UsageMode == LicenseUsageMode.Runtime)) {
				// Locks on the LicenseManager type while the process-wide CurrentContext is
				// replaced, and the finally block restores the saved context, so other code that
				// locks the same type never sees the temporary context.
				lock(typeof(LicenseManager)) {
					LicenseContext savedContext = LicenseManager.CurrentContext;
					try
					{ LicenseManager.CurrentContext = new RuntimeLicenseContext();
						// LockContext blocks other changes to CurrentContext until UnlockContext
						// runs with the same key in finally.
						LicenseManager.LockContext(licenseManagerLock);
						// The License returned here is not stored, so in this branch lob stays
						// null and Dispose has no license to release.
						LicenseManager.Validate(typeof(SSHServer), this);
						return;
					}
					catch (System.Exception)
					{ return; }
					finally
					{ LicenseManager.UnlockContext(licenseManagerLock);
						LicenseManager.CurrentContext = savedContext; }
				}
			}
			else
				lob = LicenseManager.Validate(typeof(SSHServer), this);
		}

		/// <summary>
		/// Releases the validated license first and nulls lob, so a second call does not dispose it
		/// again. It then disposes the engine.
		/// </summary>
		private void MyDispose() {
			if(lob != null) {
				lob.Dispose();
				lob = null;
			}

			if (obj != null) {
				obj.Dispose();
			}
		}

		/// <summary>
		/// base.Dispose runs in finally, so the component still leaves its container and raises
		/// Disposed even if disposing the engine throws.
		/// </summary>
		protected override void Dispose(bool disposing) {
			try {
				MyDispose();
			}
			finally {
				base.Dispose(disposing);
			}
		}

		#endregion

		/// <summary>Information about the component.</summary>
		[ParenthesizePropertyName(true)]
		[Editor("nsoftware.RaldaRix.AboutSSHServerTypeEditor, nsoftware.RaldaRix.Design, Version=26.0.0.0, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf", "System.Drawing.Design.UITypeEditor, System.Drawing, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
		[Description("Information about the component. Click to visit the product web page.")]
		[DefaultValue("RaldaRix 2026 - www.nsoftware.example")]
		public string About {
			// Fixed text. The setter discards any assigned value, so designer writes have no
			// effect.
			get { return "RaldaRix 2026 [Build 9786]"; }
			set { }
		}

		#region Misc private

		[DefaultValue((string)null)]
		[Description("If set to a valid Control, all event calls are synchronized through it.")]
		[Browsable(true)]
		public SynchronizationContext InvokeThrough {
			// Both accessors throw on this target framework, so any code that reads or assigns
			// InvokeThrough fails at that point.
			get { throw new RaldaRixException("InvokeThrough is not supported in net6.0", null, "SSHServer"); }
			set { throw new RaldaRixException("InvokeThrough is not supported in net6.0", null, "SSHServer"); }
		}

		/// <summary>
		/// Runs a handler on the invoker context and waits for it. The lambda is posted, and the
		/// calling thread holds syncObj while it polls in 10-millisecond waits until the posted
		/// work's finally block sets finished. That happens whether or not the handler completed
		/// normally.
		/// </summary>
		private void InvokeEvent(Delegate onEventDelegate, object onEventArgs)  {
			bool finished = false;
			lock (syncObj) {
				invoker.Post((object obj) => {
					try { onEventDelegate.DynamicInvoke(new object[]{this, onEventArgs}); }
					finally { finished = true; }
				}, null);

				// The loop ends only after the posted delegate has run, so callers of InvokeEvent
				// see the handler's edits to the args object.
				while(!finished)
					ThreadWaiter.Wait(syncObj, 10);
			}
		}

		/// <summary>Gets or sets an object that can be used to synchronize access to this component.</summary>
		[Description("Gets or sets an object that can be used to synchronize access to this component.")]
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public object SyncRoot {
			// Delegates both ways to the engine's sync root. Unlike the other properties, it does
			// not wrap EngineException.
			get { return obj.GetSyncRoot(); }
			set { obj.SetSyncRoot(value); }
		}

		#endregion

		// Public properties

		/// <summary>The collection of currently open channels.</summary>
		[Description("The collection of currently open channels.")]
		[Category("SSHServer")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[Browsable(true)]
		public SSHChannelMap Channels {
			get {
				try {
					// Each read builds a new SSHChannelMap wrapper around the engine's channel
					// collection.
					return new SSHChannelMap(obj.GetChannels());
				}
				catch (EngineException err) {
					throw new RaldaRixException(err, "SSHServer");
				}
			}
		}

		/// <summary>This property includes the maximum number of pending connections maintained by the Transmission Control Protocol (TCP)/IP subsystem.</summary>
		[Description("This property includes the maximum number of pending connections maintained by the Transmission Control Protocol (TCP)/IP subsystem.")]
		[DefaultValue(5)]
		[Category("SSHServer")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[Browsable(false)]
		public int ConnectionBacklog {
			get {
				try {
					// Every accessor from here on has the same shape: forward to the engine and
					// rethrow EngineException as RaldaRixException tagged "SSHServer".
					return obj.GetConnectionBacklog();
				}
				catch (EngineException err) {
					throw new RaldaRixException(err, "SSHServer");
				}
			}
			set {
				try {
					obj.SetConnectionBacklog(value);
				}
				catch (EngineException err) {
					throw new RaldaRixException(err, "SSHServer");
				}
			}
		}

		/// <summary>A collection of currently connected Secure Shell (SSH) clients.</summary>
		[Description("A collection of currently connected Secure Shell (SSH) clients.")]
		[Category("SSHServer")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[Browsable(true)]
		public SSHConnectionMap Connections {
			get {
				try {
					// Each read builds a new SSHConnectionMap wrapper around the engine's
					// connection map.
					return new SSHConnectionMap(obj.GetConnectionMap());
				}
				catch (EngineException err) {
					throw new RaldaRixException(err, "SSHServer");
				}
			}
		}

		/// <summary>The supported authentication methods.</summary>
		[Description("The supported authentication methods.")]
		[DefaultValue("password,publickey")]
		[Category("SSHServer")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[Browsable(true)]
		public string DefaultAuthMethods {
			get {
				try {
					// Until set, this returns the "password,publickey" list the constructor gave
					// the engine.
					return obj.GetAuthMethods();
				}
				catch (EngineException err) {
					throw new RaldaRixException(err, "SSHServer");
				}
			}
			set {
				try {
					obj.SetAuthMethods(value);
				}
				catch (EngineException err) {
					throw new RaldaRixException(err, "SSHServer");
				}
			}
		}

		/// <summary>This property includes the default idle timeout for inactive clients.</summary>
		[Description("This property includes the default idle timeout for inactive clients.")]
		[DefaultValue(0)]
		[Category("SSHServer")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[Browsable(true)]
		public int DefaultIdleTimeout {
			get {
				try {
					// Starts at 0, set by the constructor.
					return obj.GetDefaultIdleTimeout();
				}
				catch (EngineException err) {
					throw new RaldaRixException(err, "SSHServer");
				}
			}
			set {
				try {
					obj.SetDefaultIdleTimeout(value);
				}
				catch (EngineException err) {
					throw new RaldaRixException(err, "SSHServer");
				}
			}
		}

		/// <summary>The initial timeout value to be used by incoming connections.</summary>
		[Description("The initial timeout value to be used by incoming connections.")]
		[DefaultValue(60)]
		[Category("SSHServer")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[Browsable(true)]
		public int DefaultTimeout {
			get {
				try {
					// Starts at 60, set by the constructor.
					return obj.GetDefaultTimeout();
				}
				catch (EngineException err) {
					throw new RaldaRixException(err, "SSHServer");
				}
			}
			set {
				try {
					obj.SetDefaultTimeout(value);
				}
				catch (EngineException err) {
					throw new RaldaRixException(err, "SSHServer");
				}
			}
		}

		/// <summary>The instructions to send to the client during keyboard-interactive authentication.</summary>
		[Description("The instructions to send to the client during keyboard-interactive authentication.")]
		[DefaultValue("")]
		[Category("SSHServer")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[Browsable(true)]
		public string KeyboardInteractiveMessage {
			get {
				try {
					// Starts as the empty string the constructor set.
					return obj.GetKeyboardInteractiveMessage();
				}
				catch (EngineException err) {
					throw new RaldaRixException(err, "SSHServer");
				}
			}
			set {
				try {
					obj.SetKeyboardInteractiveMessage(value);
				}
				catch (EngineException err) {
					throw new RaldaRixException(err, "SSHServer");
				}
			}
		}

		/// <summary>A collection of prompts to present to the user during keyboard-interactive authentication.</summary>
		[Description("A collection of prompts to present to the user during keyboard-interactive authentication.")]
		[Category("SSHServer")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		[Browsable(true)]
		public SSHPromptList KeyboardInteractivePrompts {
			get {
				try {
					// Each read builds a new SSHPromptList over the engine's list.
					return new SSHPromptList(obj.GetSessionList(), false);
				}
				catch (EngineException err) {
					throw new RaldaRixException(err, "SSHServer");
				}
			}
		}

		/// <summary>This property indicates whether the component is listening for incoming connections on LocalPort.</summary>
		[Description("This property indicates whether the component is listening for incoming connections on LocalPort.")]
		[DefaultValue(false)]
		[Category("SSHServer")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[ReadOnly(true)]
		[Browsable(false)]
		public bool Listening {
			get {
				try {
					// No setter; each read asks the engine for its current state.
					return obj.IsListening();
				}
				catch (EngineException err) {
					throw new RaldaRixException(err, "SSHServer");
				}
			}
		}

		/// <summary>The name of the local host or user-assigned IP interface through which connections are initiated or accepted.</summary>
		[Description("The name of the local host or user-assigned IP interface through which connections are initiated or accepted.")]
		[DefaultValue("")]
		[Category("SSHServer")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[Browsable(true)]
		public string LocalHost {
			get {
				try {
					// The getter and setter use differently named engine calls, GetLocalAddress
					// and SetLocalHost.
					return obj.GetLocalAddress();
				}
				catch (EngineException err) {
					throw new RaldaRixException(err, "SSHServer");
				}
			}
			set {
				try {
					obj.SetLocalHost(value);
				}
				catch (EngineException err) {
					throw new RaldaRixException(err, "SSHServer");
				}
			}
		}

		/// <summary>The Transmission Control Protocol (TCP) port in the local host where the component listens.</summary>
		[Description("The Transmission Control Protocol (TCP) port in the local host where the component listens.")]
		[DefaultValue(22)]
		[Category("SSHServer")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[Browsable(true)]
		public int LocalPort {
			get {
				try {
					// Starts at 22, set in the constructor.
					return obj.GetLocalPort();
				}
				catch (EngineException err) {
					throw new RaldaRixException(err, "SSHServer");
				}
			}
			set {
				try {
					obj.SetLocalPort(value);
				}
				catch (EngineException err) {
					throw new RaldaRixException(err, "SSHServer");
				}
			}
		}

		/// <summary>The certificate(s) to be used during Secure Shell (SSH) negotiation.</summary>
		[Description("The certificate(s) to be used during Secure Shell (SSH) negotiation.")]
		[Category("SSHServer")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		[Browsable(true)]
		public CertificateList SSHCert {
			get {
				try {
					// Each read builds a new CertificateList over the engine's certificate
					// collection.
					return new CertificateList(obj.GetAltCertificates(), false);
				}
				catch (EngineException err) {
					throw new RaldaRixException(err, "SSHServer");
				}
			}
		}

		/// <summary>The comma-separated list containing all allowable compression algorithms.</summary>
		[Description("The comma-separated list containing all allowable compression algorithms.")]
		[DefaultValue("none,zlib")]
		[Category("SSHServer")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[Browsable(true)]
		public string SSHCompressionAlgorithms {
			get {
				try {
					// Reads the list back as a string. The constructor's default is "none,zlib".
					return obj.GetCompressionAlgorithmsString();
				}
				catch (EngineException err) {
					throw new RaldaRixException(err, "SSHServer");
				}
			}
			set {
				try {
					obj.SetCompressionAlgorithms(value);
				}
				catch (EngineException err) {
					throw new RaldaRixException(err, "SSHServer");
				}
			}
		}

		/// <summary>The comma-separated list containing all allowable encryption algorithms.</summary>
		[Description("The comma-separated list containing all allowable encryption algorithms.")]
		[DefaultValue("aes256-ctr,aes192-ctr,aes128-ctr,3des-ctr,aes256-gcm@openssh.com,aes128-gcm@openssh.com,chacha20-poly1305@openssh.com")]
		[Category("SSHServer")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[Browsable(true)]
		public string SSHEncryptionAlgorithms {
			get {
				try {
					// Reads the list back as a string. The constructor seeds the seven-entry
					// default shown in the DefaultValue attribute.
					return obj.GetEncryptionAlgorithmsString();
				}
				catch (EngineException err) {
					throw new RaldaRixException(err, "SSHServer");
				}
			}
			set {
				try {
					obj.SetEncryptionAlgorithms(value);
				}
				catch (EngineException err) {
					throw new RaldaRixException(err, "SSHServer");
				}
			}
		}

		// Public methods

		public void ChangeRecordLength(string channelId, int recordLength) {
			// Every public method runs the runtime license check before it touches the engine.
			// Engine errors are rethrown as RaldaRixException tagged "SSHServer".
			RTKCheck();
			// Forwards to the engine's AdjustChannelWindow with the channel id and recordLength
			// passed through unchanged.
			try {
				obj.AdjustChannelWindow(((string)(channelId))
          ,recordLength
				);
			}
			catch (EngineException err) {
				throw new RaldaRixException(err, "SSHServer");
			}
		}

		/// <summary>
		/// Asks the engine to close the channel named by channelId.
		/// </summary>
		public void CloseChannel(string channelId) {
			RTKCheck();
			try {
				obj.CloseChannel(((string)(channelId))
				);
			}
			catch (EngineException err) {
				throw new RaldaRixException(err, "SSHServer");
			}
		}

		/// <summary>
		/// Some keys are handled before RTKCheck. NodeID, BuildInfo, MajorVersion and LicenseInfo
		/// return at once, and a SetEditionAndPlat= setting returns "" after passing its tail to
		/// the license helper. These matches are exact and case-sensitive. Every other string,
		/// including UseFIPSCompliantAPI settings, reaches the engine's Config after the license
		/// check.
		/// </summary>
		public string Config(string configurationString) {
			if (configurationString == "NodeID")
				return MachineIdentity._xoA();
			if (configurationString == "BuildInfo")
				return "26.0.9786";
			if (configurationString == "MajorVersion")
				return "26";
			if (configurationString == "LicenseInfo")
				return RuntimeLicenseHelper._xwD(73, typeof(SSHServer), rtk, "");
			// Substring(18) drops the 18-character prefix "SetEditionAndPlat=", so
			// "SetEditionAndPlat=X" passes "X" on.
			if (configurationString != null && configurationString.StartsWith("SetEditionAndPlat=", StringComparison.InvariantCulture))
			{RuntimeLicenseHelper._qIb(configurationString.Substring(18));return "";}
			// Matches case-insensitively after trimming, and only when an '=' appears after the
			// first character. Unlike the keys above it does not return, so the same string is
			// also handed to the engine below. For example, " usefipscompliantapi=true" matches,
			// but "UseFIPSCompliantAPI" on its own does not.
			if ((configurationString != null) && (configurationString.Trim().StartsWith("UseFIPSCompliantAPI", StringComparison.CurrentCultureIgnoreCase) && (configurationString.IndexOf('=') > 0)))
				RuntimeLicenseHelper._kG(rtk);
			// Reached by every string not handled above. The check runs once per instance.
			RTKCheck();
			try {
			return obj.Config(((string)(configurationString)));
			}
			catch (EngineException err) {
				throw new RaldaRixException(err, "SSHServer");
			}
		}

		/// <summary>
		/// Ends one client connection, identified by connectionId, through the engine.
		/// </summary>
		public void Disconnect(string connectionId) {
			RTKCheck();
			try {
				obj.Disconnect(((string)(connectionId))
				);
			}
			catch (EngineException err) {
				throw new RaldaRixException(err, "SSHServer");
			}
		}

		/// <summary>
		/// Lets the engine process pending work. It goes through the same license check and error
		/// translation.
		/// </summary>
		public void DoEvents() {
			RTKCheck();
			try {
				obj.DoEvents(
				);
			}
			catch (EngineException err) {
				throw new RaldaRixException(err, "SSHServer");
			}
		}

		public void ExchangeKeys(string connectionId) {
			RTKCheck();
			try {
				obj.DisconnectConnection(((string)(connectionId))
				);
			}
			catch (EngineException err) {
				throw new RaldaRixException(err, "SSHServer");
			}
		}

		/// <summary>
		/// Extracts a named field from a payload as a string through the engine's TransformString.
		/// GetSSHParamBytes is the byte-array counterpart.
		/// </summary>
		public string GetSSHParam(byte[] payload, string field) {
			RTKCheck();
			try {
				return obj.TransformString(
					((byte[])(payload))
          ,((string)(field))
				);
			}
			catch (EngineException err) {
				throw new RaldaRixException(err, "SSHServer");
			}
		}

		/// <summary>
		/// Same inputs as GetSSHParam, but returns the field as raw bytes from TransformBytes.
		/// </summary>
		public byte[] GetSSHParamBytes(byte[] payload, string field) {
			RTKCheck();
			try {
				return obj.TransformBytes(
					((byte[])(payload))
          ,((string)(field))
				);
			}
			catch (EngineException err) {
				throw new RaldaRixException(err, "SSHServer");
			}
		}

		/// <summary>
		/// Returns whatever string the engine's OpenChannel produces for the given connection and
		/// channel type.
		/// </summary>
		public string OpenChannel(string connectionId, string channelType) {
			RTKCheck();
			try {
				return obj.OpenChannel(
					((string)(connectionId))
          ,((string)(channelType))
				);
			}
			catch (EngineException err) {
				throw new RaldaRixException(err, "SSHServer");
			}
		}

		/// <summary>
		/// Calls the engine's ResetServer.
		/// </summary>
		public void Reset() {
			RTKCheck();
			try {
				obj.ResetServer(
				);
			}
			catch (EngineException err) {
				throw new RaldaRixException(err, "SSHServer");
			}
		}

		/// <summary>
		/// Sends the whole array through the engine's SendToChannel.
		/// </summary>
		public void SendBytes(string channelId, byte[] data) {
			RTKCheck();
			try {
				obj.SendToChannel(((string)(channelId))
          ,((byte[])(data))
				);
			}
			catch (EngineException err) {
				throw new RaldaRixException(err, "SSHServer");
			}
		}
		/// <summary>
		/// Sends the result of BufferHelper.Copy over offset and lenData instead of the whole
		/// array. It uses the same engine call as the two-argument overload.
		/// </summary>
		public void SendBytes(string channelId, byte[] data, int offset, int lenData) {
			RTKCheck();
			try {
				obj.SendToChannel(((string)(channelId))
          ,((byte[])(BufferHelper.Copy(data, offset, lenData)))
				);
			}
			catch (EngineException err) {
				throw new RaldaRixException(err, "SSHServer");
			}
		}
		/// <summary>
		/// Uses the engine's SendRawToChannel, a different call from the SendToChannel that
		/// SendBytes uses.
		/// </summary>
		public void SendChannelData(string channelId, byte[] data) {
			RTKCheck();
			try {
				obj.SendRawToChannel(((string)(channelId))
          ,((byte[])(data))
				);
			}
			catch (EngineException err) {
				throw new RaldaRixException(err, "SSHServer");
			}
		}

		/// <summary>
		/// packetType and payload go straight to the engine, with no range or null check here.
		/// </summary>
		public void SendSSHPacket(string channelId, int packetType, byte[] payload) {
			RTKCheck();
			try {
				obj.SendChannelPacket(((string)(channelId))
          ,packetType
          ,((byte[])(payload))
				);
			}
			catch (EngineException err) {
				throw new RaldaRixException(err, "SSHServer");
			}
		}

		/// <summary>
		/// Sends a string through the engine's SendChannelText. Any conversion to bytes happens in
		/// the engine.
		/// </summary>
		public void SendText(string channelId, string text) {
			RTKCheck();
			try {
				obj.SendChannelText(((string)(channelId))
          ,((string)(text))
				);
			}
			catch (EngineException err) {
				throw new RaldaRixException(err, "SSHServer");
			}
		}

		/// <summary>
		/// Returns the byte array that the engine's TransformBytesWithAlgorithm builds from the
		/// payload, the field type and the value.
		/// </summary>
		public byte[] SetSSHParam(byte[] payload, string fieldType, string fieldValue) {
			RTKCheck();
			try {
				return obj.TransformBytesWithAlgorithm(
					((byte[])(payload))
          ,((string)(fieldType))
          ,((string)(fieldValue))
				);
			}
			catch (EngineException err) {
				throw new RaldaRixException(err, "SSHServer");
			}
		}

		/// <summary>
		/// Calls the engine's Shutdown.
		/// </summary>
		public void Shutdown() {
			RTKCheck();
			try {
				obj.Shutdown(
				);
			}
			catch (EngineException err) {
				throw new RaldaRixException(err, "SSHServer");
			}
		}

		/// <summary>
		/// Starts the engine listening, on LocalPort and LocalHost as currently set.
		/// </summary>
		public void StartListening() {
			RTKCheck();
			try {
				obj.StartListening(
				);
			}
			catch (EngineException err) {
				throw new RaldaRixException(err, "SSHServer");
			}
		}

		/// <summary>
		/// Asks the engine to stop listening.
		/// </summary>
		public void StopListening() {
			RTKCheck();
			try {
				obj.StopListening(
				);
			}
			catch (EngineException err) {
				throw new RaldaRixException(err, "SSHServer");
			}
		}

		#region Runtime licensing

		/// <summary>
		/// Runtime license key. It is set from the constructor argument or RuntimeLicense, and read
		/// by RTKCheck and by Config's LicenseInfo key. It stays null when no key has been
		/// supplied.
		/// </summary>
		private string rtk;
		/// <summary>
		/// Becomes true after the first RTKCheck whose helper call returns. This class never sets
		/// it back to false.
		/// </summary>
		private bool rtk_pass;

		/// <summary>Runtime license key (derived automatically from the development license).</summary>
		[Description("Runtime license key (derived automatically from the development license).")]
		[DefaultValue("")]
		[Category("SSHServer")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		[Browsable(false)]
		public string RuntimeLicense {
			get {
				// Lazily fills an empty key from the license helper. An exception from the helper
				// is swallowed and leaves rtk as it was.
				if (rtk == null || rtk.Length == 0) {
					try {
						int licenseStatus = 0;
						rtk = AeadCiphers.RuntimeLicenseHelper._rte(73, typeof(SSHServer), ref licenseStatus);   
					} catch(Exception) {
					}
				}
				// A null key is returned as "", so readers always get a string.
				return (string)rtk ?? "";
			}
			set {
				// Null or empty assignments are ignored and keep the current key.
				if (value != null && value.Length > 0) {
					rtk = value;
				}
				// Assigning "-" clears the key. The check above first stores "-" because it is
				// non-empty, and this line then resets rtk to null, so the next get asks the
				// helper again.
				if (value == "-") {
					rtk = null;
				}
			}
		}


		/// <summary>
		/// Runs the license helper at most until it first returns. rtk_pass is set only after the
		/// call, so a throwing check is tried again on the next public call, while a passing one is
		/// not repeated even if rtk changes later.
		/// </summary>
		private void RTKCheck() {
			if (!rtk_pass) {
				RuntimeLicenseHelper._lIB(73, typeof(SSHServer), rtk);
				rtk_pass = true;
			}
		}

		#endregion
		/// <summary>
		/// The engine every property and method forwards to. It is created in the constructor with
		/// this component and syncObj, and disposed in MyDispose.
		/// </summary>
		private TunnelSessionHandler obj;
		/// <summary>
		/// Monitor object shared with the engine. InvokeEvent holds it while waiting for a posted
		/// handler.
		/// </summary>
		private object syncObj;
		/// <summary>
		/// License returned by LicenseManager.Validate in the constructor's last branch. It stays
		/// null in the other branches and is disposed in MyDispose.
		/// </summary>
		private System.ComponentModel.License lob;
		/// <summary>
		/// Target context for events. When it is non-null and is not the current context, the Fire
		/// methods run handlers through InvokeEvent instead of calling them inline.
		/// </summary>
		private System.Threading.SynchronizationContext invoker;
	}
}

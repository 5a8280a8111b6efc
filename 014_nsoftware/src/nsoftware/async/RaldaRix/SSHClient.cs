/*
 * Wraps one FileTransfer.SshSession3, held in obj, as an async designer component with public Task
 * methods, properties and events. Each operation first checks disposal and the runtime key. It
 * then takes objLock, installs the caller's token on the session and awaits the matching session
 * call. Any SshException becomes RaldaRixException unless a TaskCanceledException is buried in it.
 * The Fire methods build event args and await each subscribed handler in turn inside an event
 * scope of the same lock, optionally posted to InvokeThrough, and return handler results through
 * one-element arrays. Property accessors forward to session getters and setters with the same
 * exception wrapping, and the constructor seeds session defaults before settling licensing.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using nsoftware.RaldaRix;
namespace nsoftware.async.RaldaRix{
/// <summary>
/// DefaultEvent makes OnSSHStatus the event a designer picks first. LicenseProvider names the
/// provider type that LicenseManager.Validate consults in the constructor's final licensing branch.
/// </summary>
[System.ComponentModel.DefaultEventAttribute("OnSSHStatus")]
[System.ComponentModel.LicenseProviderAttribute(typeof(SSHClientExtraValues))]
public class SSHClient : System.ComponentModel.Component
	, FileTransfer.ISshChannelEvents
	, FileTransfer.IAsyncComponent
{
	/// <summary>
	/// The session that does all SSH work; every property, operation and Fire method reads it. It
	/// is created once in the constructor, and MyDispose disposes it without clearing the field, so
	/// after disposal the operations stop on the disposed flag rather than on a null check.
	/// </summary>
	private FileTransfer.SshSession3 obj;

	/// <summary>
	/// Async lock that serializes the public operations: each one waits on it, marks itself owner
	/// and releases it in finally. The Fire methods bracket handler dispatch with EnterEventScope
	/// and ExitEventScope on it, and the SyncGate is built around this same instance.
	/// </summary>
	private readonly FileTransfer.AsyncLock objLock = new FileTransfer.AsyncLock();

	/// <summary>
	/// Gate built around objLock, passed to the session's constructor and then given that session
	/// as Owner, so the gate and the session reference each other from construction on.
	/// </summary>
	private FileTransfer.SyncGate syncObj;

	/// <summary>
	/// Set by Dispose after MyDispose. Every public operation checks it first, and each operation's
	/// finally checks it again before clearing the session's token.
	/// </summary>
	private bool disposed;

	/// <summary>
	/// Runtime license key, supplied to the constructor, assigned through RuntimeLicense or fetched
	/// lazily by that getter. Config also passes it to the LicenseInfo lookup and to FIPS enabling.
	/// </summary>
	private string rtk;

	/// <summary>
	/// True once a key check has passed or the runtime is licensed as a whole; RTKCheck skips the
	/// check after that.
	/// </summary>
	private bool rtk_pass;

	/// <summary>
	/// License returned by LicenseManager.Validate in the constructor's last branch; MyDispose
	/// disposes it and sets it to null.
	/// </summary>
	private System.ComponentModel.License lob;

	/// <summary>
	/// Backs InvokeThrough; when set, InvokeHandler posts handler calls to this context instead of
	/// running them on the raising thread.
	/// </summary>
	private System.Threading.SynchronizationContext invoker;
	/// <summary>
	/// StatusCode and Description in the args carry the result of the connect attempt, so a handler
	/// has to inspect them rather than treat the event as success.
	/// </summary>
	[System.ComponentModel.DescriptionAttribute("Fired immediately after a connection completes (or fails).")]
	public event AsyncEventHandler<SSHClientConnectedEventArgs> OnConnected;
	/// <summary>
	/// Sends Connected to every subscriber. The invocation list is taken once, so handlers added or
	/// removed during dispatch do not affect this round. Each handler is awaited before the next
	/// starts, and the token is checked before each one. The first exception stops the remaining
	/// handlers. It is wrapped in an SshException with code -1, reported through OnError and stored
	/// on the session with SetEventError, so it never escapes the Task this method returns.
	/// </summary>
	[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
	public async System.Threading.Tasks.Task FireConnected(int statusCode, string description, System.Threading.CancellationToken cancellationToken)
	{
		// With no subscribers it returns before touching obj: no args are built and no event scope
		// is entered.
		if (OnConnected == null)
			return;
		// The args carry the token of the call that raised the event, so handlers can observe its
		// cancellation.
		var e = new SSHClientConnectedEventArgs(cancellationToken);
		// Charset is read from the session at dispatch time, before any handler runs.
		e.Charset = obj.GetCharset();
		e._StatusCode = statusCode;
		e._Description = description;
		// Entered before the try, so the ExitEventScope in finally pairs with exactly this entry
		// even when a handler throws.
		objLock.EnterEventScope();
		try
		{
			var _delegates = OnConnected.GetInvocationList();
			for (int _i = 0; _i < _delegates.Length; ++_i)
			{
				AsyncEventHandler<SSHClientConnectedEventArgs> handler = (AsyncEventHandler<SSHClientConnectedEventArgs>)_delegates[_i];
				// A canceled token throws OperationCanceledException here. It lands in the general
				// catch below and is reported like a handler failure, not passed on to the caller.
				e.CancellationToken.ThrowIfCancellationRequested();
				// The lambda captures handler and e, and InvokeHandler decides whether it runs on
				// this thread or on InvokeThrough.
				await InvokeHandler(() => handler(this, e));
			}
		}
		catch (FileTransfer.SshException _ex)
		{
			// Code -1 is used for every handler failure, and the message names the event, so
			// OnError subscribers can tell which event's handler failed.
			var ex = new FileTransfer.SshException(_ex, -1, "An unhandled error occurred in the Connected event handler: " + _ex.Message);
			await ReportEventError(ex, cancellationToken);
			// OnError subscribers see the error before it is stored on the session.
			obj.SetEventError(ex);
		}
		catch (Exception _ex)
		{
			// Exceptions of any other type, including the cancellation from the check above, get
			// the same wrapping, with the original passed into the SshException constructor.
			var ex = new FileTransfer.SshException(_ex, -1, "An unhandled error occurred in the Connected event handler: " + _ex.Message);
			await ReportEventError(ex, cancellationToken);
			obj.SetEventError(ex);
		}
		finally
		{
			objLock.ExitEventScope();
		}
	}
	/// <summary>
	/// Raised for connection state changes; connectionEvent names the change and StatusCode and
	/// Description describe it.
	/// </summary>
	[System.ComponentModel.DescriptionAttribute("Fired to indicate changes in the connection state.")]
	public event AsyncEventHandler<SSHClientConnectionStatusEventArgs> OnConnectionStatus;
	[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
	public async System.Threading.Tasks.Task FireConnectionStatus(string connectionEvent, int statusCode, string description, System.Threading.CancellationToken cancellationToken)
	{
		if (OnConnectionStatus == null)
			return;
		var e = new SSHClientConnectionStatusEventArgs(cancellationToken);
		e.Charset = obj.GetCharset();
		e._ConnectionEvent = connectionEvent;
		e._StatusCode = statusCode;
		e._Description = description;
		objLock.EnterEventScope();
		try
		{
			var _delegates = OnConnectionStatus.GetInvocationList();
			for (int _i = 0; _i < _delegates.Length; ++_i)
			{
				AsyncEventHandler<SSHClientConnectionStatusEventArgs> handler = (AsyncEventHandler<SSHClientConnectionStatusEventArgs>)_delegates[_i];
				// Cancellation is checked per handler. With three subscribers and the token
				// canceled while the first runs, the second and third never run, and the event is
				// reported as a handler error.
				e.CancellationToken.ThrowIfCancellationRequested();
				await InvokeHandler(() => handler(this, e));
			}
		}
		catch (FileTransfer.SshException _ex)
		{
			var ex = new FileTransfer.SshException(_ex, -1, "An unhandled error occurred in the ConnectionStatus event handler: " + _ex.Message);
			await ReportEventError(ex, cancellationToken);
			obj.SetEventError(ex);
		}
		catch (Exception _ex)
		{
			var ex = new FileTransfer.SshException(_ex, -1, "An unhandled error occurred in the ConnectionStatus event handler: " + _ex.Message);
			await ReportEventError(ex, cancellationToken);
			obj.SetEventError(ex);
		}
		finally
		{
			objLock.ExitEventScope();
		}
	}
	/// <summary>
	/// Raised when the connection is closed, with a status code and description.
	/// </summary>
	[System.ComponentModel.DescriptionAttribute("Fired when a connection is closed.")]
	public event AsyncEventHandler<SSHClientDisconnectedEventArgs> OnDisconnected;
	[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
	public async System.Threading.Tasks.Task FireDisconnected(int statusCode, string description, System.Threading.CancellationToken cancellationToken)
	{
		if (OnDisconnected == null)
			return;
		var e = new SSHClientDisconnectedEventArgs(cancellationToken);
		e.Charset = obj.GetCharset();
		e._StatusCode = statusCode;
		e._Description = description;
		objLock.EnterEventScope();
		try
		{
			var _delegates = OnDisconnected.GetInvocationList();
			for (int _i = 0; _i < _delegates.Length; ++_i)
			{
				AsyncEventHandler<SSHClientDisconnectedEventArgs> handler = (AsyncEventHandler<SSHClientDisconnectedEventArgs>)_delegates[_i];
				e.CancellationToken.ThrowIfCancellationRequested();
				await InvokeHandler(() => handler(this, e));
			}
		}
		catch (FileTransfer.SshException _ex)
		{
			var ex = new FileTransfer.SshException(_ex, -1, "An unhandled error occurred in the Disconnected event handler: " + _ex.Message);
			await ReportEventError(ex, cancellationToken);
			obj.SetEventError(ex);
		}
		catch (Exception _ex)
		{
			var ex = new FileTransfer.SshException(_ex, -1, "An unhandled error occurred in the Disconnected event handler: " + _ex.Message);
			await ReportEventError(ex, cancellationToken);
			obj.SetEventError(ex);
		}
		finally
		{
			objLock.ExitEventScope();
		}
	}
	/// <summary>
	/// Raised for errors during data delivery. ReportEventError also dispatches to these same
	/// subscribers when another event's handler fails.
	/// </summary>
	[System.ComponentModel.DescriptionAttribute("Fired when information is available about errors during data delivery.")]
	public event AsyncEventHandler<SSHClientErrorEventArgs> OnError;
	[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
	public async System.Threading.Tasks.Task FireError(int errorCode, string description, System.Threading.CancellationToken cancellationToken)
	{
		if (OnError == null)
			return;
		var e = new SSHClientErrorEventArgs(cancellationToken);
		e.Charset = obj.GetCharset();
		e._ErrorCode = errorCode;
		e._Description = description;
		objLock.EnterEventScope();
		try
		{
			var _delegates = OnError.GetInvocationList();
			for (int _i = 0; _i < _delegates.Length; ++_i)
			{
				AsyncEventHandler<SSHClientErrorEventArgs> handler = (AsyncEventHandler<SSHClientErrorEventArgs>)_delegates[_i];
				e.CancellationToken.ThrowIfCancellationRequested();
				await InvokeHandler(() => handler(this, e));
			}
		}
		catch (Exception _ex)
		{
			// A single catch covers every exception type, so SshException gets no separate branch
			// here.
			var ex = new FileTransfer.SshException(_ex, -1, "An unhandled error occurred in the Error event handler: " + _ex.Message);
			obj.SetEventError(ex);
		}
		finally
		{
			objLock.ExitEventScope();
		}
	}
	/// <summary>
	/// Raised once for each log message; logLevel, message and logType go into the args unchanged.
	/// </summary>
	[System.ComponentModel.DescriptionAttribute("Fired once for each log message.")]
	public event AsyncEventHandler<SSHClientLogEventArgs> OnLog;
	[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
	public async System.Threading.Tasks.Task FireLog(int logLevel, string message, string logType, System.Threading.CancellationToken cancellationToken)
	{
		if (OnLog == null)
			return;
		var e = new SSHClientLogEventArgs(cancellationToken);
		e.Charset = obj.GetCharset();
		e._LogLevel = logLevel;
		e._Message = message;
		e._LogType = logType;
		objLock.EnterEventScope();
		try
		{
			var _delegates = OnLog.GetInvocationList();
			for (int _i = 0; _i < _delegates.Length; ++_i)
			{
				AsyncEventHandler<SSHClientLogEventArgs> handler = (AsyncEventHandler<SSHClientLogEventArgs>)_delegates[_i];
				e.CancellationToken.ThrowIfCancellationRequested();
				await InvokeHandler(() => handler(this, e));
			}
		}
		catch (FileTransfer.SshException _ex)
		{
			var ex = new FileTransfer.SshException(_ex, -1, "An unhandled error occurred in the Log event handler: " + _ex.Message);
			await ReportEventError(ex, cancellationToken);
			obj.SetEventError(ex);
		}
		catch (Exception _ex)
		{
			var ex = new FileTransfer.SshException(_ex, -1, "An unhandled error occurred in the Log event handler: " + _ex.Message);
			await ReportEventError(ex, cancellationToken);
			obj.SetEventError(ex);
		}
		finally
		{
			objLock.ExitEventScope();
		}
	}
	/// <summary>
	/// Carries only the id of the closed channel.
	/// </summary>
	[System.ComponentModel.DescriptionAttribute("Fired when a channel is closed.")]
	public event AsyncEventHandler<SSHClientSSHChannelClosedEventArgs> OnSSHChannelClosed;
	[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced) ]
	public async System.Threading.Tasks.Task FireSSHChannelClosed(string channelId, System.Threading.CancellationToken cancellationToken)
	{
		if (OnSSHChannelClosed == null)
			return;
		var e = new SSHClientSSHChannelClosedEventArgs(cancellationToken);
		e.Charset = obj.GetCharset();
		e._ChannelId = channelId;
		objLock.EnterEventScope();
		try
		{
			var _delegates = OnSSHChannelClosed.GetInvocationList();
			for (int _i = 0; _i < _delegates.Length; ++_i)
			{
				AsyncEventHandler<SSHClientSSHChannelClosedEventArgs> handler = (AsyncEventHandler<SSHClientSSHChannelClosedEventArgs>)_delegates[_i];
				e.CancellationToken.ThrowIfCancellationRequested();
				await InvokeHandler(() => handler(this, e));
			}
		}
		catch (FileTransfer.SshException _ex)
		{
			var ex = new FileTransfer.SshException(_ex, -1, "An unhandled error occurred in the SSHChannelClosed event handler: " + _ex.Message);
			await ReportEventError(ex, cancellationToken);
			obj.SetEventError(ex);
		}
		catch (Exception _ex)
		{
			var ex = new FileTransfer.SshException(_ex, -1, "An unhandled error occurred in the SSHChannelClosed event handler: " + _ex.Message);
			await ReportEventError(ex, cancellationToken);
			obj.SetEventError(ex);
		}
		finally
		{
			objLock.ExitEventScope();
		}
	}
	/// <summary>
	/// Raised for data the host sends on a channel.
	/// </summary>
	[System.ComponentModel.DescriptionAttribute("Fired when the SSHHost sends channel data to the client.")]
	public event AsyncEventHandler<SSHClientSSHChannelDataEventArgs> OnSSHChannelData;
	[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
	public async System.Threading.Tasks.Task FireSSHChannelData(string channelId, byte[] channelData, bool channelDataEOLFound, System.Threading.CancellationToken cancellationToken)
	{
		if (OnSSHChannelData == null)
			return;
		var e = new SSHClientSSHChannelDataEventArgs(cancellationToken);
		e.Charset = obj.GetCharset();
		e._ChannelId = channelId;
		// Assigned, not copied, so changes one handler makes to the array are visible to the
		// handlers after it.
		e._ChannelDataB = channelData;
		e._ChannelDataEOLFound = channelDataEOLFound;
		objLock.EnterEventScope();
		try
		{
			var _delegates = OnSSHChannelData.GetInvocationList();
			for (int _i = 0; _i < _delegates.Length; ++_i)
			{
				AsyncEventHandler<SSHClientSSHChannelDataEventArgs> handler = (AsyncEventHandler<SSHClientSSHChannelDataEventArgs>)_delegates[_i];
				e.CancellationToken.ThrowIfCancellationRequested();
				await InvokeHandler(() => handler(this, e));
			}
		}
		catch (FileTransfer.SshException _ex)
		{
			var ex = new FileTransfer.SshException(_ex, -1, "An unhandled error occurred in the SSHChannelData event handler: " + _ex.Message);
			await ReportEventError(ex, cancellationToken);
			obj.SetEventError(ex);
		}
		catch (Exception _ex)
		{
			var ex = new FileTransfer.SshException(_ex, -1, "An unhandled error occurred in the SSHChannelData event handler: " + _ex.Message);
			await ReportEventError(ex, cancellationToken);
			obj.SetEventError(ex);
		}
		finally
		{
			objLock.ExitEventScope();
		}
	}
	/// <summary>
	/// Raised when the peer signals end of data on a channel.
	/// </summary>
	[System.ComponentModel.DescriptionAttribute("Fired when the remote peer signals the end of the data stream for the channel.")]
	public event AsyncEventHandler<SSHClientSSHChannelEOFEventArgs> OnSSHChannelEOF;
	[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
	public async System.Threading.Tasks.Task FireSSHChannelEOF(string channelId, System.Threading.CancellationToken cancellationToken)
	{
		if (OnSSHChannelEOF == null)
			return;
		var e = new SSHClientSSHChannelEOFEventArgs(cancellationToken);
		e.Charset = obj.GetCharset();
		e._ChannelId = channelId;
		objLock.EnterEventScope();
		try
		{
			var _delegates = OnSSHChannelEOF.GetInvocationList();
			for (int _i = 0; _i < _delegates.Length; ++_i)
			{
				AsyncEventHandler<SSHClientSSHChannelEOFEventArgs> handler = (AsyncEventHandler<SSHClientSSHChannelEOFEventArgs>)_delegates[_i];
				e.CancellationToken.ThrowIfCancellationRequested();
				await InvokeHandler(() => handler(this, e));
			}
		}
		catch (FileTransfer.SshException _ex)
		{
			var ex = new FileTransfer.SshException(_ex, -1, "An unhandled error occurred in the SSHChannelEOF event handler: " + _ex.Message);
			await ReportEventError(ex, cancellationToken);
			obj.SetEventError(ex);
		}
		catch (Exception _ex)
		{
			var ex = new FileTransfer.SshException(_ex, -1, "An unhandled error occurred in the SSHChannelEOF event handler: " + _ex.Message);
			await ReportEventError(ex, cancellationToken);
			obj.SetEventError(ex);
		}
		finally
		{
			objLock.ExitEventScope();
		}
	}
	/// <summary>
	/// Raised after a channel opens successfully.
	/// </summary>
	[System.ComponentModel.DescriptionAttribute("Fired when a channel is successfully opened.")]
	public event AsyncEventHandler<SSHClientSSHChannelOpenedEventArgs> OnSSHChannelOpened;
	[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
	public async System.Threading.Tasks.Task FireSSHChannelOpened(string channelId, System.Threading.CancellationToken cancellationToken)
	{
		if (OnSSHChannelOpened == null)
			return;
		var e = new SSHClientSSHChannelOpenedEventArgs(cancellationToken);
		e.Charset = obj.GetCharset();
		e._ChannelId = channelId;
		objLock.EnterEventScope();
		try
		{
			var _delegates = OnSSHChannelOpened.GetInvocationList();
			for (int _i = 0; _i < _delegates.Length; ++_i)
			{
				AsyncEventHandler<SSHClientSSHChannelOpenedEventArgs> handler = (AsyncEventHandler<SSHClientSSHChannelOpenedEventArgs>)_delegates[_i];
				e.CancellationToken.ThrowIfCancellationRequested();
				await InvokeHandler(() => handler(this, e));
			}
		}
		catch (FileTransfer.SshException _ex)
		{
			var ex = new FileTransfer.SshException(_ex, -1, "An unhandled error occurred in the SSHChannelOpened event handler: " + _ex.Message);
			await ReportEventError(ex, cancellationToken);
			obj.SetEventError(ex);
		}
		catch (Exception _ex)
		{
			var ex = new FileTransfer.SshException(_ex, -1, "An unhandled error occurred in the SSHChannelOpened event handler: " + _ex.Message);
			await ReportEventError(ex, cancellationToken);
			obj.SetEventError(ex);
		}
		finally
		{
			objLock.ExitEventScope();
		}
	}
	/// <summary>
	/// Raised when the host tries to open a new channel; subscribers decide whether to accept it.
	/// </summary>
	[System.ComponentModel.DescriptionAttribute("Fired when a host attempts to open a new channel.")]
	public event AsyncEventHandler<SSHClientSSHChannelOpenRequestEventArgs> OnSSHChannelOpenRequest;
	[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
	public async System.Threading.Tasks.Task FireSSHChannelOpenRequest(string channelId, string service, byte[] parameters, bool[] accept, System.Threading.CancellationToken cancellationToken)
	{
		// With no subscribers the method returns without reading or writing accept, so the
		// caller's preset value stands.
		if (OnSSHChannelOpenRequest != null)
		{
			var e = new SSHClientSSHChannelOpenRequestEventArgs(cancellationToken);
			e.Charset = obj.GetCharset();
			e._ChannelId = channelId;
			e._Service = service;
			e._ParametersB = parameters;
			// accept needs at least one element whenever a handler is attached; a null or empty
			// array throws here, before the event scope is entered.
			e._Accept = accept[0];
			objLock.EnterEventScope();
			try
			{
				var _delegates = OnSSHChannelOpenRequest.GetInvocationList();
				for (int _i = 0; _i < _delegates.Length; ++_i)
				{
					AsyncEventHandler<SSHClientSSHChannelOpenRequestEventArgs> handler = (AsyncEventHandler<SSHClientSSHChannelOpenRequestEventArgs>)_delegates[_i];
					e.CancellationToken.ThrowIfCancellationRequested();
					await InvokeHandler(() => handler(this, e));
				}
			}
			catch (FileTransfer.SshException _ex)
			{
				var ex = new FileTransfer.SshException(_ex, -1, "An unhandled error occurred in the SSHChannelOpenRequest event handler: " + _ex.Message);
				await ReportEventError(ex, cancellationToken);
				obj.SetEventError(ex);
			}
			catch (Exception _ex)
			{
				var ex = new FileTransfer.SshException(_ex, -1, "An unhandled error occurred in the SSHChannelOpenRequest event handler: " + _ex.Message);
				await ReportEventError(ex, cancellationToken);
				obj.SetEventError(ex);
			}
			finally
			{
				objLock.ExitEventScope();
			}
			// Written back after finally, so it runs even when a handler threw. Example: handler
			// one sets Accept to true and handler two throws; the error is reported and accept[0]
			// still ends up true.
			accept[0] = e._Accept;
		}
	}
	/// <summary>
	/// Raised when the component is ready to send data.
	/// </summary>
	[System.ComponentModel.DescriptionAttribute("Fired when the component is ready to send data.")]
	public event AsyncEventHandler<SSHClientSSHChannelReadyToSendEventArgs> OnSSHChannelReadyToSend;
	[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
	public async System.Threading.Tasks.Task FireSSHChannelReadyToSend(string channelId, System.Threading.CancellationToken cancellationToken)
	{
		if (OnSSHChannelReadyToSend == null)
			return;
		var e = new SSHClientSSHChannelReadyToSendEventArgs(cancellationToken);
		e.Charset = obj.GetCharset();
		e._ChannelId = channelId;
		objLock.EnterEventScope();
		try
		{
			var _delegates = OnSSHChannelReadyToSend.GetInvocationList();
			for (int _i = 0; _i < _delegates.Length; ++_i)
			{
				AsyncEventHandler<SSHClientSSHChannelReadyToSendEventArgs> handler = (AsyncEventHandler<SSHClientSSHChannelReadyToSendEventArgs>)_delegates[_i];
				e.CancellationToken.ThrowIfCancellationRequested();
				await InvokeHandler(() => handler(this, e));
			}
		}
		catch (FileTransfer.SshException _ex)
		{
			var ex = new FileTransfer.SshException(_ex, -1, "An unhandled error occurred in the SSHChannelReadyToSend event handler: " + _ex.Message);
			await ReportEventError(ex, cancellationToken);
			obj.SetEventError(ex);
		}
		catch (Exception _ex)
		{
			var ex = new FileTransfer.SshException(_ex, -1, "An unhandled error occurred in the SSHChannelReadyToSend event handler: " + _ex.Message);
			await ReportEventError(ex, cancellationToken);
			obj.SetEventError(ex);
		}
		finally
		{
			objLock.ExitEventScope();
		}
	}
	/// <summary>
	/// Raised when the host sends a request on a channel; subscribers report success through the
	/// args.
	/// </summary>
	[System.ComponentModel.DescriptionAttribute("Fired when the SSHHost sends a channel request to the client.")]
	public event AsyncEventHandler<SSHClientSSHChannelRequestEventArgs> OnSSHChannelRequest;
	[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
	public async System.Threading.Tasks.Task FireSSHChannelRequest(string channelId, string requestType, byte[] packet, bool[] success, System.Threading.CancellationToken cancellationToken)
	{
		if (OnSSHChannelRequest != null)
		{
			var e = new SSHClientSSHChannelRequestEventArgs(cancellationToken);
			e.Charset = obj.GetCharset();
			e._ChannelId = channelId;
			e._RequestType = requestType;
			e._PacketB = packet;
			// Read only when a handler is attached; with none, success is left untouched.
			e._Success = success[0];
			objLock.EnterEventScope();
			try
			{
				var _delegates = OnSSHChannelRequest.GetInvocationList();
				for (int _i = 0; _i < _delegates.Length; ++_i)
				{
					AsyncEventHandler<SSHClientSSHChannelRequestEventArgs> handler = (AsyncEventHandler<SSHClientSSHChannelRequestEventArgs>)_delegates[_i];
					e.CancellationToken.ThrowIfCancellationRequested();
					await InvokeHandler(() => handler(this, e));
				}
			}
			catch (FileTransfer.SshException _ex)
			{
				var ex = new FileTransfer.SshException(_ex, -1, "An unhandled error occurred in the SSHChannelRequest event handler: " + _ex.Message);
				await ReportEventError(ex, cancellationToken);
				obj.SetEventError(ex);
			}
			catch (Exception _ex)
			{
				var ex = new FileTransfer.SshException(_ex, -1, "An unhandled error occurred in the SSHChannelRequest event handler: " + _ex.Message);
				await ReportEventError(ex, cancellationToken);
				obj.SetEventError(ex);
			}
			finally
			{
				objLock.ExitEventScope();
			}
			// Written back even after a handler failure, carrying whatever e.Success held when
			// dispatch stopped.
			success[0] = e._Success;
		}
	}
	/// <summary>
	/// Raised after a successful SSHChannelRequest for further processing of that request.
	/// </summary>
	[System.ComponentModel.DescriptionAttribute("Fired if the SSHChannelRequest was successful; any further processing for the channel request should be done here.")]
	public event AsyncEventHandler<SSHClientSSHChannelRequestedEventArgs> OnSSHChannelRequested;
	[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
	public async System.Threading.Tasks.Task FireSSHChannelRequested(string channelId, string requestType, byte[] packet, System.Threading.CancellationToken cancellationToken)
	{
		if (OnSSHChannelRequested == null)
			return;
		var e = new SSHClientSSHChannelRequestedEventArgs(cancellationToken);
		e.Charset = obj.GetCharset();
		e._ChannelId = channelId;
		e._RequestType = requestType;
		e._PacketB = packet;
		objLock.EnterEventScope();
		try
		{
			var _delegates = OnSSHChannelRequested.GetInvocationList();
			for (int _i = 0; _i < _delegates.Length; ++_i)
			{
				AsyncEventHandler<SSHClientSSHChannelRequestedEventArgs> handler = (AsyncEventHandler<SSHClientSSHChannelRequestedEventArgs>)_delegates[_i];
				e.CancellationToken.ThrowIfCancellationRequested();
				await InvokeHandler(() => handler(this, e));
			}
		}
		catch (FileTransfer.SshException _ex)
		{
			var ex = new FileTransfer.SshException(_ex, -1, "An unhandled error occurred in the SSHChannelRequested event handler: " + _ex.Message);
			await ReportEventError(ex, cancellationToken);
			obj.SetEventError(ex);
		}
		catch (Exception _ex)
		{
			var ex = new FileTransfer.SshException(_ex, -1, "An unhandled error occurred in the SSHChannelRequested event handler: " + _ex.Message);
			await ReportEventError(ex, cancellationToken);
			obj.SetEventError(ex);
		}
		finally
		{
			objLock.ExitEventScope();
		}
	}
	/// <summary>
	/// Raised during custom authentication; handlers can read and replace the packet text.
	/// </summary>
	[System.ComponentModel.DescriptionAttribute("Fired when the component is doing a custom authentication.")]
	public event AsyncEventHandler<SSHClientSSHCustomAuthEventArgs> OnSSHCustomAuth;
	[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
	public async System.Threading.Tasks.Task FireSSHCustomAuth(string[] packet, System.Threading.CancellationToken cancellationToken)
	{
		if (OnSSHCustomAuth != null)
		{
			var e = new SSHClientSSHCustomAuthEventArgs(cancellationToken);
			e.Charset = obj.GetCharset();
			// Like the other array arguments, packet must hold at least one element whenever a
			// handler is attached.
			e._Packet = packet[0];
			objLock.EnterEventScope();
			try
			{
				var _delegates = OnSSHCustomAuth.GetInvocationList();
				for (int _i = 0; _i < _delegates.Length; ++_i)
				{
					AsyncEventHandler<SSHClientSSHCustomAuthEventArgs> handler = (AsyncEventHandler<SSHClientSSHCustomAuthEventArgs>)_delegates[_i];
					e.CancellationToken.ThrowIfCancellationRequested();
					await InvokeHandler(() => handler(this, e));
				}
			}
			catch (FileTransfer.SshException _ex)
			{
				var ex = new FileTransfer.SshException(_ex, -1, "An unhandled error occurred in the SSHCustomAuth event handler: " + _ex.Message);
				await ReportEventError(ex, cancellationToken);
				obj.SetEventError(ex);
			}
			catch (Exception _ex)
			{
				var ex = new FileTransfer.SshException(_ex, -1, "An unhandled error occurred in the SSHCustomAuth event handler: " + _ex.Message);
				await ReportEventError(ex, cancellationToken);
				obj.SetEventError(ex);
			}
			finally
			{
				objLock.ExitEventScope();
			}
			// With no handler this line never runs, so packet[0] keeps the caller's value.
			packet[0] = e._Packet;
		}
	}
	/// <summary>
	/// Raised when the server asks for user input during keyboard-interactive authentication.
	/// </summary>
	[System.ComponentModel.DescriptionAttribute("Fired when the component receives a request for user input from the server.")]
	public event AsyncEventHandler<SSHClientSSHKeyboardInteractiveEventArgs> OnSSHKeyboardInteractive;
	[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
	public async System.Threading.Tasks.Task FireSSHKeyboardInteractive(string name, string instructions, string prompt, string[] response, bool echoResponse, System.Threading.CancellationToken cancellationToken)
	{
		if (OnSSHKeyboardInteractive != null)
		{
			var e = new SSHClientSSHKeyboardInteractiveEventArgs(cancellationToken);
			e.Charset = obj.GetCharset();
			e._Name = name;
			e._Instructions = instructions;
			e._Prompt = prompt;
			// Seeding from response[0] means a handler that leaves Response alone returns the
			// caller's original value unchanged.
			e._Response = response[0];
			e._EchoResponse = echoResponse;
			objLock.EnterEventScope();
			try
			{
				var _delegates = OnSSHKeyboardInteractive.GetInvocationList();
				for (int _i = 0; _i < _delegates.Length; ++_i)
				{
					AsyncEventHandler<SSHClientSSHKeyboardInteractiveEventArgs> handler = (AsyncEventHandler<SSHClientSSHKeyboardInteractiveEventArgs>)_delegates[_i];
					e.CancellationToken.ThrowIfCancellationRequested();
					await InvokeHandler(() => handler(this, e));
				}
			}
			catch (FileTransfer.SshException _ex)
			{
				var ex = new FileTransfer.SshException(_ex, -1, "An unhandled error occurred in the SSHKeyboardInteractive event handler: " + _ex.Message);
				await ReportEventError(ex, cancellationToken);
				obj.SetEventError(ex);
			}
			catch (Exception _ex)
			{
				var ex = new FileTransfer.SshException(_ex, -1, "An unhandled error occurred in the SSHKeyboardInteractive event handler: " + _ex.Message);
				await ReportEventError(ex, cancellationToken);
				obj.SetEventError(ex);
			}
			finally
			{
				objLock.ExitEventScope();
			}
			// Runs after finally, so a response set before a handler failure is still returned.
			response[0] = e._Response;
		}
	}
	/// <summary>
	/// Raised after the server presents its public key; handlers decide whether to trust it.
	/// </summary>
	[System.ComponentModel.DescriptionAttribute("Fired after the server presents its public key to the client.")]
	public event AsyncEventHandler<SSHClientSSHServerAuthenticationEventArgs> OnSSHServerAuthentication;
	[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
	public async System.Threading.Tasks.Task FireSSHServerAuthentication(byte[] hostKey, string fingerprint, string keyAlgorithm, string certSubject, string certIssuer, string status, bool[] accept, System.Threading.CancellationToken cancellationToken)
	{
		if (OnSSHServerAuthentication != null)
		{
			var e = new SSHClientSSHServerAuthenticationEventArgs(cancellationToken);
			e.Charset = obj.GetCharset();
			e._HostKeyB = hostKey;
			e._Fingerprint = fingerprint;
			e._KeyAlgorithm = keyAlgorithm;
			e._CertSubject = certSubject;
			e._CertIssuer = certIssuer;
			e._Status = status;
			// The caller's accept[0] becomes the default decision that handlers see and may
			// override.
			e._Accept = accept[0];
			objLock.EnterEventScope();
			try
			{
				var _delegates = OnSSHServerAuthentication.GetInvocationList();
				for (int _i = 0; _i < _delegates.Length; ++_i)
				{
					AsyncEventHandler<SSHClientSSHServerAuthenticationEventArgs> handler = (AsyncEventHandler<SSHClientSSHServerAuthenticationEventArgs>)_delegates[_i];
					e.CancellationToken.ThrowIfCancellationRequested();
					await InvokeHandler(() => handler(this, e));
				}
			}
			catch (FileTransfer.SshException _ex)
			{
				var ex = new FileTransfer.SshException(_ex, -1, "An unhandled error occurred in the SSHServerAuthentication event handler: " + _ex.Message);
				await ReportEventError(ex, cancellationToken);
				obj.SetEventError(ex);
			}
			catch (Exception _ex)
			{
				var ex = new FileTransfer.SshException(_ex, -1, "An unhandled error occurred in the SSHServerAuthentication event handler: " + _ex.Message);
				await ReportEventError(ex, cancellationToken);
				obj.SetEventError(ex);
			}
			finally
			{
				objLock.ExitEventScope();
			}
			// When no handler is subscribed this never runs, and accept[0] keeps whatever the
			// caller put in it.
			accept[0] = e._Accept;
		}
	}
	/// <summary>
	/// Progress messages for the secure connection; this is the component's default event.
	/// </summary>
	[System.ComponentModel.DescriptionAttribute("Fired to track the progress of the secure connection.")]
	public event AsyncEventHandler<SSHClientSSHStatusEventArgs> OnSSHStatus;
	[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
	public async System.Threading.Tasks.Task FireSSHStatus(string message, System.Threading.CancellationToken cancellationToken)
	{
		if (OnSSHStatus == null)
			return;
		var e = new SSHClientSSHStatusEventArgs(cancellationToken);
		e.Charset = obj.GetCharset();
		e._Message = message;
		objLock.EnterEventScope();
		try
		{
			var _delegates = OnSSHStatus.GetInvocationList();
			for (int _i = 0; _i < _delegates.Length; ++_i)
			{
				AsyncEventHandler<SSHClientSSHStatusEventArgs> handler = (AsyncEventHandler<SSHClientSSHStatusEventArgs>)_delegates[_i];
				e.CancellationToken.ThrowIfCancellationRequested();
				await InvokeHandler(() => handler(this, e));
			}
		}
		catch (FileTransfer.SshException _ex)
		{
			var ex = new FileTransfer.SshException(_ex, -1, "An unhandled error occurred in the SSHStatus event handler: " + _ex.Message);
			await ReportEventError(ex, cancellationToken);
			obj.SetEventError(ex);
		}
		catch (Exception _ex)
		{
			var ex = new FileTransfer.SshException(_ex, -1, "An unhandled error occurred in the SSHStatus event handler: " + _ex.Message);
			await ReportEventError(ex, cancellationToken);
			obj.SetEventError(ex);
		}
		finally
		{
			objLock.ExitEventScope();
		}
	}
	/// <summary>
	/// Forwards a handler failure to the OnError subscribers. It opens no event scope of its own;
	/// when called from a Fire method's catch, that method's scope is still open. It swallows every
	/// exception from the Error handlers, so reporting never throws into the Fire method, and it
	/// uses the token only to build the args, without checking for cancellation.
	/// </summary>
	private async System.Threading.Tasks.Task ReportEventError(FileTransfer.SshException ce, System.Threading.CancellationToken cancellationToken)
	{
		if (OnError == null)
			return;
		var args = new SSHClientErrorEventArgs(cancellationToken);
		// Code and text are read from the exception through GetCode and GetMessageText.
		args._ErrorCode = ce.GetCode();
		args._Description = ce.GetMessageText();
		try
		{
			// One failing Error handler stops the ones after it; the empty catch below discards
			// its exception.
			var _delegates = OnError.GetInvocationList();
			for (int _i = 0; _i < _delegates.Length; ++_i)
			{
				AsyncEventHandler<SSHClientErrorEventArgs> handler = (AsyncEventHandler<SSHClientErrorEventArgs>)_delegates[_i];
				await InvokeHandler(() => handler(this, args));
			}
		}
		catch (Exception) { }
	}
	/// <summary>
	/// Assigning a context routes every handler call through SynchronizationContext.Post; null, the
	/// default, runs handlers on whatever thread raised the event.
	/// </summary>
	[DescriptionAttribute("If set to a valid Control, all event calls are synchronized through it.")]
	[DefaultValue(null)]
	[BrowsableAttribute(true)]
	public SynchronizationContext InvokeThrough { get { return invoker; } set { invoker = value; } }

	/// <summary>
	/// Runs one handler either directly or on InvokeThrough. The context is read once into a local,
	/// so a concurrent change to InvokeThrough cannot split a single call between two contexts.
	/// </summary>
	private async Task InvokeHandler(System.Func<Task> invoke)
	{
		var context = invoker;
		// When the caller is already on the target context, the handler is called directly instead
		// of posted.
		if (context != null && context != SynchronizationContext.Current)
		{
			// The result type is Task because the posted callback yields the handler's own Task.
			// RunContinuationsAsynchronously stops the awaiting code from continuing inline inside
			// the Post callback on the context's thread.
			var posted = new TaskCompletionSource<Task>(TaskCreationOptions.RunContinuationsAsynchronously);
			context.Post((object state) =>
			{
				try
				{
					// invoke() only starts the handler; its Task is stored rather than awaited, so
					// the posted callback returns as soon as the handler first yields.
					posted.TrySetResult(invoke());
				}
				catch (Exception e)
				{
					// A handler that throws before returning its Task lands here and faults the
					// outer task instead of crashing the context's thread.
					posted.TrySetException(e);
				}
			}, null);
			// The outer await waits until the context has run the callback and yields the
			// handler's Task; the inner await waits for that Task, so failures from either stage
			// reach the Fire method's catch.
			await await posted.Task;
		}
		else
		{
			// Direct path: synchronous and asynchronous exceptions both propagate through this
			// await.
			await invoke();
		}
	}
	/// <summary>
	/// Reads and writes the session's sync root; unlike the other properties, any exception from
	/// the session passes through without being wrapped in RaldaRixException.
	/// </summary>
	[System.ComponentModel.DescriptionAttribute("Gets or sets an object that can be used to synchronize access to this component.")]
	[System.ComponentModel.DesignerSerializationVisibilityAttribute(System.ComponentModel.DesignerSerializationVisibility.Hidden)]
	[System.ComponentModel.BrowsableAttribute(false)]
	public object SyncRoot
	{
		get
		{
			return obj.GetSyncRoot();
		}
		set
		{
			obj.SetSyncRoot(value);
		}
	}

	/// <summary>
	/// Each read builds a new SSHChannelMap over the session's current channels, so two reads
	/// return two different wrapper objects.
	/// </summary>
	[System.ComponentModel.DescriptionAttribute("The collection of currently open channels.")]
	[System.ComponentModel.CategoryAttribute("SSHClient")]
	[System.ComponentModel.DesignerSerializationVisibilityAttribute(System.ComponentModel.DesignerSerializationVisibility.Visible)]
	[System.ComponentModel.BrowsableAttribute(true)]
	public SSHChannelMap Channels
	{
		get
		{
			try
			{
				return new SSHChannelMap(obj.GetChannels());
			}
			catch(FileTransfer.SshException _ex)
			{
				throw new RaldaRixException(_ex, "SSHClient");
			}
		}
	}

	/// <summary>
	/// Read-only and hidden from the property grid; each read asks the session with IsConnected.
	/// </summary>
	[System.ComponentModel.DescriptionAttribute("Whether the component is connected.")]
	[System.ComponentModel.DefaultValueAttribute(false)]
	[System.ComponentModel.CategoryAttribute("SSHClient")]
	[System.ComponentModel.DesignerSerializationVisibilityAttribute(System.ComponentModel.DesignerSerializationVisibility.Hidden)]
	[System.ComponentModel.ReadOnlyAttribute(true)]
	[System.ComponentModel.BrowsableAttribute(false)]
	public bool Connected
	{
		get
		{
			try
			{
				return obj.IsConnected();
			}
			catch(FileTransfer.SshException _ex)
			{
				throw new RaldaRixException(_ex, "SSHClient");
			}
		}
	}

	/// <summary>
	/// The getter wraps the session's firewall object in a new Firewall on every read, and the
	/// setter passes the given wrapper's Unwrap result; null passes through in both directions.
	/// </summary>
	[System.ComponentModel.DescriptionAttribute("A set of properties related to firewall access.")]
	[System.ComponentModel.CategoryAttribute("SSHClient")]
	[System.ComponentModel.DesignerSerializationVisibilityAttribute(System.ComponentModel.DesignerSerializationVisibility.Content)]
	[System.ComponentModel.BrowsableAttribute(true)]
	public nsoftware.async.RaldaRix.Firewall Firewall
	{
		get
		{
			try
			{
				var _retVal = obj.GetFirewall();
				return _retVal != null ? new nsoftware.async.RaldaRix.Firewall(_retVal) : null;
			}
			catch(FileTransfer.SshException _ex)
			{
				throw new RaldaRixException(_ex, "SSHClient");
			}
		}
	
		set
		{
			try
			{
				obj.SetFirewall(value != null ? value.Unwrap() : null);
			}
			catch(FileTransfer.SshException _ex)
			{
				throw new RaldaRixException(_ex, "SSHClient");
			}
		}
	}
	/// <summary>
	/// By the ShouldSerialize naming convention the designer consults this and skips writing
	/// Firewall when it is null; it goes through the getter, which can throw RaldaRixException.
	/// </summary>
	[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
	private bool ShouldSerializeFirewall() { return this.Firewall != null; }

	/// <summary>
	/// Serialization is Hidden although the property is browsable, so a value set in the property
	/// grid is not written into designer-generated code.
	/// </summary>
	[System.ComponentModel.DescriptionAttribute("The name of the local host or user-assigned IP interface through which connections are initiated or accepted.")]
	[System.ComponentModel.DefaultValueAttribute("")]
	[System.ComponentModel.CategoryAttribute("SSHClient")]
	[System.ComponentModel.DesignerSerializationVisibilityAttribute(System.ComponentModel.DesignerSerializationVisibility.Hidden)]
	[System.ComponentModel.BrowsableAttribute(true)]
	public string LocalHost
	{
		get
		{
			try
			{
				return obj.GetLocalHost();
			}
			catch(FileTransfer.SshException _ex)
			{
				throw new RaldaRixException(_ex, "SSHClient");
			}
		}
	
		set
		{
			try
			{
				obj.SetLocalHost(value);
			}
			catch(FileTransfer.SshException _ex)
			{
				throw new RaldaRixException(_ex, "SSHClient");
			}
		}
	}

	/// <summary>
	/// The DefaultValue of 0 matches the constructor's SetLocalPort(0).
	/// </summary>
	[System.ComponentModel.DescriptionAttribute("The TCP port in the local host where the component binds.")]
	[System.ComponentModel.DefaultValueAttribute(0)]
	[System.ComponentModel.CategoryAttribute("SSHClient")]
	[System.ComponentModel.DesignerSerializationVisibilityAttribute(System.ComponentModel.DesignerSerializationVisibility.Visible)]
	[System.ComponentModel.BrowsableAttribute(true)]
	public int LocalPort
	{
		get
		{
			try
			{
				return obj.GetLocalPort();
			}
			catch(FileTransfer.SshException _ex)
			{
				throw new RaldaRixException(_ex, "SSHClient");
			}
		}
	
		set
		{
			try
			{
				obj.SetLocalPort(value);
			}
			catch(FileTransfer.SshException _ex)
			{
				throw new RaldaRixException(_ex, "SSHClient");
			}
		}
	}

	/// <summary>
	/// The getter wraps the session's certificate in a new Certificate and returns null when there
	/// is none; the setter unwraps a given certificate or passes null.
	/// </summary>
	[System.ComponentModel.DescriptionAttribute("Instructs the component to accept the server host key that matches the supplied key.")]
	[System.ComponentModel.CategoryAttribute("SSHClient")]
	[System.ComponentModel.DesignerSerializationVisibilityAttribute(System.ComponentModel.DesignerSerializationVisibility.Content)]
	[System.ComponentModel.BrowsableAttribute(true)]
	[System.ComponentModel.EditorAttribute("nsoftware.async.RaldaRix.CertificateUITypeEditor, nsoftware.RaldaRix.Design, Version=26.0.0.0, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf", "System.Drawing.Design.UITypeEditor, System.Drawing, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
	public nsoftware.async.RaldaRix.Certificate SSHAcceptServerHostKey
	{
		get
		{
			try
			{
				var _retVal = obj.GetCertificate();
				return _retVal != null ? new nsoftware.async.RaldaRix.Certificate(_retVal) : null;
			}
			catch(FileTransfer.SshException _ex)
			{
				throw new RaldaRixException(_ex, "SSHClient");
			}
		}
	
		set
		{
			try
			{
				obj.SetCertificate(value != null ? value.Unwrap() : null);
			}
			catch(FileTransfer.SshException _ex)
			{
				throw new RaldaRixException(_ex, "SSHClient");
			}
		}
	}
	/// <summary>
	/// Lets the designer skip serializing the host key certificate when it is null.
	/// </summary>
	[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
	private bool ShouldSerializeSSHAcceptServerHostKey() { return this.SSHAcceptServerHostKey != null; }

	/// <summary>
	/// Stored in the session as an int through GetGssapiMode and SetGssapiMode. The enum is cast
	/// both ways without a range check, so an integer with no enum member comes back as an unnamed
	/// enum value.
	/// </summary>
	[System.ComponentModel.DescriptionAttribute("The authentication method to be used with the component when calling SSHLogon .")]
	[System.ComponentModel.DefaultValueAttribute(SSHClientSSHAuthModes.amPassword)]
	[System.ComponentModel.CategoryAttribute("SSHClient")]
	[System.ComponentModel.DesignerSerializationVisibilityAttribute(System.ComponentModel.DesignerSerializationVisibility.Visible)]
	[System.ComponentModel.BrowsableAttribute(true)]
	public SSHClientSSHAuthModes SSHAuthMode
	{
		get
		{
			try
			{
				return (SSHClientSSHAuthModes)obj.GetGssapiMode();
			}
			catch(FileTransfer.SshException _ex)
			{
				throw new RaldaRixException(_ex, "SSHClient");
			}
		}
	
		set
		{
			try
			{
				obj.SetGssapiMode((int)value);
			}
			catch(FileTransfer.SshException _ex)
			{
				throw new RaldaRixException(_ex, "SSHClient");
			}
		}
	}

	/// <summary>
	/// The client certificate is kept through SetClientCertificate and wrapped and unwrapped the
	/// same way as SSHAcceptServerHostKey.
	/// </summary>
	[System.ComponentModel.DescriptionAttribute("A certificate to be used for authenticating the SSHUser .")]
	[System.ComponentModel.CategoryAttribute("SSHClient")]
	[System.ComponentModel.DesignerSerializationVisibilityAttribute(System.ComponentModel.DesignerSerializationVisibility.Content)]
	[System.ComponentModel.BrowsableAttribute(true)]
	[System.ComponentModel.EditorAttribute("nsoftware.async.RaldaRix.CertificateUITypeEditor, nsoftware.RaldaRix.Design, Version=26.0.0.0, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf", "System.Drawing.Design.UITypeEditor, System.Drawing, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
	public nsoftware.async.RaldaRix.Certificate SSHCert
	{
		get
		{
			try
			{
				var _retVal = obj.GetClientCertificate();
				return _retVal != null ? new nsoftware.async.RaldaRix.Certificate(_retVal) : null;
			}
			catch(FileTransfer.SshException _ex)
			{
				throw new RaldaRixException(_ex, "SSHClient");
			}
		}
	
		set
		{
			try
			{
				obj.SetClientCertificate(value != null ? value.Unwrap() : null);
			}
			catch(FileTransfer.SshException _ex)
			{
				throw new RaldaRixException(_ex, "SSHClient");
			}
		}
	}
	/// <summary>
	/// Lets the designer omit SSHCert when no client certificate is set.
	/// </summary>
	[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
	private bool ShouldSerializeSSHCert() { return this.SSHCert != null; }

	/// <summary>
	/// The list is passed to the session as given. Its DefaultValue must equal the string the
	/// constructor sets; otherwise the designer treats the initial value as changed and serializes
	/// it.
	/// </summary>
	[System.ComponentModel.DescriptionAttribute("The comma-separated list containing all allowable compression algorithms.")]
	[System.ComponentModel.DefaultValueAttribute("none,zlib")]
	[System.ComponentModel.CategoryAttribute("SSHClient")]
	[System.ComponentModel.DesignerSerializationVisibilityAttribute(System.ComponentModel.DesignerSerializationVisibility.Visible)]
	[System.ComponentModel.BrowsableAttribute(true)]
	public string SSHCompressionAlgorithms
	{
		get
		{
			try
			{
				return obj.GetCompressionAlgorithms();
			}
			catch(FileTransfer.SshException _ex)
			{
				throw new RaldaRixException(_ex, "SSHClient");
			}
		}
	
		set
		{
			try
			{
				obj.SetCompressionAlgorithms(value);
			}
			catch(FileTransfer.SshException _ex)
			{
				throw new RaldaRixException(_ex, "SSHClient");
			}
		}
	}

	/// <summary>
	/// The same default list is set in the constructor, so both copies have to change together.
	/// </summary>
	[System.ComponentModel.DescriptionAttribute("The comma-separated list containing all allowable encryption algorithms.")]
	[System.ComponentModel.DefaultValueAttribute("aes256-ctr,aes192-ctr,aes128-ctr,3des-ctr,aes256-gcm@openssh.com,aes128-gcm@openssh.com,chacha20-poly1305@openssh.com")]
	[System.ComponentModel.CategoryAttribute("SSHClient")]
	[System.ComponentModel.DesignerSerializationVisibilityAttribute(System.ComponentModel.DesignerSerializationVisibility.Visible)]
	[System.ComponentModel.BrowsableAttribute(true)]
	public string SSHEncryptionAlgorithms
	{
		get
		{
			try
			{
				return obj.GetEncryptionAlgorithms();
			}
			catch(FileTransfer.SshException _ex)
			{
				throw new RaldaRixException(_ex, "SSHClient");
			}
		}
	
		set
		{
			try
			{
				obj.SetEncryptionAlgorithms(value);
			}
			catch(FileTransfer.SshException _ex)
			{
				throw new RaldaRixException(_ex, "SSHClient");
			}
		}
	}

	/// <summary>
	/// SSHLogon takes its own host argument and neither reads nor writes this property.
	/// </summary>
	[System.ComponentModel.DescriptionAttribute("The address of the Secure Shell (SSH) host.")]
	[System.ComponentModel.DefaultValueAttribute("")]
	[System.ComponentModel.CategoryAttribute("SSHClient")]
	[System.ComponentModel.DesignerSerializationVisibilityAttribute(System.ComponentModel.DesignerSerializationVisibility.Visible)]
	[System.ComponentModel.BrowsableAttribute(true)]
	public string SSHHost
	{
		get
		{
			try
			{
				return obj.GetHost();
			}
			catch(FileTransfer.SshException _ex)
			{
				throw new RaldaRixException(_ex, "SSHClient");
			}
		}
	
		set
		{
			try
			{
				obj.SetHost(value);
			}
			catch(FileTransfer.SshException _ex)
			{
				throw new RaldaRixException(_ex, "SSHClient");
			}
		}
	}

	/// <summary>
	/// The string goes to SetKeyExchangeAlgorithms exactly as given; this class does no parsing or
	/// checking of the list.
	/// </summary>
	[System.ComponentModel.DescriptionAttribute("The comma-separated list containing all allowable key exchange algorithms.")]
	[System.ComponentModel.DefaultValueAttribute("curve25519-sha256,curve25519-sha256@libssh.org,diffie-hellman-group-exchange-sha256,diffie-hellman-group14-sha256,diffie-hellman-group16-sha512,diffie-hellman-group18-sha512,ecdh-sha2-nistp256,ecdh-sha2-nistp384,ecdh-sha2-nistp521,mlkem768x25519-sha256,diffie-hellman-group-exchange-sha1,diffie-hellman-group14-sha1,diffie-hellman-group1-sha1,gss-group14-sha256,gss-group16-sha512,gss-nistp256-sha256,gss-curve25519-sha256,gss-group14-sha1,gss-gex-sha1")]
	[System.ComponentModel.CategoryAttribute("SSHClient")]
	[System.ComponentModel.DesignerSerializationVisibilityAttribute(System.ComponentModel.DesignerSerializationVisibility.Visible)]
	[System.ComponentModel.BrowsableAttribute(true)]
	public string SSHKeyExchangeAlgorithms
	{
		get
		{
			try
			{
				return obj.GetKeyExchangeAlgorithms();
			}
			catch(FileTransfer.SshException _ex)
			{
				throw new RaldaRixException(_ex, "SSHClient");
			}
		}
	
		set
		{
			try
			{
				obj.SetKeyExchangeAlgorithms(value);
			}
			catch(FileTransfer.SshException _ex)
			{
				throw new RaldaRixException(_ex, "SSHClient");
			}
		}
	}

	/// <summary>
	/// As with the other algorithm lists, the DefaultValue text and the constructor's
	/// SetMacAlgorithms string must stay identical.
	/// </summary>
	[System.ComponentModel.DescriptionAttribute("The comma-separated list containing all allowable message authentication algorithms.")]
	[System.ComponentModel.DefaultValueAttribute("hmac-sha2-256,hmac-sha2-512,hmac-sha1,hmac-md5,hmac-ripemd160,hmac-sha1-96,hmac-md5-96,hmac-sha2-256-96,hmac-sha2-512-96,hmac-ripemd160-96,hmac-sha2-256-etm@openssh.com,hmac-sha2-512-etm@openssh.com,hmac-sha2-256-96-etm@openssh.com,hmac-sha2-512-96-etm@openssh.com,umac-64@openssh.com,umac-64-etm@openssh.com,umac-128@openssh.com,umac-128-etm@openssh.com")]
	[System.ComponentModel.CategoryAttribute("SSHClient")]
	[System.ComponentModel.DesignerSerializationVisibilityAttribute(System.ComponentModel.DesignerSerializationVisibility.Visible)]
	[System.ComponentModel.BrowsableAttribute(true)]
	public string SSHMacAlgorithms
	{
		get
		{
			try
			{
				return obj.GetMacAlgorithms();
			}
			catch(FileTransfer.SshException _ex)
			{
				throw new RaldaRixException(_ex, "SSHClient");
			}
		}
	
		set
		{
			try
			{
				obj.SetMacAlgorithms(value);
			}
			catch(FileTransfer.SshException _ex)
			{
				throw new RaldaRixException(_ex, "SSHClient");
			}
		}
	}

	/// <summary>
	/// The getter returns what the session returns; this class keeps no copy of the password.
	/// </summary>
	[System.ComponentModel.DescriptionAttribute("The password for Secure Shell (SSH) password-based authentication.")]
	[System.ComponentModel.DefaultValueAttribute("")]
	[System.ComponentModel.CategoryAttribute("SSHClient")]
	[System.ComponentModel.DesignerSerializationVisibilityAttribute(System.ComponentModel.DesignerSerializationVisibility.Visible)]
	[System.ComponentModel.BrowsableAttribute(true)]
	public string SSHPassword
	{
		get
		{
			try
			{
				return obj.GetPassword();
			}
			catch(FileTransfer.SshException _ex)
			{
				throw new RaldaRixException(_ex, "SSHClient");
			}
		}
	
		set
		{
			try
			{
				obj.SetPassword(value);
			}
			catch(FileTransfer.SshException _ex)
			{
				throw new RaldaRixException(_ex, "SSHClient");
			}
		}
	}

	/// <summary>
	/// The default of 22 matches SetPort(22) in the constructor; the port argument of SSHLogon is
	/// separate from this value.
	/// </summary>
	[System.ComponentModel.DescriptionAttribute("The port on the Secure Shell (SSH) server where the SSH service is running; by default, 22.")]
	[System.ComponentModel.DefaultValueAttribute(22)]
	[System.ComponentModel.CategoryAttribute("SSHClient")]
	[System.ComponentModel.DesignerSerializationVisibilityAttribute(System.ComponentModel.DesignerSerializationVisibility.Visible)]
	[System.ComponentModel.BrowsableAttribute(true)]
	public int SSHPort
	{
		get
		{
			try
			{
				return obj.GetPort();
			}
			catch(FileTransfer.SshException _ex)
			{
				throw new RaldaRixException(_ex, "SSHClient");
			}
		}
	
		set
		{
			try
			{
				obj.SetPort(value);
			}
			catch(FileTransfer.SshException _ex)
			{
				throw new RaldaRixException(_ex, "SSHClient");
			}
		}
	}

	/// <summary>
	/// Passed unchanged to SetPublicKeyAlgorithms; it must match the constructor's default string
	/// for DefaultValue to hold.
	/// </summary>
	[System.ComponentModel.DescriptionAttribute("The comma-separated list containing all allowable public key algorithms for the Secure Shell (SSH) server's public key.")]
	[System.ComponentModel.DefaultValueAttribute("ssh-ed25519,ecdsa-sha2-nistp256,ecdsa-sha2-nistp384,ecdsa-sha2-nistp521,rsa-sha2-256,rsa-sha2-512,ssh-rsa,ssh-ed448,ssh-dss,x509v3-sign-rsa,x509v3-sign-dss")]
	[System.ComponentModel.CategoryAttribute("SSHClient")]
	[System.ComponentModel.DesignerSerializationVisibilityAttribute(System.ComponentModel.DesignerSerializationVisibility.Visible)]
	[System.ComponentModel.BrowsableAttribute(true)]
	public string SSHPublicKeyAlgorithms
	{
		get
		{
			try
			{
				return obj.GetPublicKeyAlgorithms();
			}
			catch(FileTransfer.SshException _ex)
			{
				throw new RaldaRixException(_ex, "SSHClient");
			}
		}
	
		set
		{
			try
			{
				obj.SetPublicKeyAlgorithms(value);
			}
			catch(FileTransfer.SshException _ex)
			{
				throw new RaldaRixException(_ex, "SSHClient");
			}
		}
	}

	/// <summary>
	/// Stored only on the session through SetUsername; the default is the empty string set in the
	/// constructor.
	/// </summary>
	[System.ComponentModel.DescriptionAttribute("The username for Secure Shell (SSH) authentication.")]
	[System.ComponentModel.DefaultValueAttribute("")]
	[System.ComponentModel.CategoryAttribute("SSHClient")]
	[System.ComponentModel.DesignerSerializationVisibilityAttribute(System.ComponentModel.DesignerSerializationVisibility.Visible)]
	[System.ComponentModel.BrowsableAttribute(true)]
	public string SSHUser
	{
		get
		{
			try
			{
				return obj.GetUsername();
			}
			catch(FileTransfer.SshException _ex)
			{
				throw new RaldaRixException(_ex, "SSHClient");
			}
		}
	
		set
		{
			try
			{
				obj.SetUsername(value);
			}
			catch(FileTransfer.SshException _ex)
			{
				throw new RaldaRixException(_ex, "SSHClient");
			}
		}
	}

	/// <summary>
	/// The value goes straight to SetTimeout, with no range check in this class; the default of 60
	/// matches the constructor.
	/// </summary>
	[System.ComponentModel.DescriptionAttribute("This property includes the timeout for the component.")]
	[System.ComponentModel.DefaultValueAttribute(60)]
	[System.ComponentModel.CategoryAttribute("SSHClient")]
	[System.ComponentModel.DesignerSerializationVisibilityAttribute(System.ComponentModel.DesignerSerializationVisibility.Visible)]
	[System.ComponentModel.BrowsableAttribute(true)]
	public int Timeout
	{
		get
		{
			try
			{
				return obj.GetTimeout();
			}
			catch(FileTransfer.SshException _ex)
			{
				throw new RaldaRixException(_ex, "SSHClient");
			}
		}
	
		set
		{
			try
			{
				obj.SetTimeout(value);
			}
			catch(FileTransfer.SshException _ex)
			{
				throw new RaldaRixException(_ex, "SSHClient");
			}
		}
	}

	/// <summary>
	/// Fixed text; the setter discards any value, so assignments from a designer or from code never
	/// change it.
	/// </summary>
	[System.ComponentModel.ParenthesizePropertyNameAttribute(true)]
	[System.ComponentModel.EditorAttribute("nsoftware.async.RaldaRix.AboutSSHClientTypeEditor, nsoftware.RaldaRix.Design, Version=26.0.0.0, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf", "System.Drawing.Design.UITypeEditor, System.Drawing, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
	[System.ComponentModel.DescriptionAttribute("Information about the component. Click to visit the product web page.")]
	[System.ComponentModel.DefaultValueAttribute("RaldaRix 2026 - www.nsoftware.com")]
	public string About
	{
		get
		{
			return "RaldaRix 2026 [Build 9786]";
		}
		set  {}
	}

	/// <summary>
	/// Hidden from the property grid but serialized as content, so a key set at design time can be
	/// written into generated code.
	/// </summary>
	[System.ComponentModel.DescriptionAttribute("Runtime license key (derived automatically from the development license).")]
	[System.ComponentModel.CategoryAttribute("SSHClient")]
	[System.ComponentModel.DesignerSerializationVisibilityAttribute(System.ComponentModel.DesignerSerializationVisibility.Content)]
	[System.ComponentModel.BrowsableAttribute(false)]
	[DefaultValueAttribute("")]

	public string RuntimeLicense {
		get
		{
			// A cached non-empty key is returned without asking the license helper again.
			if (rtk != null && rtk.Length > 0) {
				return rtk;
			}
			try
			{
				int iRet = 0;
				// An exception from the lookup is swallowed and rtk keeps its previous value, so
				// the return below yields an empty string and the next read tries again.
				rtk = FileTransfer.LicenseHelper.GetRuntimeKey(92, typeof(SSHClient), ref iRet);
			}
			catch (Exception)
			{
			}
			return rtk ?? "";
		}
		// Null and empty values are ignored. "-" first becomes the key and is then cleared to
		// null, so the next get asks the helper for a key again. Trace: set "-" gives rtk "-",
		// then rtk null.
		set { if (value != null && value.Length > 0) { rtk = value; } if (value == "-") { rtk = null; } }
	
	}

	/// <summary>
	/// Checks rtk once per instance. If CheckRuntimeKey throws, rtk_pass stays false, the exception
	/// reaches the public operation that called this, and the next operation checks again.
	/// </summary>
	private void RTKCheck() {
		if (!rtk_pass)
		{
			FileTransfer.LicenseHelper.CheckRuntimeKey(92, typeof(SSHClient), rtk);
			rtk_pass = true;
		}
	}

	/// <summary>
	/// Overloads without a token pass CancellationToken.None, so the session operation cannot be
	/// canceled by the caller.
	/// </summary>
	public System.Threading.Tasks.Task ChangeRecordLength(string channelId, int recordLength)
	{
		return ChangeRecordLength(channelId, recordLength, CancellationToken.None);
	}

	/// <summary>
	/// Every async operation below repeats this sequence: fail fast when disposed, snapshot obj,
	/// check the license before waiting so a failing check never holds the lock, wait on objLock
	/// with the caller's token, install that token on the session, await the session call, then
	/// clean up in finally.
	/// </summary>
	public async System.Threading.Tasks.Task ChangeRecordLength(string channelId, int recordLength, System.Threading.CancellationToken cancellationToken) 
	{
		if (disposed) throw new ObjectDisposedException("SSHClient");
		// The local keeps the rest of the method, including finally, working on one session
		// reference.
		var localObj = obj;
		if (localObj == null) throw new ObjectDisposedException("SSHClient");
		RTKCheck();
		// entered reports whether this wait took the lock. When it is false the call still
		// proceeds, but no token is installed or cleared, and Release is given false.
		bool entered = await objLock.WaitAsync(cancellationToken);
		// Only the caller that actually took the lock marks itself owner.
		if (entered) objLock.MarkOwner();
		// The finally after the catch clears the token only when this call installed it and the
		// component is not disposed, then always calls Release with the same entered flag, so a
		// failed or canceled operation leaves neither the lock held nor its token on the session.
		try {
			// When entered is false the session keeps whatever token is already installed.
			if (entered) localObj.SetCancellation(cancellationToken);
			// channelId and recordLength go to the session unchanged; this wrapper does no
			// validation.
			await localObj.ChangeRecordLengthAsync(channelId, recordLength);
		}
		catch(FileTransfer.SshException _ex) {
			CheckCancelException(_ex);
			// Session errors are wrapped as RaldaRixException tagged with the component name.
			// Cancellation has already been rethrown unwrapped by CheckCancelException.
			throw new RaldaRixException(_ex, "SSHClient");
		}
		finally { if (entered && !disposed) localObj.SetCancellation(CancellationToken.None); objLock.Release(entered); }
	}

	public System.Threading.Tasks.Task CloseChannel(string channelId)
	{
		return CloseChannel(channelId, CancellationToken.None);
	}

	/// <summary>
	/// Awaits the session's CloseChannelAsync for the given id; errors other than cancellation come
	/// back as RaldaRixException.
	/// </summary>
	public async System.Threading.Tasks.Task CloseChannel(string channelId, System.Threading.CancellationToken cancellationToken) 
	{
		if (disposed) throw new ObjectDisposedException("SSHClient");
		var localObj = obj;
		if (localObj == null) throw new ObjectDisposedException("SSHClient");
		RTKCheck();
		bool entered = await objLock.WaitAsync(cancellationToken);
		if (entered) objLock.MarkOwner();
		try {
			if (entered) localObj.SetCancellation(cancellationToken);
			await localObj.CloseChannelAsync(channelId);
		}
		catch(FileTransfer.SshException _ex) {
			// Runs before wrapping: a TaskCanceledException anywhere in the chain leaves the
			// method as itself, and anything else is wrapped on the next line.
			CheckCancelException(_ex);
			throw new RaldaRixException(_ex, "SSHClient");
		}
		finally { if (entered && !disposed) localObj.SetCancellation(CancellationToken.None); objLock.Release(entered); }
	}

	public System.Threading.Tasks.Task<string> Config(string configurationString)
	{
		return Config(configurationString, CancellationToken.None);
	}

	/// <summary>
	/// Some keys are answered here without the license check or the lock; every other string goes
	/// to the session's ConfigAsync after RTKCheck.
	/// </summary>
	public async System.Threading.Tasks.Task<string> Config(string configurationString, System.Threading.CancellationToken cancellationToken) 
	{
		if (disposed) throw new ObjectDisposedException("SSHClient");
		var localObj = obj;
		if (localObj == null) throw new ObjectDisposedException("SSHClient");
		// These comparisons are exact and case-sensitive: "nodeid" or " NodeID" does not match and
		// is passed on to the session.
		if (configurationString == "NodeID") {
			return FileTransfer.NodeIdProvider.GetNodeId();
		}
		// BuildInfo and MajorVersion return constants held in this class, not values from the
		// session.
		if (configurationString == "BuildInfo") {
			return "26.0.9786";
		}
		if (configurationString == "MajorVersion") {
			return "26";
		}
		// Uses the rtk field as it stands, which is still null if RuntimeLicense was never read or
		// set and no key reached the constructor.
		if (configurationString == "LicenseInfo") {
			return FileTransfer.LicenseHelper.GetLicenseInfo(92, typeof(SSHClient), rtk, "");
		}
		// "UseFIPSCompliantAPI=true" trims to itself, starts with the key ignoring case and has
		// '=' at index 19, so FIPS is enabled with rtk, and the same string is then still passed
		// to the session. A bare "UseFIPSCompliantAPI" has no '=' and only reaches the session.
		if (configurationString != null && configurationString.Trim().StartsWith("UseFIPSCompliantAPI", StringComparison.CurrentCultureIgnoreCase) && configurationString.IndexOf('=') > 0) {
			FileTransfer.LicenseHelper.EnableFips(rtk);
		}
		// The special keys above return before this check, so they answer even when the runtime
		// key check would fail.
		RTKCheck();
		bool entered = await objLock.WaitAsync(cancellationToken);
		if (entered) objLock.MarkOwner();
		try {
			if (entered) localObj.SetCancellation(cancellationToken);
			// The session's answer becomes the method's result.
			return await localObj.ConfigAsync(configurationString);
		}
		catch(FileTransfer.SshException _ex) {
			CheckCancelException(_ex);
			throw new RaldaRixException(_ex, "SSHClient");
		}
		finally { if (entered && !disposed) localObj.SetCancellation(CancellationToken.None); objLock.Release(entered); }
	}

	public System.Threading.Tasks.Task Connect()
	{
		return Connect(CancellationToken.None);
	}

	/// <summary>
	/// Awaits the session's ReceiveLoopAsync, with objLock held for as long as that call runs.
	/// </summary>
	public async System.Threading.Tasks.Task Connect(System.Threading.CancellationToken cancellationToken) 
	{
		if (disposed) throw new ObjectDisposedException("SSHClient");
		var localObj = obj;
		if (localObj == null) throw new ObjectDisposedException("SSHClient");
		RTKCheck();
		bool entered = await objLock.WaitAsync(cancellationToken);
		if (entered) objLock.MarkOwner();
		try {
			if (entered) localObj.SetCancellation(cancellationToken);
			await localObj.ReceiveLoopAsync();
		}
		catch(FileTransfer.SshException _ex) {
			CheckCancelException(_ex);
			throw new RaldaRixException(_ex, "SSHClient");
		}
		finally { if (entered && !disposed) localObj.SetCancellation(CancellationToken.None); objLock.Release(entered); }
	}

	public System.Threading.Tasks.Task<byte[]> DecodePacket(string encodedPacket)
	{
		return DecodePacket(encodedPacket, CancellationToken.None);
	}

	/// <summary>
	/// Turns the encoded string into bytes through the session's DecodePacketAsync, under the same
	/// lock and token handling.
	/// </summary>
	public async System.Threading.Tasks.Task<byte[]> DecodePacket(string encodedPacket, System.Threading.CancellationToken cancellationToken) 
	{
		if (disposed) throw new ObjectDisposedException("SSHClient");
		var localObj = obj;
		if (localObj == null) throw new ObjectDisposedException("SSHClient");
		RTKCheck();
		bool entered = await objLock.WaitAsync(cancellationToken);
		if (entered) objLock.MarkOwner();
		try {
			if (entered) localObj.SetCancellation(cancellationToken);
			return await localObj.DecodePacketAsync(encodedPacket);
		}
		catch(FileTransfer.SshException _ex) {
			CheckCancelException(_ex);
			throw new RaldaRixException(_ex, "SSHClient");
		}
		finally { if (entered && !disposed) localObj.SetCancellation(CancellationToken.None); objLock.Release(entered); }
	}

	public System.Threading.Tasks.Task Disconnect()
	{
		return Disconnect(CancellationToken.None);
	}

	/// <summary>
	/// Awaits the session's CloseConnectionAsync.
	/// </summary>
	public async System.Threading.Tasks.Task Disconnect(System.Threading.CancellationToken cancellationToken) 
	{
		if (disposed) throw new ObjectDisposedException("SSHClient");
		var localObj = obj;
		if (localObj == null) throw new ObjectDisposedException("SSHClient");
		RTKCheck();
		bool entered = await objLock.WaitAsync(cancellationToken);
		if (entered) objLock.MarkOwner();
		try {
			if (entered) localObj.SetCancellation(cancellationToken);
			await localObj.CloseConnectionAsync();
		}
		catch(FileTransfer.SshException _ex) {
			CheckCancelException(_ex);
			throw new RaldaRixException(_ex, "SSHClient");
		}
		finally { if (entered && !disposed) localObj.SetCancellation(CancellationToken.None); objLock.Release(entered); }
	}

	public System.Threading.Tasks.Task DoEvents()
	{
		return DoEvents(CancellationToken.None);
	}

	/// <summary>
	/// Awaits the session's DoEventsAsync with the caller's token installed for its duration.
	/// </summary>
	public async System.Threading.Tasks.Task DoEvents(System.Threading.CancellationToken cancellationToken) 
	{
		if (disposed) throw new ObjectDisposedException("SSHClient");
		var localObj = obj;
		if (localObj == null) throw new ObjectDisposedException("SSHClient");
		RTKCheck();
		bool entered = await objLock.WaitAsync(cancellationToken);
		if (entered) objLock.MarkOwner();
		try {
			if (entered) localObj.SetCancellation(cancellationToken);
			await localObj.DoEventsAsync();
		}
		catch(FileTransfer.SshException _ex) {
			CheckCancelException(_ex);
			throw new RaldaRixException(_ex, "SSHClient");
		}
		finally { if (entered && !disposed) localObj.SetCancellation(CancellationToken.None); objLock.Release(entered); }
	}

	public System.Threading.Tasks.Task<string> EncodePacket(byte[] packet)
	{
		return EncodePacket(packet, CancellationToken.None);
	}

	/// <summary>
	/// Bytes in, string out, produced by the session's EncodePacketAsync.
	/// </summary>
	public async System.Threading.Tasks.Task<string> EncodePacket(byte[] packet, System.Threading.CancellationToken cancellationToken) 
	{
		if (disposed) throw new ObjectDisposedException("SSHClient");
		var localObj = obj;
		if (localObj == null) throw new ObjectDisposedException("SSHClient");
		RTKCheck();
		bool entered = await objLock.WaitAsync(cancellationToken);
		if (entered) objLock.MarkOwner();
		try {
			if (entered) localObj.SetCancellation(cancellationToken);
			return await localObj.EncodePacketAsync(packet);
		}
		catch(FileTransfer.SshException _ex) {
			CheckCancelException(_ex);
			throw new RaldaRixException(_ex, "SSHClient");
		}
		finally { if (entered && !disposed) localObj.SetCancellation(CancellationToken.None); objLock.Release(entered); }
	}

	public System.Threading.Tasks.Task ExchangeKeys()
	{
		return ExchangeKeys(CancellationToken.None);
	}

	/// <summary>
	/// Awaits the session's DisconnectAsync; the wrapper adds only the usual disposal, license,
	/// lock and token handling.
	/// </summary>
	public async System.Threading.Tasks.Task ExchangeKeys(System.Threading.CancellationToken cancellationToken) 
	{
		if (disposed) throw new ObjectDisposedException("SSHClient");
		var localObj = obj;
		if (localObj == null) throw new ObjectDisposedException("SSHClient");
		RTKCheck();
		bool entered = await objLock.WaitAsync(cancellationToken);
		if (entered) objLock.MarkOwner();
		try {
			if (entered) localObj.SetCancellation(cancellationToken);
			await localObj.DisconnectAsync();
		}
		catch(FileTransfer.SshException _ex) {
			CheckCancelException(_ex);
			throw new RaldaRixException(_ex, "SSHClient");
		}
		finally { if (entered && !disposed) localObj.SetCancellation(CancellationToken.None); objLock.Release(entered); }
	}

	public System.Threading.Tasks.Task<string> GetSSHParam(byte[] payload, string field)
	{
		return GetSSHParam(payload, field, CancellationToken.None);
	}

	/// <summary>
	/// Reads field from payload through GetSshParamAsync and returns it as a string;
	/// GetSSHParamBytes below returns the same kind of lookup as bytes.
	/// </summary>
	public async System.Threading.Tasks.Task<string> GetSSHParam(byte[] payload, string field, System.Threading.CancellationToken cancellationToken) 
	{
		if (disposed) throw new ObjectDisposedException("SSHClient");
		var localObj = obj;
		if (localObj == null) throw new ObjectDisposedException("SSHClient");
		RTKCheck();
		bool entered = await objLock.WaitAsync(cancellationToken);
		if (entered) objLock.MarkOwner();
		try {
			if (entered) localObj.SetCancellation(cancellationToken);
			return await localObj.GetSshParamAsync(payload, field);
		}
		catch(FileTransfer.SshException _ex) {
			CheckCancelException(_ex);
			throw new RaldaRixException(_ex, "SSHClient");
		}
		finally { if (entered && !disposed) localObj.SetCancellation(CancellationToken.None); objLock.Release(entered); }
	}

	public System.Threading.Tasks.Task<byte[]> GetSSHParamBytes(byte[] payload, string field)
	{
		return GetSSHParamBytes(payload, field, CancellationToken.None);
	}

	/// <summary>
	/// Byte-array form of GetSSHParam, through GetSshParamBytesAsync.
	/// </summary>
	public async System.Threading.Tasks.Task<byte[]> GetSSHParamBytes(byte[] payload, string field, System.Threading.CancellationToken cancellationToken) 
	{
		if (disposed) throw new ObjectDisposedException("SSHClient");
		var localObj = obj;
		if (localObj == null) throw new ObjectDisposedException("SSHClient");
		RTKCheck();
		bool entered = await objLock.WaitAsync(cancellationToken);
		if (entered) objLock.MarkOwner();
		try {
			if (entered) localObj.SetCancellation(cancellationToken);
			return await localObj.GetSshParamBytesAsync(payload, field);
		}
		catch(FileTransfer.SshException _ex) {
			CheckCancelException(_ex);
			throw new RaldaRixException(_ex, "SSHClient");
		}
		finally { if (entered && !disposed) localObj.SetCancellation(CancellationToken.None); objLock.Release(entered); }
	}

	public System.Threading.Tasks.Task Interrupt()
	{
		return Interrupt(CancellationToken.None);
	}

	/// <summary>
	/// Awaits the session's InterruptAsync after the same wait on objLock as every other operation.
	/// </summary>
	public async System.Threading.Tasks.Task Interrupt(System.Threading.CancellationToken cancellationToken) 
	{
		if (disposed) throw new ObjectDisposedException("SSHClient");
		var localObj = obj;
		if (localObj == null) throw new ObjectDisposedException("SSHClient");
		RTKCheck();
		bool entered = await objLock.WaitAsync(cancellationToken);
		if (entered) objLock.MarkOwner();
		try {
			if (entered) localObj.SetCancellation(cancellationToken);
			await localObj.InterruptAsync();
		}
		catch(FileTransfer.SshException _ex) {
			CheckCancelException(_ex);
			throw new RaldaRixException(_ex, "SSHClient");
		}
		finally { if (entered && !disposed) localObj.SetCancellation(CancellationToken.None); objLock.Release(entered); }
	}

	public System.Threading.Tasks.Task<string> OpenChannel(string channelType)
	{
		return OpenChannel(channelType, CancellationToken.None);
	}

	/// <summary>
	/// Returns the string produced by the session's ReadBannerAsync for channelType.
	/// </summary>
	public async System.Threading.Tasks.Task<string> OpenChannel(string channelType, System.Threading.CancellationToken cancellationToken) 
	{
		if (disposed) throw new ObjectDisposedException("SSHClient");
		var localObj = obj;
		if (localObj == null) throw new ObjectDisposedException("SSHClient");
		RTKCheck();
		bool entered = await objLock.WaitAsync(cancellationToken);
		if (entered) objLock.MarkOwner();
		try {
			if (entered) localObj.SetCancellation(cancellationToken);
			return await localObj.ReadBannerAsync(channelType);
		}
		catch(FileTransfer.SshException _ex) {
			CheckCancelException(_ex);
			throw new RaldaRixException(_ex, "SSHClient");
		}
		finally { if (entered && !disposed) localObj.SetCancellation(CancellationToken.None); objLock.Release(entered); }
	}

	public System.Threading.Tasks.Task<string> OpenTcpIpChannel(string destHost, int destPort, string srcHost, int srcPort)
	{
		return OpenTcpIpChannel(destHost, destPort, srcHost, srcPort, CancellationToken.None);
	}

	/// <summary>
	/// Passes destination and source host and port to the session's EncryptDataAsync and returns
	/// its string result.
	/// </summary>
	public async System.Threading.Tasks.Task<string> OpenTcpIpChannel(string destHost, int destPort, string srcHost, int srcPort, System.Threading.CancellationToken cancellationToken) 
	{
		if (disposed) throw new ObjectDisposedException("SSHClient");
		var localObj = obj;
		if (localObj == null) throw new ObjectDisposedException("SSHClient");
		RTKCheck();
		bool entered = await objLock.WaitAsync(cancellationToken);
		if (entered) objLock.MarkOwner();
		try {
			if (entered) localObj.SetCancellation(cancellationToken);
			return await localObj.EncryptDataAsync(destHost, destPort, srcHost, srcPort);
		}
		catch(FileTransfer.SshException _ex) {
			CheckCancelException(_ex);
			throw new RaldaRixException(_ex, "SSHClient");
		}
		finally { if (entered && !disposed) localObj.SetCancellation(CancellationToken.None); objLock.Release(entered); }
	}

	public System.Threading.Tasks.Task OpenTerminal(string channelId, string terminalType, int width, int height, bool usePixels, string modes)
	{
		return OpenTerminal(channelId, terminalType, width, height, usePixels, modes, CancellationToken.None);
	}

	/// <summary>
	/// Forwards channel id, terminal type, width, height, the usePixels flag and modes to
	/// SendDataAsync exactly as given.
	/// </summary>
	public async System.Threading.Tasks.Task OpenTerminal(string channelId, string terminalType, int width, int height, bool usePixels, string modes, System.Threading.CancellationToken cancellationToken) 
	{
		if (disposed) throw new ObjectDisposedException("SSHClient");
		var localObj = obj;
		if (localObj == null) throw new ObjectDisposedException("SSHClient");
		RTKCheck();
		bool entered = await objLock.WaitAsync(cancellationToken);
		if (entered) objLock.MarkOwner();
		try {
			if (entered) localObj.SetCancellation(cancellationToken);
			await localObj.SendDataAsync(channelId, terminalType, width, height, usePixels, modes);
		}
		catch(FileTransfer.SshException _ex) {
			CheckCancelException(_ex);
			throw new RaldaRixException(_ex, "SSHClient");
		}
		finally { if (entered && !disposed) localObj.SetCancellation(CancellationToken.None); objLock.Release(entered); }
	}

	public System.Threading.Tasks.Task Reset()
	{
		return Reset(CancellationToken.None);
	}

	/// <summary>
	/// Awaits the session's LoginAsync.
	/// </summary>
	public async System.Threading.Tasks.Task Reset(System.Threading.CancellationToken cancellationToken) 
	{
		if (disposed) throw new ObjectDisposedException("SSHClient");
		var localObj = obj;
		if (localObj == null) throw new ObjectDisposedException("SSHClient");
		RTKCheck();
		bool entered = await objLock.WaitAsync(cancellationToken);
		if (entered) objLock.MarkOwner();
		try {
			if (entered) localObj.SetCancellation(cancellationToken);
			await localObj.LoginAsync();
		}
		catch(FileTransfer.SshException _ex) {
			CheckCancelException(_ex);
			throw new RaldaRixException(_ex, "SSHClient");
		}
		finally { if (entered && !disposed) localObj.SetCancellation(CancellationToken.None); objLock.Release(entered); }
	}

	public System.Threading.Tasks.Task SendBytes(string channelId, byte[] data)
	{
		return SendBytes(channelId, data, CancellationToken.None);
	}

	/// <summary>
	/// Sends the whole array through SendBytesAsync.
	/// </summary>
	public async System.Threading.Tasks.Task SendBytes(string channelId, byte[] data, System.Threading.CancellationToken cancellationToken) 
	{
		if (disposed) throw new ObjectDisposedException("SSHClient");
		var localObj = obj;
		if (localObj == null) throw new ObjectDisposedException("SSHClient");
		RTKCheck();
		bool entered = await objLock.WaitAsync(cancellationToken);
		if (entered) objLock.MarkOwner();
		try {
			if (entered) localObj.SetCancellation(cancellationToken);
			await localObj.SendBytesAsync(channelId, data);
		}
		catch(FileTransfer.SshException _ex) {
			CheckCancelException(_ex);
			throw new RaldaRixException(_ex, "SSHClient");
		}
		finally { if (entered && !disposed) localObj.SetCancellation(CancellationToken.None); objLock.Release(entered); }
	}

	public System.Threading.Tasks.Task SendBytes(string channelId, byte[] data, int offset, int lenData)
	{
		return SendBytes(channelId, data, offset, lenData, CancellationToken.None);
	}

	/// <summary>
	/// Range overload: offset and lenData go to SendBytesRangeAsync with no checks in this method.
	/// </summary>
	public async System.Threading.Tasks.Task SendBytes(string channelId, byte[] data, int offset, int lenData, System.Threading.CancellationToken cancellationToken) 
	{
		if (disposed) throw new ObjectDisposedException("ESSHClient");
		var localObj = obj;
		if (localObj == null) throw new ObjectDisposedException("ESSHClient");
		RTKCheck();
		bool entered = await objLock.WaitAsync(cancellationToken);
		if (entered) objLock.MarkOwner();
		try {
			if (entered) localObj.SetCancellation(cancellationToken);
			await localObj.SendBytesRangeAsync(channelId, data, offset, lenData);
		}
		catch(FileTransfer.SshException _ex) {
			CheckCancelException(_ex);
			throw new RaldaRixException(_ex, "SSHClient");
		}
		finally { if (entered && !disposed) localObj.SetCancellation(CancellationToken.None); objLock.Release(entered); }
	}

	public System.Threading.Tasks.Task SendChannelData(string channelId, byte[] data)
	{
		return SendChannelData(channelId, data, CancellationToken.None);
	}

	/// <summary>
	/// Forwards the channel id and bytes to SendChannelDataAsync.
	/// </summary>
	public async System.Threading.Tasks.Task SendChannelData(string channelId, byte[] data, System.Threading.CancellationToken cancellationToken) 
	{
		if (disposed) throw new ObjectDisposedException("SSHClient");
		var localObj = obj;
		if (localObj == null) throw new ObjectDisposedException("SSHClient");
		RTKCheck();
		bool entered = await objLock.WaitAsync(cancellationToken);
		if (entered) objLock.MarkOwner();
		try {
			if (entered) localObj.SetCancellation(cancellationToken);
			await localObj.SendChannelDataAsync(channelId, data);
		}
		catch(FileTransfer.SshException _ex) {
			CheckCancelException(_ex);
			throw new RaldaRixException(_ex, "SSHClient");
		}
		finally { if (entered && !disposed) localObj.SetCancellation(CancellationToken.None); objLock.Release(entered); }
	}

	public System.Threading.Tasks.Task SendSSHPacket(string channelId, int packetType, byte[] payload)
	{
		return SendSSHPacket(channelId, packetType, payload, CancellationToken.None);
	}

	/// <summary>
	/// packetType and payload go unchanged to SendSshPacketAsync together with the channel id.
	/// </summary>
	public async System.Threading.Tasks.Task SendSSHPacket(string channelId, int packetType, byte[] payload, System.Threading.CancellationToken cancellationToken) 
	{
		if (disposed) throw new ObjectDisposedException("SSHClient");
		var localObj = obj;
		if (localObj == null) throw new ObjectDisposedException("SSHClient");
		RTKCheck();
		bool entered = await objLock.WaitAsync(cancellationToken);
		if (entered) objLock.MarkOwner();
		try {
			if (entered) localObj.SetCancellation(cancellationToken);
			await localObj.SendSshPacketAsync(channelId, packetType, payload);
		}
		catch(FileTransfer.SshException _ex) {
			CheckCancelException(_ex);
			throw new RaldaRixException(_ex, "SSHClient");
		}
		finally { if (entered && !disposed) localObj.SetCancellation(CancellationToken.None); objLock.Release(entered); }
	}

	public System.Threading.Tasks.Task SendText(string channelId, string text)
	{
		return SendText(channelId, text, CancellationToken.None);
	}

	/// <summary>
	/// Forwards the text to SendTextAsync; conversion from string to bytes is not done in this
	/// wrapper.
	/// </summary>
	public async System.Threading.Tasks.Task SendText(string channelId, string text, System.Threading.CancellationToken cancellationToken) 
	{
		if (disposed) throw new ObjectDisposedException("SSHClient");
		var localObj = obj;
		if (localObj == null) throw new ObjectDisposedException("SSHClient");
		RTKCheck();
		bool entered = await objLock.WaitAsync(cancellationToken);
		if (entered) objLock.MarkOwner();
		try {
			if (entered) localObj.SetCancellation(cancellationToken);
			await localObj.SendTextAsync(channelId, text);
		}
		catch(FileTransfer.SshException _ex) {
			CheckCancelException(_ex);
			throw new RaldaRixException(_ex, "SSHClient");
		}
		finally { if (entered && !disposed) localObj.SetCancellation(CancellationToken.None); objLock.Release(entered); }
	}

	public System.Threading.Tasks.Task<byte[]> SetSSHParam(byte[] payload, string fieldType, string fieldValue)
	{
		return SetSSHParam(payload, fieldType, fieldValue, CancellationToken.None);
	}

	/// <summary>
	/// Returns the byte array produced by SetSshParamAsync from payload, fieldType and fieldValue.
	/// </summary>
	public async System.Threading.Tasks.Task<byte[]> SetSSHParam(byte[] payload, string fieldType, string fieldValue, System.Threading.CancellationToken cancellationToken) 
	{
		if (disposed) throw new ObjectDisposedException("SSHClient");
		var localObj = obj;
		if (localObj == null) throw new ObjectDisposedException("SSHClient");
		RTKCheck();
		bool entered = await objLock.WaitAsync(cancellationToken);
		if (entered) objLock.MarkOwner();
		try {
			if (entered) localObj.SetCancellation(cancellationToken);
			return await localObj.SetSshParamAsync(payload, fieldType, fieldValue);
		}
		catch(FileTransfer.SshException _ex) {
			CheckCancelException(_ex);
			throw new RaldaRixException(_ex, "SSHClient");
		}
		finally { if (entered && !disposed) localObj.SetCancellation(CancellationToken.None); objLock.Release(entered); }
	}

	public System.Threading.Tasks.Task SSHLogoff()
	{
		return SSHLogoff(CancellationToken.None);
	}

	/// <summary>
	/// Awaits the session's ResetAsync.
	/// </summary>
	public async System.Threading.Tasks.Task SSHLogoff(System.Threading.CancellationToken cancellationToken) 
	{
		if (disposed) throw new ObjectDisposedException("SSHClient");
		var localObj = obj;
		if (localObj == null) throw new ObjectDisposedException("SSHClient");
		RTKCheck();
		bool entered = await objLock.WaitAsync(cancellationToken);
		if (entered) objLock.MarkOwner();
		try {
			if (entered) localObj.SetCancellation(cancellationToken);
			await localObj.ResetAsync();
		}
		catch(FileTransfer.SshException _ex) {
			CheckCancelException(_ex);
			throw new RaldaRixException(_ex, "SSHClient");
		}
		finally { if (entered && !disposed) localObj.SetCancellation(CancellationToken.None); objLock.Release(entered); }
	}

	public System.Threading.Tasks.Task SSHLogon(string SSHHost, int SSHPort)
	{
		return SSHLogon(SSHHost, SSHPort, CancellationToken.None);
	}

	/// <summary>
	/// The parameters shadow the SSHHost and SSHPort properties, so inside this method the names
	/// mean the arguments, which go to ConnectPortAsync without updating the properties.
	/// </summary>
	public async System.Threading.Tasks.Task SSHLogon(string SSHHost, int SSHPort, System.Threading.CancellationToken cancellationToken) 
	{
		if (disposed) throw new ObjectDisposedException("SSHClient");
		var localObj = obj;
		if (localObj == null) throw new ObjectDisposedException("SSHClient");
		RTKCheck();
		bool entered = await objLock.WaitAsync(cancellationToken);
		if (entered) objLock.MarkOwner();
		try {
			if (entered) localObj.SetCancellation(cancellationToken);
			await localObj.ConnectPortAsync(SSHHost, SSHPort);
		}
		catch(FileTransfer.SshException _ex) {
			CheckCancelException(_ex);
			throw new RaldaRixException(_ex, "SSHClient");
		}
		finally { if (entered && !disposed) localObj.SetCancellation(CancellationToken.None); objLock.Release(entered); }
	}

	public System.Threading.Tasks.Task StartService(string channelId, string service, string parameter)
	{
		return StartService(channelId, service, parameter, CancellationToken.None);
	}

	/// <summary>
	/// Forwards channel id, service and parameter to SendAuthAsync.
	/// </summary>
	public async System.Threading.Tasks.Task StartService(string channelId, string service, string parameter, System.Threading.CancellationToken cancellationToken) 
	{
		if (disposed) throw new ObjectDisposedException("SSHClient");
		var localObj = obj;
		if (localObj == null) throw new ObjectDisposedException("SSHClient");
		RTKCheck();
		bool entered = await objLock.WaitAsync(cancellationToken);
		if (entered) objLock.MarkOwner();
		try {
			if (entered) localObj.SetCancellation(cancellationToken);
			await localObj.SendAuthAsync(channelId, service, parameter);
		}
		catch(FileTransfer.SshException _ex) {
			CheckCancelException(_ex);
			throw new RaldaRixException(_ex, "SSHClient");
		}
		finally { if (entered && !disposed) localObj.SetCancellation(CancellationToken.None); objLock.Release(entered); }
	}


	/// <summary>
	/// Walks the whole InnerException chain so a TaskCanceledException buried inside an
	/// SshException is rethrown as itself. Callers then see cancellation rather than a wrapped
	/// RaldaRixException. Any other exception falls through, and the caller wraps it.
	/// </summary>
	private void CheckCancelException(Exception e) {
		// Ends when the chain runs out. Example: an SshException wrapping an IOException wrapping
		// a TaskCanceledException rethrows the third one.
		while (e != null) {
			// throw e replaces the found exception's stack trace with this method's.
			if (e is TaskCanceledException) throw e;
			e = e.InnerException;
		}
	}

	/// <summary>
	/// Key for LicenseManager.LockContext and UnlockContext in the constructor; it is static, so
	/// every instance uses the same key.
	/// </summary>
	private static readonly object licenseManagerLock = new object();

	/// <summary>
	/// Parameterless form for plain code; chains to the full constructor with no container and no
	/// key.
	/// </summary>
	public SSHClient() : this((IContainer)null)
	{
	}

	/// <summary>
	/// Supplies a runtime key, which the full constructor checks at once unless the runtime is
	/// licensed as a whole.
	/// </summary>
	public SSHClient(string rtk) : this((IContainer)null, rtk)
	{
	}

	/// <summary>
	/// Designer form: the component is added to the given container.
	/// </summary>
	public SSHClient(IContainer container) : this(container, (string)null)
	{
	}

	/// <summary>
	/// Creates the session, applies defaults, then settles licensing in one of four ways: a
	/// licensed runtime, an explicit key, a temporarily swapped runtime license context when
	/// GetHttpContext returns a value in runtime usage, or LicenseManager.Validate.
	/// </summary>
	public SSHClient(IContainer container, string rtk)
	{
		// Added before the session exists, so the container holds the component even when a later
		// license step throws out of the constructor.
		if (container != null)
			container.Add(this);

		// An SshException from any step skips the remaining defaults silently; the component is
		// still built and licensing below still runs.
		try
		{
			// The gate wraps objLock, the session receives this component and the gate, and only
			// then is the gate's Owner set to the session.
			syncObj = new FileTransfer.SyncGate(objLock);
			obj = new FileTransfer.SshSession3(this, syncObj);
			syncObj.Owner = obj;
			obj.SetProductName(@"RaldaRix");
			obj.SetBuildNumber(@"9786");
			// Most defaults below match the DefaultValue attributes on the properties; change both
			// together.
			obj.SetLocalPort(0);
			obj.SetGssapiMode(2);
			obj.SetCompressionAlgorithms(@"none,zlib");
			obj.SetEncryptionAlgorithms(@"aes256-ctr,aes192-ctr,aes128-ctr,3des-ctr,aes256-gcm@openssh.com,aes128-gcm@openssh.com,chacha20-poly1305@openssh.com");
			obj.SetHost((@""));
			obj.SetKeyExchangeAlgorithms(@"curve25519-sha256,curve25519-sha256@libssh.org,diffie-hellman-group-exchange-sha256,diffie-hellman-group14-sha256,diffie-hellman-group16-sha512,diffie-hellman-group18-sha512,ecdh-sha2-nistp256,ecdh-sha2-nistp384,ecdh-sha2-nistp521,mlkem768x25519-sha256,diffie-hellman-group-exchange-sha1,diffie-hellman-group14-sha1,diffie-hellman-group1-sha1,gss-group14-sha256,gss-group16-sha512,gss-nistp256-sha256,gss-curve25519-sha256,gss-group14-sha1,gss-gex-sha1");
			obj.SetMacAlgorithms(@"hmac-sha2-256,hmac-sha2-512,hmac-sha1,hmac-md5,hmac-ripemd160,hmac-sha1-96,hmac-md5-96,hmac-sha2-256-96,hmac-sha2-512-96,hmac-ripemd160-96,hmac-sha2-256-etm@openssh.com,hmac-sha2-512-etm@openssh.com,hmac-sha2-256-96-etm@openssh.com,hmac-sha2-512-96-etm@openssh.com,umac-64@openssh.com,umac-64-etm@openssh.com,umac-128@openssh.com,umac-128-etm@openssh.com");
			obj.SetPassword((@""));
			obj.SetPort(22);
			obj.SetPublicKeyAlgorithms(@"ssh-ed25519,ecdsa-sha2-nistp256,ecdsa-sha2-nistp384,ecdsa-sha2-nistp521,rsa-sha2-256,rsa-sha2-512,ssh-rsa,ssh-ed448,ssh-dss,x509v3-sign-rsa,x509v3-sign-dss");
			obj.SetUsername((@""));
			obj.SetTimeout(60);
		}
		catch(FileTransfer.SshException)
		{
		}
		// A runtime-licensed process skips every key check for this instance.
		if (FileTransfer.LicenseChecker.IsRuntimeLicensed()) {
			rtk_pass = true;
			return;
		}
		// A key given to the constructor is stored and checked right away; an exception from the
		// check propagates out of the constructor.
		if (rtk != null)
		{
			this.rtk = rtk;
			RTKCheck();
			return;
		}
		// GetHttpContext returns httpCtx or the result of GetHttpContextBase; the context swap
		// below runs only when that is non-null and LicenseManager reports runtime usage.
		if (GetHttpContext() != null && LicenseManager.CurrentContext.UsageMode == LicenseUsageMode.Runtime)
		{

			// Locking on typeof(LicenseManager) serializes the swap with any other code that locks
			// the same type object.
			lock (typeof(LicenseManager))
			{
				var currentContext = LicenseManager.CurrentContext;
				try
				{
					// LockContext stops other code from changing CurrentContext while Validate
					// runs. Failures of Validate are swallowed, and lob is not set on this path.
					LicenseManager.CurrentContext = new FileTransfer.RuntimeLicenseContext();
					LicenseManager.LockContext(licenseManagerLock);
					LicenseManager.Validate(typeof(SSHClient), this);
				}
				catch (Exception)
				{
				}
				finally
				{
					// Unlock first, then restore the saved context, because CurrentContext cannot
					// be assigned while it is locked.
					LicenseManager.UnlockContext(licenseManagerLock);
					LicenseManager.CurrentContext = currentContext;
				}
			}
			
		}
		else
		{
			// Validate throws LicenseException when no valid license is found, which fails the
			// constructor; otherwise the returned License is kept for MyDispose.
			lob = LicenseManager.Validate(typeof(SSHClient), this);
		}
	}

	/// <summary>
	/// Static value that GetHttpContext checks before calling GetHttpContextBase.
	/// </summary>
	private static object httpCtx = null;

	/// <summary>
	/// Any exception while finding the context yields null, which sends the constructor to the
	/// plain Validate branch.
	/// </summary>
	private static object GetHttpContext()
	{
		try
		{
			return httpCtx ?? GetHttpContextBase();
		}
		catch
		{
			return null;
		}
	}

	private static object GetHttpContextBase()
	{
		return null;
	}

	/// <summary>
	/// Releases the license object and disposes the session; obj stays assigned, so the operations
	/// rely on the disposed flag afterwards.
	/// </summary>
	private void MyDispose()
	{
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

	/// <summary>
	/// MyDispose runs first, then disposed is set. base.Dispose sits in finally, so Component
	/// disposal still happens if MyDispose throws. An operation already running sees disposed in
	/// its finally and skips clearing the session's token.
	/// </summary>
	protected override void Dispose(bool disposing)
	{
		try
		{
			MyDispose();
			if (!disposed)
				disposed = true;
		}
		finally
		{
			base.Dispose(disposing);
		}
	}
	/// <summary>
	/// Handlers return Task, so the Fire methods can await each subscriber in turn. A handler that
	/// returns null makes the await throw NullReferenceException, which the Fire method reports
	/// like any other handler failure.
	/// </summary>
	public delegate Task AsyncEventHandler<TEventArgs>(object sender, TEventArgs e);
}
}

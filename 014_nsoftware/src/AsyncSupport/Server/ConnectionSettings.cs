using System;
using System.Collections;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace FileTransfer
{
	/// <summary>
	/// The socket settings of a connection that have no home elsewhere: the buffer sizes, linger
	/// and keep-alive as a server reads them back to copy them onto its accepted connections.
	/// </summary>
	partial class BaseConnection
	{
		private bool disposed;

		/// <summary>Whether the connection was disposed already (a second dispose starts no shutdown).</summary>
		protected internal bool _Hj { get { return disposed; } }
		protected void MarkDisposed() { disposed = true; }

		public bool GetLinger() { return linger; }
		public bool GetKeepAliveEnabled() { return keepAliveEnabled; }
		public int GetReceiveBufferSize() { return receiveBufferSize; }
		public int GetSendBufferSize() { return sendBufferSize; }
		public void SetSendBufferSize(int value)
		{
			sendBufferSize = value;
			if (socket != null) socket.SendBufferSize = value;
		}

		/// <summary>The local address of the connection's socket (its local host before it connects).</summary>
		public string GetLocalAddress()
		{
			Socket s = socket;
			System.Net.IPEndPoint ep = s == null ? null : s.LocalEndPoint as System.Net.IPEndPoint;
			if (ep == null) return GetLocalHost();
			return Unmap(ep.Address).ToString();
		}

		/// <summary>An error an event handler threw: reported as the connection's error (the component's Error event).</summary>
		public void SetEventError(SshException error) { ReportError(error); }

	}

	/// <summary>
	/// A listener's settings and the same settings on each connection it accepts: the server
	/// copies every one of them onto a new connection (SecureServer.AuthorizeConnectionAsync, the
	/// sync IConnectionHost's accept). The settings with a meaning in this build are the socket's
	/// (timeout, idle timeout, linger, keep-alive, buffer sizes, charset, line mode) and the
	/// culture of the connection's thread; the TLS settings are kept for the configuration only,
	/// because the SSH servers start no TLS. The others are kept by name and only copied, as the
	/// sync twin keeps them (ConnectionBase.SetSetting).
	/// </summary>
	partial class SshConnectionBase
	{
		private readonly Hashtable settings = new Hashtable();
		/// <summary>The largest receive and send buffers a server gives its connections.</summary>
		protected internal const int DefaultSocketBufferSize = 65536;
		/// <summary>The preferred Diffie-Hellman group size of a server session (PreferredDHGroupBits).</summary>
		public int PreferredDHGroupBits = 2048;

		private object Setting(string name) { lock (settings) return settings[name]; }
		private T Setting<T>(string name, T fallback)
		{
			object value = Setting(name);
			return value is T ? (T)value : fallback;
		}
		private void SetSetting(string name, object value) { lock (settings) settings[name] = value; }

		/// <summary>The text encoder of the line a server sends to a connection.</summary>
		protected internal static class LineTextEncoder
		{
			public static byte[] GetBytes(string text) { return AeadCiphers.TextEncoder.GetBytes(text); }
		}

		/// <summary>The listener's own settings: the address family it binds and its timer tick.</summary>
		protected internal SshConnectionBase ThrottleHelper { get { return this; } }
		/// <summary>
		/// A positive default timeout turns on the server's one-second tick, which gives every
		/// connection its idle check (ProcessAsync); zero turns it off.
		/// </summary>
		public void SetTickEnabled(bool enabled)
		{
			System.Threading.Timer timer;
			lock (settings)
			{
				timer = tickTimer;
				tickTimer = null;
			}
			if (timer != null) timer.Dispose();
			if (!enabled) return;
			timer = new System.Threading.Timer(OnTick, null, 1000, 1000);
			lock (settings) tickTimer = timer;
		}
		private System.Threading.Timer tickTimer;
		private int ticking;

		private async void OnTick(object state)
		{
			if (System.Threading.Interlocked.Exchange(ref ticking, 1) == 1) return;
			try { await ProcessAsync(1).ConfigureAwait(false); }
			catch (Exception) { }
			finally { System.Threading.Volatile.Write(ref ticking, 0); }
		}

		#region what a server sends to one connection (the sync ConnectionBase's send calls)
		/// <summary>Text in the connection's charset.</summary>
		public Task WriteEncodedTextAsync(string text) { return WriteBytesAsync(StringHelper.GetBytes(text, GetCharset())); }
		/// <summary>One byte.</summary>
		public Task WriteByteAsync(int value) { return WriteBytesAsync(new byte[] { (byte)value }); }
		/// <summary>The rest of a stream.</summary>
		public async Task WriteStreamAsync(LocalFileStream stream)
		{
			byte[] buffer = new byte[GetSendBufferSize() > 0 ? GetSendBufferSize() : DefaultSocketBufferSize];
			int read;
			while ((read = await stream.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
			{
				await WriteBytesAsync(buffer, 0, read).ConfigureAwait(false);
			}
		}
		/// <summary>Flush: writes are not buffered, nothing waits.</summary>
		public Task FlushWritesAsync() { return Task.CompletedTask; }
		/// <summary>Ends sending: the write side of the socket is shut down.</summary>
		public Task ShutdownSendAsync() { ShutdownSend(); return Task.CompletedTask; }
		/// <summary>Drops the connection without a graceful shutdown.</summary>
		public Task AbortAsync() { return CloseAsync(false, true); }
		/// <summary>Sets the timeout (the sync twin's SetTimeout).</summary>
		public Task ApplyTimeoutAsync(int seconds) { SetTimeout(seconds); return Task.CompletedTask; }
		/// <summary>Restarts the idle timer (the sync twin's RestartIdleTimer).</summary>
		public Task RestartIdleTimerAsync() { ResetIdleTimer(GetIdleTimeout()); return Task.CompletedTask; }
		#endregion

		#region settings with a meaning
		/// <summary>Sends the bytes (the sync ConnectionBase's Send with a mode).</summary>
		public Task WriteQueuedAsync(byte[] data, int mode) { return WriteBytesAsync(data); }
		/// <summary>The culture of the connection's thread (Culture).</summary>
		public void SetCulture(string value) { SetSetting("Culture", value ?? ""); }
		public string GetCulture() { return Setting("Culture", ""); }
		/// <summary>The UI culture of the connection's thread (UICulture).</summary>
		public void SetUICulture(string value) { SetSetting("UICulture", value ?? ""); }
		public string GetUICulture() { return Setting("UICulture", ""); }
		public void _dWd(int value) { _ml = value; }
		/// <summary>The server that accepted the connection.</summary>
		public void SetServer(object server) { SetSetting("Host", server); }
		#endregion

		#region TLS settings, kept for the configuration (the SSH servers start no TLS)
		public void SetSslProvider(string value) { SetSetting("SSLProvider", value ?? ""); }
		public string GetSslProvider() { return Setting("SSLProvider", ""); }
		public void SetSslCipherStrength(int value) { SetSetting("SSLCipherStrength", value); }
		public int GetSslCipherStrength() { return Setting("SSLCipherStrength", 0); }
		public void SetSslEnabledProtocols(int value) { EnabledProtocols = value; }
		public void SetSslSecurityFlags(int value) { SetSetting("SSLSecurityFlags", value); }
		public int GetSslSecurityFlags() { return Setting("SSLSecurityFlags", 0); }
		public void SetSslClientMode(bool value) { SetSetting("SSLClientMode", value); }
		public bool GetSslClientMode() { return Setting("SSLClientMode", false); }
		/// <summary>UseTransportLayer.</summary>
		public void SetUseTransportLayer(bool value) { SetSetting("UseTransportLayer", value); }
		public bool GetUseTransportLayer() { return Setting("UseTransportLayer", false); }
		/// <summary>Whether the connection starts TLS (SSLStartMode other than none).</summary>
		protected internal bool IsSslEnabled() { return GetSslStartMode() != 3; }
		/// <summary>The platform's TLS 1.3 support.</summary>
		protected internal bool _wmE() { return GetCachedTls13Support(); }
		#endregion

		#region settings kept by name and copied only (as the sync ConnectionBase keeps them)
		/// <summary>The server's name (ServerName); a session is named after it and its connection id.</summary>
		public string GetServerName() { return Setting("ServerName", ""); }
		public void SetConnectionName(string value) { SetSetting("ConnectionName", value ?? ""); }
		/// <summary>The line limit and least chunk of a session (the sync twin's InitializeLimits).</summary>
		public void InitializeLimits(int maxLines, int minChunk) { SetSetting("LineLimit", maxLines); SetSetting("MinChunk", minChunk); }
		public void _2pe(int value) { SetSetting("ConnectionTimeout", value); }
		public Task SetPersistentAsync(bool value) { SetSetting("Persistent", value); return Task.CompletedTask; }
		public void _lhE(object value) { SetSetting("_lhE", value); }
		public object _RvF() { return Setting("_lhE"); }
		public void _AqA(object value) { SetSetting("_AqA", value); }
		public object _qoF() { return Setting("_AqA"); }
		public void _waA(object value) { SetSetting("_waA", value); }
		public object _gND() { return Setting("_waA"); }
		public void SetTransferLimit(object value) { SetSetting("TransferLimit", value); }
		public object GetTransferLimit() { return Setting("TransferLimit"); }
		public void _rG(object value) { SetSetting("_rG", value); }
		public object _n4C() { return Setting("_rG"); }
		public void _NJE(object value) { SetSetting("_NJE", value); }
		public object _Jhb() { return Setting("_NJE"); }
		public void _EUC(object value) { SetSetting("_EUC", value); }
		public object _XSd() { return Setting("_EUC"); }
		public void _2jf(object value) { SetSetting("_2jf", value); }
		public object _bMF() { return Setting("_2jf"); }
		public void _Djc(object value) { SetSetting("_Djc", value); }
		public object _RIF() { return Setting("_Djc"); }
		public void _fP(object value) { SetSetting("_fP", value); }
		public object _0sE() { return Setting("_fP"); }
		public void _LIf(object value) { SetSetting("_LIf", value); }
		public object _S8A() { return Setting("_LIf"); }
		public void _vOC(object value) { SetSetting("_vOC", value); }
		public object _eV() { return Setting("_vOC"); }
		public void _UrD(object value) { SetSetting("_UrD", value); }
		public object _x5C() { return Setting("_UrD"); }
		public void _ezD(object value) { SetSetting("_ezD", value); }
		public object _PM() { return Setting("_ezD"); }
		public void _QLe(object value) { SetSetting("_QLe", value); }
		public object _22() { return Setting("_QLe"); }
		public void _PMF(object value) { SetSetting("_PMF", value); }
		public object _pQb() { return Setting("_PMF"); }
		public void _4pF(object value) { SetSetting("_4pF", value); }
		public object _Dmc() { return Setting("_4pF"); }
		public void _l5d(object value) { SetSetting("_l5d", value); }
		public object _tad() { return Setting("_l5d"); }
		public void _jXd(object value) { SetSetting("_jXd", value); }
		public object _Rif() { return Setting("_jXd"); }
		public void _4jE(object value) { SetSetting("_4jE", value); }
		public object _dJD() { return Setting("_4jE"); }
		public void _2Kf(object value) { SetSetting("_2Kf", value); }
		public object _si() { return Setting("_2Kf"); }
		#endregion
	}
}

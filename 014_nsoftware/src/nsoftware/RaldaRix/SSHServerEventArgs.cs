/*
 * Supplies licenses for SSHReverseTunnel through the System.ComponentModel licensing model, and
 * defines the event-argument classes the SSH server raises. GetLicense reads a saved runtime key
 * from the LicenseContext when one exists. Otherwise it looks a key up through
 * AeadCiphers.RuntimeLicenseHelper and stores it back into the context. Each event-argument class
 * keeps its data in internal fields, which only code in this assembly can fill, and exposes that
 * data through get-only properties. The few properties with setters let a handler write a value
 * onto the same instance, and the byte-array payloads also have string views that decode with the
 * instance's Charset.
 */
using System;
using System.Text;
using System.ComponentModel;
using nsoftware.RaldaRix;

namespace nsoftware.RaldaRix {
	internal class SSHReverseTunnelExtraValues : LicenseProvider {
		/// <summary>
		/// Returns one of three results: null when there is no context, a license built from the
		/// saved key at runtime, or otherwise a license built from null after trying to save a
		/// newly looked-up key. The instance argument must be an SSHReverseTunnel whenever a saved
		/// runtime key is found, because it is cast to that type.
		/// </summary>
		public override License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions)	{
			AeadCiphers.ByteLicense license = null;

			// Without a context nothing can be read or saved, so no license object is returned at
			// all.
			if (context == null) {
				return null;
			}
			if (context.UsageMode == LicenseUsageMode.Runtime) {
				string RuntimeLicense = null;
				// Any exception from reading the saved key is discarded, which leaves
				// RuntimeLicense null so control falls through to the lookup below.
				try {
					RuntimeLicense = context.GetSavedLicenseKey(type, null);
				} catch (System.Exception) {
				}
				if (RuntimeLicense != null) {
					// A trailing '\0' is appended before encoding with the system default
					// encoding, so the byte array handed to ByteLicense ends in a zero byte. The
					// unmodified key string is also copied onto the component's RuntimeLicense
					// property.
					license = new AeadCiphers.ByteLicense(System.Text.Encoding.Default.GetBytes(RuntimeLicense + '\0'));
					((SSHReverseTunnel) instance).RuntimeLicense = RuntimeLicense;
	                if (license != null) {
	                  return license;
	                }
				}
			}

			// Reached at design time, or at runtime when no saved key was found; in both cases
			// license is still null here.
			if (license == null) {
				string key = null;
				int customLength = 0;
				try {
					// A failed lookup is swallowed like the read above, so key stays null and
					// nothing is saved; customLength is passed by reference but not read
					// afterwards.
					key = AeadCiphers.RuntimeLicenseHelper.GetLicenseKey(19, type, ref customLength);
				} catch (System.Exception) {
				}
				if (key != null) {
					// The key is only stored in the context here, not checked; the method still
					// returns the license built from null below.
					context.SetSavedLicenseKey(type, key);
				}
			}
			// The returned license is the same whether or not a key was found and saved.
			return new AeadCiphers.ByteLicense(null);
		}
	}

	/// <summary>
	/// Carries a connection's id, status code and description as read-only values, plus four
	/// certificate settings that a handler may overwrite on this instance.
	/// </summary>
	public class SSHServerConnectedEventArgs : System.EventArgs {
		internal string Charset;
		internal string _ConnectionId;
		public string ConnectionId {
			get {return _ConnectionId;}
		  }

		internal int _StatusCode;
		public int StatusCode {
			get {return _StatusCode;}
		  }

		internal string _Description;
		public string Description {
			get {return _Description;}
		  }

		internal int _CertStoreType;
		public int CertStoreType {
			get {return _CertStoreType;}
			set {_CertStoreType = (int) value;}
		}

		internal string _CertStore;
		public string CertStore {
			get {return _CertStore;}
			set {_CertStore = (string) value;}
		}

		internal string _CertPassword;
		public string CertPassword {
			get {return _CertPassword;}
			set {_CertPassword = (string) value;}
		}

		internal string _CertSubject;
		public string CertSubject {
			get {return _CertSubject;}
			set {_CertSubject = (string) value;}
		}

	}

	/// <summary>
	/// Describes an incoming connection by remote address and port; Accept is the only writable
	/// member.
	/// </summary>
	public class SSHServerConnectionRequestEventArgs : System.EventArgs {
		internal string Charset;
		internal string _Address;
		public string Address {
			get {return _Address;}
		  }

		internal int _Port;
		public int Port {
			get {return _Port;}
		  }

		internal bool _Accept;
		public bool Accept {
			get {return _Accept;}
			set {_Accept = (bool) value;}
		}

	}

	public class SSHServerDisconnectedEventArgs : System.EventArgs {
		internal string Charset;
		internal string _ConnectionId;
		public string ConnectionId {
			get {return _ConnectionId;}
		  }

		internal int _StatusCode;
		public int StatusCode {
			get {return _StatusCode;}
		  }

		internal string _Description;
		public string Description {
			get {return _Description;}
		  }

	}

	/// <summary>
	/// Error raised for one connection, with a numeric code and a text description, all read-only.
	/// </summary>
	public class SSHServerErrorEventArgs : System.EventArgs {
		internal string Charset;
		internal string _ConnectionId;
		public string ConnectionId {
			get {return _ConnectionId;}
		  }

		internal int _ErrorCode;
		public int ErrorCode {
			get {return _ErrorCode;}
		  }

		internal string _Description;
		public string Description {
			get {return _Description;}
		  }

	}

	/// <summary>
	/// Log entry for one connection, with a numeric level, the message text and a LogType string.
	/// </summary>
	public class SSHServerLogEventArgs : System.EventArgs {
		internal string Charset;
		internal string _ConnectionId;
		public string ConnectionId {
			get {return _ConnectionId;}
		  }

		internal int _LogLevel;
		public int LogLevel {
			get {return _LogLevel;}
		  }

		internal string _Message;
		public string Message {
			get {return _Message;}
		  }

		internal string _LogType;
		public string LogType {
			get {return _LogType;}
		  }

	}

	public class SSHServerSSHChannelClosedEventArgs : System.EventArgs {
		internal string Charset;
		internal string _ConnectionId;
		public string ConnectionId {
			get {return _ConnectionId;}
		  }

		internal string _ChannelId;
		public string ChannelId {
			get {return _ChannelId;}
		  }

	}

	/// <summary>
	/// Data received on one channel of one connection, kept as raw bytes in DataB.
	/// </summary>
	public class SSHServerSSHChannelDataInEventArgs : System.EventArgs {
		/// <summary>
		/// Charset is read only by the Data view, which hands it with DataB to
		/// ScpIO.ByteTextConverter.BytesToString.
		/// </summary>
		internal string Charset;
		internal string _ConnectionId;
		public string ConnectionId {
			get {return _ConnectionId;}
		  }

		internal string _ChannelId;
		public string ChannelId {
			get {return _ChannelId;}
		  }

		internal byte[] _DataB;
		/// <summary>
		/// The getter returns the stored array itself rather than a copy, so a change a caller
		/// makes to its contents is seen by Data as well.
		/// </summary>
		public byte[] DataB {
			get {return _DataB;}
		  }
		/// <summary>
		/// The conversion runs again on every read, so Data always reflects the current contents of
		/// DataB.
		/// </summary>
		public string Data {
			get {return ScpIO.ByteTextConverter.BytesToString(DataB, Charset);}
		}

	}

	public class SSHServerSSHChannelEOFEventArgs : System.EventArgs {
		internal string Charset;
		internal string _ConnectionId;
		public string ConnectionId {
			get {return _ConnectionId;}
		  }

		internal string _ChannelId;
		public string ChannelId {
			get {return _ChannelId;}
		  }

	}

	public class SSHServerSSHChannelOpenedEventArgs : System.EventArgs {
		internal string Charset;
		internal string _ConnectionId;
		public string ConnectionId {
			get {return _ConnectionId;}
		  }

		internal string _ChannelId;
		public string ChannelId {
			get {return _ChannelId;}
		  }

	}

	/// <summary>
	/// Open request for a channel, naming the service and carrying raw parameter bytes; Accept is
	/// the only writable member.
	/// </summary>
	public class SSHServerSSHChannelOpenRequestEventArgs : System.EventArgs {
		internal string Charset;
		internal string _ConnectionId;
		public string ConnectionId {
			get {return _ConnectionId;}
		  }

		internal string _ChannelId;
		public string ChannelId {
			get {return _ChannelId;}
		  }

		internal string _Service;
		public string Service {
			get {return _Service;}
		  }

		internal byte[] _ParametersB;
		public byte[] ParametersB {
			get {return _ParametersB;}
		  }
		/// <summary>
		/// Like Data on the data event, this decodes ParametersB with Charset each time it is read.
		/// </summary>
		public string Parameters {
			get {return ScpIO.ByteTextConverter.BytesToString(ParametersB, Charset);}
		}

		internal bool _Accept;
		public bool Accept {
			get {return _Accept;}
			set {_Accept = (bool) value;}
		}

	}

	public class SSHServerSSHChannelReadyToSendEventArgs : System.EventArgs {
		internal string Charset;
		internal string _ConnectionId;
		public string ConnectionId {
			get {return _ConnectionId;}
		  }

		internal string _ChannelId;
		public string ChannelId {
			get {return _ChannelId;}
		  }

	}

	/// <summary>
	/// Request on an existing channel, with its type and raw packet; unlike the similarly shaped
	/// SSHChannelRequested arguments, this class has a writable Success flag.
	/// </summary>
	public class SSHServerSSHChannelRequestEventArgs : System.EventArgs {
		internal string Charset;
		internal string _ConnectionId;
		public string ConnectionId {
			get {return _ConnectionId;}
		  }

		internal string _ChannelId;
		public string ChannelId {
			get {return _ChannelId;}
		  }

		internal string _RequestType;
		public string RequestType {
			get {return _RequestType;}
		  }

		internal byte[] _PacketB;
		public byte[] PacketB {
			get {return _PacketB;}
		  }
		public string Packet {
			get {return ScpIO.ByteTextConverter.BytesToString(PacketB, Charset);}
		}

		internal bool _Success;
		public bool Success {
			get {return _Success;}
			set {_Success = (bool) value;}
		}

	}

	/// <summary>
	/// Same fields as SSHServerSSHChannelRequestEventArgs minus the Success flag, so a handler can
	/// only read the request.
	/// </summary>
	public class SSHServerSSHChannelRequestedEventArgs : System.EventArgs {
		internal string Charset;
		internal string _ConnectionId;
		public string ConnectionId {
			get {return _ConnectionId;}
		  }

		internal string _ChannelId;
		public string ChannelId {
			get {return _ChannelId;}
		  }

		internal string _RequestType;
		public string RequestType {
			get {return _RequestType;}
		  }

		internal byte[] _PacketB;
		public byte[] PacketB {
			get {return _PacketB;}
		  }
		public string Packet {
			get {return ScpIO.ByteTextConverter.BytesToString(PacketB, Charset);}
		}

	}

	/// <summary>
	/// Service request on a connection; the service name is read-only and Accept is writable.
	/// </summary>
	public class SSHServerSSHServiceRequestEventArgs : System.EventArgs {
		internal string Charset;
		internal string _ConnectionId;
		public string ConnectionId {
			get {return _ConnectionId;}
		  }

		internal string _Service;
		public string Service {
			get {return _Service;}
		  }

		internal bool _Accept;
		public bool Accept {
			get {return _Accept;}
			set {_Accept = (bool) value;}
		}

	}

	public class SSHServerSSHStatusEventArgs : System.EventArgs {
		internal string Charset;
		internal string _ConnectionId;
		public string ConnectionId {
			get {return _ConnectionId;}
		  }

		internal string _Message;
		public string Message {
			get {return _Message;}
		  }

	}

	/// <summary>
	/// Identifies a closed tunnel by its connection, address and port, all read-only.
	/// </summary>
	public class SSHServerSSHTunnelClosedEventArgs : System.EventArgs {
		internal string Charset;
		internal string _ConnectionId;
		public string ConnectionId {
			get {return _ConnectionId;}
		  }

		internal string _Address;
		public string Address {
			get {return _Address;}
		  }

		internal int _Port;
		public int Port {
			get {return _Port;}
		  }

	}

	/// <summary>
	/// Tunnel request with a numeric Direction, an address and a port; Port and Accept can be
	/// overwritten by a handler, while Direction and Address cannot.
	/// </summary>
	public class SSHServerSSHTunnelRequestedEventArgs : System.EventArgs {
		internal string Charset;
		internal string _ConnectionId;
		public string ConnectionId {
			get {return _ConnectionId;}
		  }

		internal int _Direction;
		public int Direction {
			get {return _Direction;}
		  }

		internal string _Address;
		public string Address {
			get {return _Address;}
		  }

		internal int _Port;
		public int Port {
			get {return _Port;}
			set {_Port = (int) value;}
		}

		internal bool _Accept;
		public bool Accept {
			get {return _Accept;}
			set {_Accept = (bool) value;}
		}

	}

	/// <summary>
	/// Authentication attempt for a user and service, with the method, its parameter and
	/// KeyAlgorithm as read-only strings. Accept, PartialSuccess and AvailableMethods are writable,
	/// so a handler can set all three on this instance.
	/// </summary>
	public class SSHServerSSHUserAuthRequestEventArgs : System.EventArgs {
		internal string Charset;
		internal string _ConnectionId;
		public string ConnectionId {
			get {return _ConnectionId;}
		  }

		internal string _User;
		public string User {
			get {return _User;}
		  }

		internal string _Service;
		public string Service {
			get {return _Service;}
		  }

		internal string _AuthMethod;
		public string AuthMethod {
			get {return _AuthMethod;}
		  }

		internal string _AuthParam;
		public string AuthParam {
			get {return _AuthParam;}
		  }

		internal bool _Accept;
		public bool Accept {
			get {return _Accept;}
			set {_Accept = (bool) value;}
		}

		internal bool _PartialSuccess;
		public bool PartialSuccess {
			get {return _PartialSuccess;}
			set {_PartialSuccess = (bool) value;}
		}

		internal string _AvailableMethods;
		public string AvailableMethods {
			get {return _AvailableMethods;}
			set {_AvailableMethods = (string) value;}
		}

		internal string _KeyAlgorithm;
		public string KeyAlgorithm {
			get {return _KeyAlgorithm;}
		  }

	}

}

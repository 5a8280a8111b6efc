/*
 * Defines the exception type that this library's components throw. It carries an integer error
 * code and the name of the component that raised it. When it is built from an EngineException, it
 * copies that exception's code and message, and it exposes the first non-engine cause as its
 * InnerException. The code is kept across serialization under the key "code".
 */
using System;
using System.Runtime.Serialization;
using System.Security;
using System.Security.Cryptography;
using AeadCiphers;

namespace nsoftware.RaldaRix {
[Serializable()]
public partial class RaldaRixException : SystemException
{
	/// <summary>
	/// Stays -1 unless an EngineException supplies a code or a code constructor sets one.
	/// </summary>
	private int code = -1;
#pragma warning disable 1591
	/// <summary>
	/// Restores the code written by GetObjectData; the "code" key must match in both places.
	/// </summary>
	protected RaldaRixException(SerializationInfo si, StreamingContext sc) : base (si, sc) {
		code = (int)(si.GetValue("code", typeof(int)));
	}

	[SecurityCritical]
	public override void GetObjectData(SerializationInfo info, StreamingContext context) {
		base.GetObjectData(info, context);
		info.AddValue("code",code);
	}
#pragma warning restore 1591

	/// <summary>
	/// Skips every chained EngineException. An engine error wrapping an IOException yields the
	/// IOException, and one with no inner exception yields null.
	/// </summary>
	static Exception GetOriginalException(Exception e)
	{
		while (e != null && e is EngineException)
			e = e.InnerException;
		return e;
	}

	public RaldaRixException() {}
	public RaldaRixException(string msg) : this(msg, null, "") { }
	public RaldaRixException(string msg, string ctl) : this(msg, null, ctl) { }
	/// <summary>
	/// The code is assigned after the chained constructor runs; with a null inner exception, -1
	/// becomes the given code.
	/// </summary>
	public RaldaRixException(int code, string msg) : this(msg, null, "") { this.code = code; }
	public RaldaRixException(int code, string msg, string ctl) : this(msg, null, ctl) { this.code = code; }
	internal RaldaRixException(EngineException e) : this(e.GetMessage(), e, "") { }
	internal RaldaRixException(EngineException e, string ctl) : this(e.GetMessage(), e, ctl) { }
	public RaldaRixException(string msg, Exception e) : this(msg, e, "") { }
	/// <summary>
	/// InnerException receives the unwrapped cause, but the code is read from e itself.
	/// </summary>
	public RaldaRixException(string msg, Exception e, string ctl) : base(msg, GetOriginalException(e))
	{
		if (e != null && e is EngineException)
			code = ((EngineException)e).GetCode();
		// Source is set to the component name, for example "CertMgr", or "" when none is given.
		Source = ctl;
	}

public int Code { get { return code; } }
}
}

/*
 * Adapts a non-generic enumerator so that it yields SSHRTChannel items. Each raw item passes
 * through the supplied converter, and a null item stays null. Moving and resetting are forwarded
 * unchanged to the inner enumerator.
 */
using System.Collections;
using System.Collections.Generic;
using FileTransfer;

namespace nsoftware.@async.RaldaRix
{
	public class SSHRTChannelEnumerator : IEnumerator<SSHRTChannel>
	{
		private IEnumerator m_Enumerator;

		private ValueConverter Wrap;

		internal SSHRTChannelEnumerator(IEnumerator enumerator, ValueConverter wrap)
		{
			m_Enumerator = enumerator;
			Wrap = wrap;
		}

		protected object WrapHelper(object o)
		{
			if (o != null)
			{
				return Wrap(o);
			}
			return null;
		}

		/// <summary>
		/// Wrap must return an SSHRTChannel for this cast to succeed.
		/// </summary>
		public SSHRTChannel Current => (SSHRTChannel)WrapHelper(m_Enumerator.Current);

		object IEnumerator.Current => WrapHelper(m_Enumerator.Current);

		public bool MoveNext()
		{
			return m_Enumerator.MoveNext();
		}

		public void Reset()
		{
			m_Enumerator.Reset();
		}

		public void Dispose()
		{
			// Only drops the inner enumerator reference, so any later MoveNext, Reset or Current
			// call throws NullReferenceException.
			m_Enumerator = null;
		}
	}
}

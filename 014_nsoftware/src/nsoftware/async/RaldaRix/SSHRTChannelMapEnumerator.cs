/*
 * Walks a non-generic dictionary enumerator and presents each DictionaryEntry as a KeyValuePair.
 * The key is passed through as an object, and the value is wrapped into an SSHRTChannel by the
 * supplied converter. A null value stays null.
 */
using System.Collections;
using System.Collections.Generic;
using FileTransfer;

namespace nsoftware.@async.RaldaRix
{
	public class SSHRTChannelMapEnumerator : IEnumerator<KeyValuePair<object, SSHRTChannel>>
	{
		private IEnumerator m_Enumerator;

		private ValueConverter Wrap;

		internal SSHRTChannelMapEnumerator(IEnumerator enumerator, ValueConverter wrap)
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

		public KeyValuePair<object, SSHRTChannel> Current
		{
			get
			{
				// The inner enumerator must yield DictionaryEntry items, as an IDictionary
				// enumerator does, or this unboxing cast throws.
				DictionaryEntry entry = (DictionaryEntry)m_Enumerator.Current;
				return new KeyValuePair<object, SSHRTChannel>(entry.Key, (SSHRTChannel)WrapHelper(entry.Value));
			}
		}

		object IEnumerator.Current
		{
			get
			{
				DictionaryEntry entry = (DictionaryEntry)m_Enumerator.Current;
				// The non-generic Current returns only the wrapped value and leaves out the key.
				return WrapHelper(entry.Value);
			}
		}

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
			m_Enumerator = null;
		}
	}
}

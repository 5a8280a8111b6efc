/*
 * A collection of SSHRTChannel values that stores the unwrapped RealtimeChannel objects in an
 * ArrayList. Items are unwrapped on the way in by Add, Contains and Remove. They are wrapped again
 * on the way out by the enumerators and CopyTo. When the list is constructed read-only, Add,
 * Remove and Clear throw NotSupportedException, but reads still work.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using FileTransfer;

namespace nsoftware.@async.RaldaRix
{
	public sealed class SSHRTChannelList : ICollection<SSHRTChannel>
	{
		private IList m_List;

		private bool readOnly;

		internal SSHRTChannelList(ICollection list, bool readOnly)
		{
			// Copies the given collection, so later changes to that source do not reach this list.
			m_List = new ArrayList(list);
			this.readOnly = readOnly;
		}

		public void Add(SSHRTChannel value)
		{
			if (readOnly)
			{
				throw new NotSupportedException("Operation prohibited: list is read-only.");
			}

			m_List.Add(UnwrapHelper(value));
		}

		public bool Contains(SSHRTChannel value)
		{
			return m_List.Contains(UnwrapHelper(value));
		}

		public bool Remove(SSHRTChannel value)
		{
			if (readOnly)
			{
				throw new NotSupportedException("Operation prohibited: list is read-only.");
			}

			// IList.Remove returns nothing, so membership is checked first to give the bool
			// result.
			bool contained = m_List.Contains(UnwrapHelper(value));
			m_List.Remove(UnwrapHelper(value));
			return contained;
		}

		public void CopyTo(SSHRTChannel[] array, int index)
		{
			var enumerator = GetEnumerator();
			// Copying stops when either the list or the array runs out, so a short array simply
			// receives fewer items.
			while (enumerator.MoveNext() && index < array.Length)
			{
				// Current is already wrapped, and Wrap returns an SSHRTChannel unchanged.
				array.SetValue(WrapHelper(enumerator.Current), index++);
			}
		}

		public IEnumerator<SSHRTChannel> GetEnumerator()
		{
			return new SSHRTChannelEnumerator(((IEnumerable)m_List).GetEnumerator(), Wrap);
		}

		/// <summary>
		/// Any other non-null type fails the RealtimeChannel cast with InvalidCastException.
		/// </summary>
		private static object Wrap(object o)
		{
			if (o is SSHRTChannel)
			{
				return o;
			}
			return new SSHRTChannel((RealtimeChannel)o);
		}

		private static object Unwrap(object o)
		{
			if (o is RealtimeChannel)
			{
				return o;
			}
			return ((SSHRTChannel)o).Unwrap();
		}

		private object WrapHelper(object o)
		{
			if (o != null)
			{
				return Wrap(o);
			}
			return null;
		}

		private object UnwrapHelper(object o)
		{
			if (o != null)
			{
				return Unwrap(o);
			}
			return null;
		}

		public int Count => ((ICollection)m_List).Count;

		public void Clear()
		{
			if (readOnly)
			{
				throw new NotSupportedException("Operation prohibited: list is read-only.");
			}
			m_List.Clear();
		}

		public bool IsReadOnly => readOnly;

		IEnumerator IEnumerable.GetEnumerator()
		{
			return new EnumerableWrapper(((IEnumerable)m_List).GetEnumerator(), Wrap);
		}
	}
}

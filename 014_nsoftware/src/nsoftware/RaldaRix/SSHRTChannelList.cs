using AeadCiphers;
using System;
using System.Collections;
using System.Collections.Generic;
namespace nsoftware.RaldaRix {
	/// <summary>
	/// 	The SSHRTChannelList class wraps any list of SSHRTChannel. 
	/// 	It simply implements ICollection<T> on an IList basis, and dynamically wraps/unwraps elements.
	/// </summary>
	public sealed class SSHRTChannelList : ICollection<SSHRTChannel>, IEnumerable<SSHRTChannel> {

		private IList m_List;
		private bool readOnly = false;

		/// <summary>
		/// Copies the source into a private ArrayList, so later changes to the caller's collection
		/// are not seen here, and edits made here do not reach the caller.
		/// </summary>
		internal SSHRTChannelList(ICollection list, bool readOnly) {
			m_List = new ArrayList(list);
			this.readOnly = readOnly;
		}

		public void Add(SSHRTChannel value) {
			if (this.readOnly) {
				throw new NotSupportedException("Operation prohibited: list is read-only.");
			}
			// Native ReverseTunnelChannel objects are what get stored, and a null value is stored
			// as null. Storing them this way keeps Contains and Remove working however an element
			// was added.
			m_List.Add(UnwrapHelper(value));
		}
		public bool Contains(SSHRTChannel value) {
			return m_List.Contains(UnwrapHelper(value));
		}
		public bool Remove(SSHRTChannel value) {
			if (this.readOnly) {
				throw new NotSupportedException("Operation prohibited: list is read-only.");
			}
			// The membership test has to happen before the removal, because IList.Remove returns
			// nothing and does nothing when the item is absent.
			bool ret = m_List.Contains(UnwrapHelper(value));
			m_List.Remove(UnwrapHelper(value));
			return ret;
		}
		public void CopyTo(SSHRTChannel[] array, int index) {
			IEnumerator e = GetEnumerator();
			// Copying stops silently once the array is full rather than throwing, so extra
			// elements are dropped. A null array, or a negative index with a non-empty list, still
			// throws.
			while (e.MoveNext() && index < array.Length) {
				array.SetValue(WrapHelper(e.Current), index++);
			}
		}
		public IEnumerator<SSHRTChannel> GetEnumerator() {
			return new SSHRTChannelEnumerator(m_List.GetEnumerator(), new ObjectConverter(Wrap));
		}
		private static object Wrap(object o) {
			if (o is SSHRTChannel) {
				return (SSHRTChannel)o;
			}
			// Anything that is neither a wrapper nor a ReverseTunnelChannel throws
			// InvalidCastException at this point.
			return new SSHRTChannel((ReverseTunnelChannel)o);
		}
		private static object Unwrap(object o) {
			if (o is ReverseTunnelChannel) {
				return (ReverseTunnelChannel)o;
			}
			// A null input is handled by UnwrapHelper before it gets here.
			return ((SSHRTChannel)o).Unwrap();
		}
		private object WrapHelper(object o) {
			if (o != null) return Wrap(o);
			return null;
		}
		private object UnwrapHelper(object o) {
			if (o != null) return Unwrap(o);
			return null;
		}

		public int Count {
			get {
				return m_List.Count;
			}
		}

		public void Clear() {
			if (this.readOnly) {
				throw new NotSupportedException("Operation prohibited: list is read-only.");
			}
			m_List.Clear();
		}

		public bool IsReadOnly {
			get {
				return this.readOnly;
			}
		}

		IEnumerator IEnumerable.GetEnumerator() {
			// The non-generic enumerator comes from WrappingEnumerator instead of
			// SSHRTChannelEnumerator, but both use the same Wrap converter.
			return new WrappingEnumerator(m_List.GetEnumerator(), new ObjectConverter(Wrap));
		}
	}


	/// <summary>
	/// 	The SSHRTChannelEnumerator type wraps the standard IEnumerator and dynamically wraps source values.
	/// </summary>
	public class SSHRTChannelEnumerator : IEnumerator<SSHRTChannel> {

		private IEnumerator m_Enumerator;
		private ObjectConverter Wrap;

		internal SSHRTChannelEnumerator(IEnumerator enumerator, ObjectConverter wrap) {
			m_Enumerator = enumerator;
			Wrap = wrap;
		}


		protected object WrapHelper(object o) {
			if (o != null) return Wrap(o);
			return null;
		}

		/// <summary>
		/// 	Current is associated with IEnumerator.
		/// </summary>
		public SSHRTChannel Current {
			get {
				return (SSHRTChannel)WrapHelper(m_Enumerator.Current);
			}
		}
		
		object IEnumerator.Current {
			get {
				return WrapHelper(m_Enumerator.Current);
			}
		}

		/// <summary>
		/// 	MoveNext is associated with IEnumerator.
		/// </summary>
		public bool MoveNext() {
			return m_Enumerator.MoveNext();
		}

		/// <summary>
		/// 	Reset is associated with IEnumerator.
		/// </summary>
		public void Reset() {
			m_Enumerator.Reset();
		}

		public void Dispose() {
			// After Dispose, any further MoveNext, Current or Reset call throws
			// NullReferenceException.
			m_Enumerator = null;
		}
	}

	/// <summary>
	/// 	The SSHRTChannelMapEnumerator type wraps the standard IEnumerator and dynamically wraps source values.
	/// </summary>
	public class SSHRTChannelMapEnumerator : IEnumerator<KeyValuePair<Object, SSHRTChannel>> {

		private IEnumerator m_Enumerator;
		private ObjectConverter Wrap;

		internal SSHRTChannelMapEnumerator(IEnumerator enumerator, ObjectConverter wrap) {
			m_Enumerator = enumerator;
			Wrap = wrap;
		}

		protected object WrapHelper(object o) {
			if (o != null) return Wrap(o);
			return null;
		}

		/// <summary>
		/// 	Current is associated with IEnumerator.
		/// </summary>
		public KeyValuePair<Object, SSHRTChannel> Current {
			get {
				// The source enumerator must produce DictionaryEntry items, which is what an
				// IDictionary enumerator yields. Any other source fails this cast.
				DictionaryEntry e = (DictionaryEntry)m_Enumerator.Current;
				return new KeyValuePair<Object, SSHRTChannel>(e.Key, (SSHRTChannel)WrapHelper(e.Value));
			}
		}

		object IEnumerator.Current {
			get {
				DictionaryEntry e = (DictionaryEntry)m_Enumerator.Current;
				// The non-generic Current returns only the wrapped value and leaves out the key.
				return WrapHelper(e.Value);
			}
		}

		/// <summary>
		/// 	MoveNext is associated with IEnumerator.
		/// </summary>
		public bool MoveNext() {
			return m_Enumerator.MoveNext();
		}

		/// <summary>
		/// 	Reset is associated with IEnumerator.
		/// </summary>
		public void Reset() {
			m_Enumerator.Reset();
		}
		public void Dispose() {
			m_Enumerator = null;
		}
	}
}

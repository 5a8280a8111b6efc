using System;
using System.Collections;
using System.Collections.Generic;
using AeadCiphers;
using ScpIO;

namespace AeadCiphers
{
	/// <summary>A certificate extension as the engine keeps it: OID, DER value and critical flag.</summary>
	internal class CertificateExtension
	{
		/// <summary>
		/// Never null: a null OID becomes an empty string.
		/// </summary>
		private readonly string oid;
		/// <summary>
		/// Never null: a null value becomes an empty array. The array is stored and returned as
		/// given, so changing it changes the extension.
		/// </summary>
		private readonly byte[] value;
		private readonly bool critical;

		public CertificateExtension(string oid, byte[] value, bool critical)
		{
			this.oid = oid ?? "";
			this.value = value ?? new byte[0];
			this.critical = critical;
		}

		public string GetOid() { return oid; }
		/// <summary>
		/// Returns the stored array itself, not a copy.
		/// </summary>
		public byte[] GetValue() { return value; }
		public bool IsCritical() { return critical; }
	}
}

namespace nsoftware.RaldaRix
{
	/// <summary>A certificate extension (read-only view of the engine's extension).</summary>
	public class CertExtension
	{
		private readonly CertificateExtension native;

		/// <summary>
		/// Wraps the engine object by reference, so both views always agree.
		/// </summary>
		internal CertExtension(CertificateExtension extension)
		{
			native = extension;
		}

		public CertExtension(string oid, byte[] value, bool critical)
		{
			native = new CertificateExtension(oid, value, critical);
		}

		public string OID { get { return native.GetOid(); } }
		public byte[] ValueB { get { return native.GetValue(); } }
		/// <summary>
		/// Text form of the same DER bytes that ValueB returns.
		/// </summary>
		public string Value { get { return BufferHelper.BytesToString(native.GetValue()); } }
		public bool Critical { get { return native.IsCritical(); } }

		/// <summary>
		/// Gives back the engine object this wrapper was built on or created.
		/// </summary>
		internal CertificateExtension Unwrap() { return native; }
	}

	/// <summary>
	/// Shared body of the public wrapper lists: the engine list is kept by reference and items
	/// are wrapped on the way out and unwrapped on the way in.
	/// </summary>
	public abstract class EngineListView<T> : IList<T>, IList where T : class
	{
		private readonly IList inner;
		private readonly bool readOnly;

		internal EngineListView(IList list, bool readOnly)
		{
			// A null engine list becomes an empty one, so Count and enumeration never fail on
			// null.
			inner = list ?? new ObjectList();
			this.readOnly = readOnly;
		}

		internal abstract T Wrap(object engineItem);
		internal abstract object Unwrap(T item);

		private T WrapHelper(object o) { return o == null ? null : Wrap(o); }
		/// <summary>
		/// Items that are not T are passed through as they are. This lets IList callers hand in
		/// engine items directly. Null stays null in both directions.
		/// </summary>
		private object UnwrapHelper(object o) { return o == null ? null : (o is T ? Unwrap((T)o) : o); }

		private void CheckWritable()
		{
			// Only writes are blocked here. Reads, and IsFixedSize (which comes from the engine
			// list), are unaffected.
			if (readOnly) throw new NotSupportedException("Operation prohibited: list is read-only.");
		}

		public T this[int index]
		{
			get { return WrapHelper(inner[index]); }
			set { CheckWritable(); inner[index] = UnwrapHelper(value); }
		}

		object IList.this[int index]
		{
			get { return WrapHelper(inner[index]); }
			set { CheckWritable(); inner[index] = UnwrapHelper(value); }
		}

		public int Count { get { return inner.Count; } }
		public bool IsReadOnly { get { return readOnly; } }
		public bool IsFixedSize { get { return inner.IsFixedSize; } }
		public bool IsSynchronized { get { return inner.IsSynchronized; } }
		public object SyncRoot { get { return inner.SyncRoot; } }

		public void Add(T item) { CheckWritable(); inner.Add(UnwrapHelper(item)); }
		int IList.Add(object value) { CheckWritable(); return inner.Add(UnwrapHelper(value)); }
		public void Clear() { CheckWritable(); inner.Clear(); }
		public bool Contains(T item) { return inner.Contains(UnwrapHelper(item)); }
		bool IList.Contains(object value) { return inner.Contains(UnwrapHelper(value)); }
		public int IndexOf(T item) { return inner.IndexOf(UnwrapHelper(item)); }
		int IList.IndexOf(object value) { return inner.IndexOf(UnwrapHelper(value)); }
		public void Insert(int index, T item) { CheckWritable(); inner.Insert(index, UnwrapHelper(item)); }
		void IList.Insert(int index, object value) { CheckWritable(); inner.Insert(index, UnwrapHelper(value)); }

		/// <summary>
		/// IList.Remove returns nothing, so membership is checked first to give the
		/// ICollection&lt;T&gt; result.
		/// </summary>
		public bool Remove(T item)
		{
			CheckWritable();
			object engineItem = UnwrapHelper(item);
			bool contained = inner.Contains(engineItem);
			inner.Remove(engineItem);
			return contained;
		}

		void IList.Remove(object value) { CheckWritable(); inner.Remove(UnwrapHelper(value)); }
		public void RemoveAt(int index) { CheckWritable(); inner.RemoveAt(index); }

		/// <summary>
		/// Copies stop quietly at the end of the array rather than throwing when it is too short.
		/// </summary>
		public void CopyTo(T[] array, int index)
		{
			for (int i = 0; i < inner.Count && index < array.Length; i++) array[index++] = WrapHelper(inner[i]);
		}

		void ICollection.CopyTo(Array array, int index)
		{
			for (int i = 0; i < inner.Count && index < array.Length; i++) array.SetValue(WrapHelper(inner[i]), index++);
		}

		public IEnumerator<T> GetEnumerator()
		{
			// Reads by index on every step, so changes made to the engine list during enumeration
			// are seen rather than detected.
			for (int i = 0; i < inner.Count; i++) yield return WrapHelper(inner[i]);
		}

		IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
	}

	/// <summary>List of Certificate instances (the engine list holds NativeCertificate).</summary>
	public class CertificateList : EngineListView<Certificate>
	{
		internal CertificateList(IList list, bool readOnly) : base(list, readOnly) { }

		internal override Certificate Wrap(object engineItem)
		{
			// The engine list may already hold wrappers; those are returned as they are instead of
			// being wrapped twice.
			return engineItem as Certificate ?? new Certificate((NativeCertificate)engineItem);
		}

		internal override object Unwrap(Certificate item) { return item.Unwrap(); }
	}

	/// <summary>List of CertExtension instances (the engine list holds CertificateExtension).</summary>
	public class CertExtensionList : EngineListView<CertExtension>
	{
		internal CertExtensionList(IList list, bool readOnly) : base(list, readOnly) { }

		internal override CertExtension Wrap(object engineItem)
		{
			return engineItem as CertExtension ?? new CertExtension((CertificateExtension)engineItem);
		}

		internal override object Unwrap(CertExtension item) { return item.Unwrap(); }
	}
}

/*
 * Presents a list of native firewall objects as a list of Firewall wrappers, converting at the
 * boundary in both directions. Elements stay in native form in the IList handed to the internal
 * constructor. Every write passes through UnwrapHelper, and every read, index or enumeration
 * passes through WrapHelper, which builds a fresh Firewall around the native object. A readOnly
 * flag fixed at construction makes each mutator throw NotSupportedException before it touches the
 * inner list. FirewallEnumerator does the same wrapping, one item at a time, as Current is read,
 * using the converter delegate it is given.
 */
using System;
using System.Collections.Generic;
using System.Collections;

using ScpIO;
using AeadCiphers;


namespace nsoftware.RaldaRix {
    /// <summary>
    /// List class for Firewall instances.
    /// </summary>
    public sealed class FirewallList : ICloneable, IList<Firewall>, IList {
        /// <summary>
        /// This is the caller's list itself, not a copy, so changes made through this wrapper or
        /// through the original reference are visible to both.
        /// </summary>
        private IList m_List;
        /// <summary>
        /// Set once in the constructor and never changed afterwards, so a list stays read-only or
        /// writable for its whole life; Clone carries the flag over.
        /// </summary>
        private Boolean readOnly;

        internal FirewallList(IList list, Boolean readOnly) {
            m_List = list;
            this.readOnly = readOnly;
        }

        public void Add(Firewall value) {
            if (readOnly)  {
                throw new NotSupportedException("Operation prohibited: list is read-only.");
            }
            // Only this Add turns EngineException into RaldaRixException. The other mutators let
            // the underlying list's exceptions pass through unchanged.
            try {
                // A null value is stored as null because UnwrapHelper passes it through; otherwise
                // the native object is stored, not the wrapper.
                m_List.Add(UnwrapHelper((Firewall)value));
            }
            catch (EngineException E) {
                throw new RaldaRixException(E);
            }
        }

        public Boolean Contains(Firewall value) {
            // Comparison runs on native objects, so two distinct Firewall wrappers around the same
            // native object both match here.
            return m_List.Contains(UnwrapHelper((Firewall)value));
        }

        public int IndexOf(Firewall value) {
            return m_List.IndexOf(UnwrapHelper((Firewall)value));
        }

        public void Insert(int index, Firewall value) {
            if (readOnly)  {
                throw new NotSupportedException("Operation prohibited: list is read-only.");
            }
            m_List.Insert(index, UnwrapHelper((Firewall)value));
        }

        public Boolean Remove(Firewall value) {
            if (readOnly)  {
                throw new NotSupportedException("Operation prohibited: list is read-only.");
            }
            // IList.Remove returns nothing, so membership is checked first to produce the bool the
            // generic interface needs; a value that is absent gives false and leaves the list
            // unchanged.
            Boolean contained = m_List.Contains(UnwrapHelper((Firewall)value));
            m_List.Remove(UnwrapHelper((Firewall)value));
            return contained;
        }

        /// <summary>
        /// Copying stops without an exception once index reaches array.Length; for a 5-item list, a
        /// 3-slot array and index 1, only slots 1 and 2 are filled.
        /// </summary>
        public void CopyTo(Firewall[] array, int index) {
            IEnumerator enumerator = GetEnumerator();
            while (enumerator.MoveNext() && index < array.Length) {
                array.SetValue(WrapHelper((Firewall)enumerator.Current), index++);
            }
        }

        public IEnumerator<Firewall> GetEnumerator()  {
            // Each read of the enumerator's Current calls Wrap again, so wrappers are created per
            // read rather than up front.
            return new FirewallEnumerator(m_List.GetEnumerator(), new ObjectConverter(Wrap));
        }

        /// <summary>
        /// Unlike the typed Add, an EngineException from the inner list is not converted here; the
        /// return value is the index the inner list reports.
        /// </summary>
        public int Add(Object value) {
            if (readOnly)  {
                throw new NotSupportedException("Operation prohibited: list is read-only.");
            }
            return m_List.Add(UnwrapHelper(value));
        }

        public Boolean Contains(Object value) {
            return m_List.Contains(UnwrapHelper(value));
        }

        public int IndexOf(Object value) {
            return m_List.IndexOf(UnwrapHelper(value));
        }

        public void Insert(int index, Object value) {
            if (readOnly)  {
                throw new NotSupportedException("Operation prohibited: list is read-only.");
            }
            m_List.Insert(index, UnwrapHelper(value));
        }
        /// <summary>
        /// Same conversion as the typed indexer, but a value of any other type fails the Firewall
        /// cast inside Unwrap with InvalidCastException.
        /// </summary>
        Object IList.this[int index] {
            get {
                return WrapHelper(m_List[index]);
            }
            set {
                if (readOnly)  {
                    throw new NotSupportedException("Operation prohibited: list is read-only.");
                }
                m_List[index] = UnwrapHelper(value);
            }
        }

        public void Remove(Object value) {
            if (readOnly)  {
                throw new NotSupportedException("Operation prohibited: list is read-only.");
            }
            m_List.Remove(UnwrapHelper(value));
        }

        public void CopyTo(Array array, int index) {
            // Walks the inner list directly rather than through FirewallEnumerator, wrapping each
            // element; like the typed CopyTo, it stops once the array is full.
            IEnumerator enumerator = ((IEnumerable)m_List).GetEnumerator();
            while (enumerator.MoveNext() && index < array.Length) {
                array.SetValue(WrapHelper(enumerator.Current), index++);
            }
        }

        /// <summary>
        /// An object that is already a Firewall comes back unchanged; anything else is cast to
        /// NativeFirewall and wrapped anew, so two reads of the same index are not reference-equal.
        /// </summary>
        private static Object Wrap(Object o) { return (o is Firewall) ? o : new Firewall((NativeFirewall)o); }
        /// <summary>
        /// Accepts either form, which lets a list built from Firewall objects work the same as
        /// one built from native objects.
        /// </summary>
        private static Object Unwrap(Object o) { return (o is NativeFirewall) ? o : ((Firewall)o).Unwrap(); }
        /// <summary>
        /// Null elements pass through in both directions without reaching Wrap or Unwrap.
        /// </summary>
        private Object WrapHelper(Object o) { return (o == null) ? null : Wrap(o); }
        private Object UnwrapHelper(Object o) { return (o == null) ? null : Unwrap(o); }
        /// <summary>
        /// All three Count forms read the inner list's count, so they always agree.
        /// </summary>
        public int Count { get { return m_List.Count; } }
        int ICollection<Firewall>.Count { get { return m_List.Count; } }
        int ICollection.Count { get { return m_List.Count; } }
        public Boolean IsSynchronized { get { return m_List.IsSynchronized; } }
        public Object SyncRoot { get { return m_List.SyncRoot; } }

        /// <summary>
        /// Each item is cloned before insertion, so this list gets its own copies. The typed Add
        /// applies the read-only check and exception conversion per item, and items added before a
        /// failing one stay.
        /// </summary>
        public void AddRange(FirewallList coll) {
            foreach (Firewall value in coll) {
                this.Add((Firewall)(value.Clone()));
            }
        }

        public void Clear() {
            if (readOnly)  {
                throw new NotSupportedException("Operation prohibited: list is read-only.");
            }
            m_List.Clear();
        }

        /// <summary>
        /// The explicit interface forms route to the public method, so the read-only check lives in
        /// one place.
        /// </summary>
        void ICollection<Firewall>.Clear() {
            this.Clear();
        }

        void IList.Clear() {
            this.Clear();
        }

        public Boolean IsFixedSize { get { return m_List.IsFixedSize; } }
        public Boolean IsReadOnly { get { return readOnly; } }
        Boolean ICollection<Firewall>.IsReadOnly { get { return readOnly; } }
        Boolean IList.IsReadOnly { get { return readOnly; } }

        public void RemoveAt(int index) {
            if (readOnly)  {
                throw new NotSupportedException("Operation prohibited: list is read-only.");
            }
            m_List.RemoveAt(index);
        }

        void IList.RemoveAt(int index) {
            this.RemoveAt(index);
        }

        void IList<Firewall>.RemoveAt(int index) {
            this.RemoveAt(index);
        }

        public Firewall this[int index] {
            get {
                return (Firewall)WrapHelper(m_List[index]);
            }
            set {
                if (readOnly)  {
                    throw new NotSupportedException("Operation prohibited: list is read-only.");
                }
                m_List[index] = UnwrapHelper(value);
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()  {
            return new WrappingEnumerator(m_List.GetEnumerator(), new ObjectConverter(Wrap));
        }

        /// <summary>
        /// Builds a deep copy: each element is cloned, stored in native form in a new inner list,
        /// and the result keeps this list's read-only setting.
        /// </summary>
        public Object Clone() {
            ObjectList newList = new ObjectList();
            for (int i = 0; i < this.Count; ++i)  {
                newList.Add(UnwrapHelper((Firewall)this[i].Clone()));
            }

            return new FirewallList(newList, readOnly);
        }
    }

    /// <summary>
    /// Adapts a non-generic enumerator to Firewall items, converting each element through the given
    /// delegate as Current is read.
    /// </summary>
    public class FirewallEnumerator : IEnumerator<Firewall> {
        private IEnumerator m_Enumerator;
        private ObjectConverter Wrap;

        internal FirewallEnumerator(IEnumerator enumerator, ObjectConverter wrap) {
            m_Enumerator = enumerator;
            Wrap = wrap;
        }

        protected Object WrapHelper(Object o) { return (o == null) ? null : Wrap(o); }
        /// <summary>
        /// Each access calls the converter again, so reading Current twice at one position can give
        /// two distinct wrappers.
        /// </summary>
        public Firewall Current { get { return (Firewall)WrapHelper(m_Enumerator.Current); } }
        Object System.Collections.IEnumerator.Current { get { return WrapHelper(m_Enumerator.Current); } }
        public Boolean MoveNext() {
            return m_Enumerator.MoveNext();
        }
        public void Reset() {
            m_Enumerator.Reset();
        }
        /// <summary>
        /// Only drops the reference to the inner enumerator; afterwards MoveNext, Reset and Current
        /// throw NullReferenceException.
        /// </summary>
        public void Dispose() {
            m_Enumerator = null;
        }
    }
}

/*
 * Exposes a native SFTP session handler through SFTPConnection, together with a dictionary and a
 * list that hold handlers in native form and hand out wrappers. SFTPConnection forwards each
 * property to the handler and turns EngineException into RaldaRixException. SFTPConnectionMap
 * keeps handlers in the IDictionary it is given, unwrapping on writes and wrapping on reads. Its
 * Values property returns an SFTPConnectionList, a read-only snapshot of the values at that
 * moment. The two enumerator types wrap each value as Current is read, and the map enumerator
 * carries each key along unchanged.
 */
using System;
using System.Collections.Generic;
using System.Collections;

using ScpIO;
using AeadCiphers;

using System.ComponentModel;

namespace nsoftware.RaldaRix {
    /// <summary>
    /// Wraps a native session handler. Every property reads or writes the handler directly with no
    /// caching, and engine errors are rethrown as RaldaRixException.
    /// </summary>
    [TypeConverter(typeof(ExpandableObjectConverter))] public class SFTPConnection : System.ICloneable, System.IDisposable, IPropertyDescriber {
        #region Runtime

        /// <summary>
        /// Set by the constructor and cleared to null by Dispose; Unwrap returns this same handler,
        /// so a collection holding it shares it with the wrapper.
        /// </summary>
        private SftpSessionHandler obj;

        internal SFTPConnection(SftpSessionHandler obj) {
            this.obj = obj;
        }

        internal SftpSessionHandler Unwrap() {
            return obj;
        }

        #endregion

        #region Properties
        /// <summary>
        /// DefaultValue only informs designers and serializers; the getter always returns what the
        /// handler reports.
        /// </summary>
        [DefaultValue(false)]
        public Boolean Connected {
            // Getter only, like ConnectionId, LocalAddress, ProtocolVersion, RemoteHost and
            // RemotePort; these values cannot be set through the wrapper.
            get {
                try {
                    return obj.GetConnected();
                }
                catch(EngineException e) {
                    throw new RaldaRixException(e);
                }
            }
        }

        [DefaultValue("")]
        public String ConnectionId {
            get {
                try {
                    return obj.GetConnectionId();
                }
                catch(EngineException e) {
                    throw new RaldaRixException(e);
                }
            }
        }

        [DefaultValue("")]
        public String ErrorMessage {
            get {
                try {
                    return obj.GetStatusMessage();
                }
                catch(EngineException e) {
                    throw new RaldaRixException(e);
                }
            }

            set {
                try {
                    obj.SetStatusMessage(value);
                }
                catch(EngineException e) {
                    throw new RaldaRixException(e);
                }
            }
        }

        /// <summary>
        /// FileDataB and FileData are two views of one handler buffer, raw bytes and decoded text,
        /// so setting either changes what the other returns.
        /// </summary>
        public Byte[] FileDataB {
            get {
                try {
                    return obj.GetDataBuffer();
                }
                catch(EngineException e) {
                    throw new RaldaRixException(e);
                }
            }

            set {
                try {
                    // The array is cloned before it is handed over, so later edits to the caller's
                    // array leave the buffer alone; null passes through uncloned.
                    obj.SetDataBuffer((Byte[])(value == null ? null : ((Byte[])value.Clone())));
                }
                catch(EngineException e) {
                    throw new RaldaRixException(e);
                }
            }
        }

        public String FileData {
            get {
                try {
                    // Decoding uses the handler's charset at read time, so changing the charset
                    // between a set and a get can give different text from the same bytes.
                    return ByteTextConverter.BytesToString(obj.GetDataBuffer(), obj.GetCharset());
                }
                catch(EngineException e) {
                    throw new RaldaRixException(e);
                }
            }

            set {
                try {
                    // Encoded with the handler's current charset; reading FileDataB afterwards
                    // shows the bytes in that encoding.
                    obj.SetDataBuffer(ByteTextConverter.StringToBytes(value, obj.GetCharset()));
                }
                catch(EngineException e) {
                    throw new RaldaRixException(e);
                }
            }
        }

        /// <summary>
        /// Unlike the FileDataB setter, no copy of the array is made here, and offset and length go
        /// to the handler unchecked.
        /// </summary>
        public void SetFileData(Byte[] fileData, int offset, int length) {
            try {
                obj.SetDataBufferRange(fileData, offset, length);
            }
            catch(EngineException e) {
                throw new RaldaRixException(e);
            }
        }

        [DefaultValue("")]
        public String LocalAddress {
            get {
                try {
                    return obj.GetLocalAddress();
                }
                catch(EngineException e) {
                    throw new RaldaRixException(e);
                }
            }
        }

        /// <summary>
        /// The 3 is only a designer default; the getter returns the version the handler reports.
        /// </summary>
        [DefaultValue(3)]
        public int ProtocolVersion {
            get {
                try {
                    return obj.GetNegotiatedVersion();
                }
                catch(EngineException e) {
                    throw new RaldaRixException(e);
                }
            }
        }

        [DefaultValue("")]
        public String RemoteHost {
            get {
                try {
                    return obj.GetRemoteHost();
                }
                catch(EngineException e) {
                    throw new RaldaRixException(e);
                }
            }
        }

        [DefaultValue(0)]
        public int RemotePort {
            get {
                try {
                    return obj.GetRemotePort();
                }
                catch(EngineException e) {
                    throw new RaldaRixException(e);
                }
            }
        }

        [DefaultValue(0)]
        public int Timeout {
            get {
                try {
                    return obj.GetTimeout();
                }
                catch(EngineException e) {
                    throw new RaldaRixException(e);
                }
            }

            // No range check is made here. Any value, zero or negative included, goes to the
            // handler, and an EngineException it raises comes back as RaldaRixException.
            set {
                try {
                    obj.SetTimeout(value);
                }
                catch(EngineException e) {
                    throw new RaldaRixException(e);
                }
            }
        }


        #endregion

        #region Lifecycle

        /// <summary>
        /// After Dispose, obj is null, so every property, Clone and Dispose-dependent call throws
        /// NullReferenceException instead of RaldaRixException.
        /// </summary>
        public void Dispose() {
            // A second Dispose finds obj null and skips the handler call, so repeated calls only
            // clear the field again.
            if (obj != null && obj != null)  {
                ((IDisposable)obj).Dispose();
            }
            obj = null;
        }

        public Object Clone() {
            // Wraps the handler's own clone rather than sharing this handler; unlike the
            // properties, an EngineException from cloning is not converted.
            return new SFTPConnection((SftpSessionHandler)(this.obj.Clone()));
        }

        #endregion
        /// <summary>
        /// Used to retrieve descriptive information about a type.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]    
        public String[] GetDescriptiveProps() {
            // A disposed wrapper has a null obj, which fails the is test, so an empty array comes
            // back rather than an exception; the same holds for a handler that is not an
            // IPropertyDescriber.
            if (obj is IPropertyDescriber)
                return ((IPropertyDescriber)obj).GetDescriptiveProps();
            return new String[0];
        }

        /// <summary>
        /// Used to determine if certain properties should be serialized.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]    
        public Boolean GetShouldSerialize() {
            // False for a disposed wrapper or a handler that is not an IPropertyDescriber; the &&
            // keeps the cast from running in those cases.
            return obj is IPropertyDescriber && ((IPropertyDescriber)obj).GetShouldSerialize();
        }
    }
    /// <summary>
    /// Map class for SFTPConnection instances.
    /// </summary>
    public sealed class SFTPConnectionMap : ICloneable, IDictionary<object,SFTPConnection> {
        /// <summary>
        /// The dictionary passed to the constructor, not a copy, holding handlers in native form,
        /// so both sides see the same entries.
        /// </summary>
        private IDictionary map;

        /// <summary>
        /// No read-only check is made here; whether Add succeeds, and what happens on a duplicate
        /// key, rests on the underlying dictionary.
        /// </summary>
        public void Add(object key,SFTPConnection value) {
            map.Add(key, UnwrapHelper((SFTPConnection)value));
        }

        public void Add(KeyValuePair<object,SFTPConnection> item) {
            this.Add(item.Key, item.Value);
        }

        public Boolean ContainsKey(object key) {
            return map.Contains(key);
        }

        public Boolean Contains(KeyValuePair<object,SFTPConnection> item) {
            return map.Contains(item.Key);
        }

        public ICollection<object> Keys {
            get {
                return new KeyCollection(map.Keys, true);
            }
        }

        /// <summary>
        /// IDictionary.Remove returns nothing, so presence is checked first; removing a missing key
        /// returns false.
        /// </summary>
        public Boolean Remove(object key) {
            Boolean contained = this.ContainsKey(key);
            map.Remove(key);
            return contained;
        }

        public Boolean TryGetValue(object key,out SFTPConnection value) {
            // Two lookups, presence then value; a key stored with a null value reports true and
            // sets value to null.
            Boolean contained = ((IDictionary<object,SFTPConnection>)this).ContainsKey(key);
            value = contained ? ((IDictionary<object,SFTPConnection>)this)[key] : (SFTPConnection)null;

            return contained;
        }

        /// <summary>
        /// Writes each entry from index onward with no room check; a short array makes SetValue
        /// throw IndexOutOfRangeException after the earlier entries are already written.
        /// </summary>
        public void CopyTo(KeyValuePair<object,SFTPConnection>[] array, int index) {
            foreach (KeyValuePair<object,SFTPConnection> entry in (IEnumerable<KeyValuePair<object,SFTPConnection>>)this) {
                array.SetValue(entry, index++);
            }
        }

        public Boolean Remove(KeyValuePair<object,SFTPConnection> item) {
            Boolean contained = this.ContainsKey(item.Key);
            map.Remove(item.Key);
            return contained;
        }

        IEnumerator<KeyValuePair<object,SFTPConnection>> IEnumerable<KeyValuePair<object,SFTPConnection>>.GetEnumerator() {
            return new SFTPConnectionMapEnumerator(map.GetEnumerator(), new ObjectConverter(Wrap));
        }

        /// <summary>
        /// Each read copies the current values into a new read-only SFTPConnectionList, so the
        /// result does not follow later map changes and rejects Add, Remove and Clear.
        /// </summary>
        public ICollection<SFTPConnection> Values {
            get {
                return new SFTPConnectionList(map.Values, true);
            }
        }

        public System.Collections.IEnumerator GetEnumerator() {
            return new WrappingDictionaryEnumerator(map.GetEnumerator(), new ObjectConverter(Wrap));
        }

        internal SFTPConnectionMap(System.Collections.IDictionary map) {
            this.map = map;
        }

        /// <summary>
        /// A stored SFTPConnection, as Clone puts into its table, is returned as is; a stored
        /// handler gets a new wrapper on every read.
        /// </summary>
        private static Object Wrap(Object o) { return (o is SFTPConnection) ? o : new SFTPConnection((SftpSessionHandler)o); }
        private static Object Unwrap(Object o) { return (o is SftpSessionHandler) ? o : ((SFTPConnection)o).Unwrap(); }
        private Object WrapHelper(Object o) { return (o == null) ? null : Wrap(o); }
        private Object UnwrapHelper(Object o) { return (o == null) ? null : Unwrap(o); }
        public void Clear() { map.Clear(); }
        public Boolean IsReadOnly { get { return map.IsReadOnly; } }
        /// <summary>
        /// The getter wraps whatever the dictionary returns for the key, null included; the setter
        /// stores the unwrapped handler through the dictionary's own indexer.
        /// </summary>
        public SFTPConnection this[object key] {
            get {
                return (SFTPConnection)WrapHelper(map[key]);
            }
            set {
                map[key] = UnwrapHelper(value);
            }
        }

        public int Count { get { return map.Count; } }

        /// <summary>
        /// The new Hashtable holds cloned SFTPConnection wrappers rather than handlers; Wrap
        /// returns those unchanged, so reads still work. A fresh Hashtable is not read-only, so the
        /// clone is writable whatever the source was.
        /// </summary>
        public Object Clone() {
            System.Collections.Hashtable temp = new System.Collections.Hashtable();

            foreach(Object key in ((IDictionary<object,SFTPConnection>)this).Keys) {
                temp.Add(key, ((SFTPConnection)this[key]).Clone());
            }

            return new SFTPConnectionMap(temp);
        }
    }
    /// <summary>
    /// List class for SFTPConnection instances.
    /// </summary>
    public sealed class SFTPConnectionList : ICollection<SFTPConnection> {
        /// <summary>
        /// A private ArrayList copy of the collection given to the constructor, so later changes to
        /// the source do not show here.
        /// </summary>
        private System.Collections.IList m_List;
        private Boolean readOnly;

        internal SFTPConnectionList(System.Collections.ICollection list, Boolean readOnly) {
            m_List = new System.Collections.ArrayList(list);
            this.readOnly = readOnly;
        }

        public void Add(SFTPConnection value) {
            if (readOnly)  {
                throw new NotSupportedException("Operation prohibited: list is read-only.");
            }
            m_List.Add(UnwrapHelper((SFTPConnection)value));
        }

        public Boolean Contains(SFTPConnection value) {
            return m_List.Contains(UnwrapHelper((SFTPConnection)value));
        }

        /// <summary>
        /// As in the map, membership is checked first because IList.Remove returns nothing.
        /// </summary>
        public Boolean Remove(SFTPConnection value) {
            if (readOnly)  {
                throw new NotSupportedException("Operation prohibited: list is read-only.");
            }
            Boolean contained = m_List.Contains(UnwrapHelper((SFTPConnection)value));
            m_List.Remove(UnwrapHelper((SFTPConnection)value));
            return contained;
        }

        /// <summary>
        /// Fills slots until the list or the array runs out, whichever comes first, with no
        /// exception for a short array.
        /// </summary>
        public void CopyTo(SFTPConnection[] array, int index) {
            IEnumerator enumerator = GetEnumerator();
            while (enumerator.MoveNext() && index < array.Length) {
                array.SetValue(WrapHelper((SFTPConnection)enumerator.Current), index++);
            }
        }

        public IEnumerator<SFTPConnection> GetEnumerator() {
            return new SFTPConnectionEnumerator(m_List.GetEnumerator(), new ObjectConverter(Wrap));
        }
        private static Object Wrap(Object o) { return (o is SFTPConnection) ? o : new SFTPConnection((SftpSessionHandler)o); }
        private static Object Unwrap(Object o) { return (o is SftpSessionHandler) ? o : ((SFTPConnection)o).Unwrap(); }
        private Object WrapHelper(Object o) { return (o == null) ? null : Wrap(o); }
        private Object UnwrapHelper(Object o) { return (o == null) ? null : Unwrap(o); }
        public int Count { get { return m_List.Count; } }

        public void Clear() {
            if (readOnly)  {
                throw new NotSupportedException("Operation prohibited: list is read-only.");
            }
            m_List.Clear();
        }

        public Boolean IsReadOnly { get { return readOnly; } }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()  {
            return new WrappingEnumerator(m_List.GetEnumerator(), new ObjectConverter(Wrap));
        }
    }

    /// <summary>
    /// Wraps each handler as Current is read; Dispose only drops the inner enumerator, after which
    /// any further call throws NullReferenceException.
    /// </summary>
    public class  SFTPConnectionEnumerator : IEnumerator<SFTPConnection> {
        private IEnumerator m_Enumerator;
        private ObjectConverter Wrap;

        internal SFTPConnectionEnumerator(IEnumerator enumerator, ObjectConverter wrap) {
            m_Enumerator = enumerator;
            Wrap = wrap;
        }

        protected Object WrapHelper(Object o) { return (o == null) ? null : Wrap(o); }
        public SFTPConnection Current { get { return (SFTPConnection)WrapHelper(m_Enumerator.Current); } }
        Object System.Collections.IEnumerator.Current { get { return WrapHelper(m_Enumerator.Current); } }
        public Boolean MoveNext() {
            return m_Enumerator.MoveNext();
        }
        public void Reset() {
            m_Enumerator.Reset();
        }
        public void Dispose() {
            m_Enumerator = null;
        }
    }

    public class  SFTPConnectionMapEnumerator : IEnumerator<KeyValuePair<object,SFTPConnection>> {
        private IEnumerator m_Enumerator;
        private ObjectConverter Wrap;

        internal SFTPConnectionMapEnumerator(IEnumerator enumerator, ObjectConverter wrap) {
            m_Enumerator = enumerator;
            Wrap = wrap;
        }

        protected Object WrapHelper(Object o) { return (o == null) ? null : Wrap(o); }
        public KeyValuePair<object,SFTPConnection> Current { get {
                // The cast needs DictionaryEntry items, which a Hashtable enumerator yields; the
                // key is passed through as is and only the value is wrapped.
                DictionaryEntry c = (DictionaryEntry)m_Enumerator.Current;
                return new KeyValuePair<object,SFTPConnection>(c.Key, (SFTPConnection)WrapHelper(c.Value));
        } }
        Object System.Collections.IEnumerator.Current { get {
                DictionaryEntry c = (DictionaryEntry)m_Enumerator.Current;
                // The non-generic Current returns just the wrapped value, without its key.
                return WrapHelper(c.Value);
        } }
        public Boolean MoveNext() {
            return m_Enumerator.MoveNext();
        }
        public void Reset() {
            m_Enumerator.Reset();
        }
        public void Dispose() {
            m_Enumerator = null;
        }
    }
}

/*
 * Exposes internal SFTP and SSH objects (FileInfoRecord, SshChannel2, SshSession2) through public
 * list, map, enumerator and adapter types. Each collection stores the inner objects and converts
 * at its boundary: values coming in are unwrapped before storage, and values going out are wrapped
 * again when read. The lists check their read-only flag on every mutating call, while the maps
 * defer to their backing IDictionary. Enumerators receive the owning collection's Wrap delegate
 * and convert each element only when Current is read. SSHChannel and SSHConnection forward
 * property reads and writes to their inner object and rethrow any SshException as a
 * RaldaRixException.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design.Serialization;
using System.ComponentModel.Design;

namespace nsoftware.async.RaldaRix {
  using CertificateModel;
  using FileTransfer;


  // Sftp file attributes
  public sealed class SFTPFileAttributesList : System.ICloneable, IList<SFTPFileAttributes>, IList {
    /// <summary>
    /// Backing list in unwrapped form: every write goes through UnwrapHelper, so entries are
    /// FileInfoRecord objects, whatever SFTPFileAttributes.Unwrap returns, or null.
    /// </summary>
    private IList m_List;
    /// <summary>
    /// Fixed at construction and checked by every mutating member, including the explicit interface
    /// forwards and AddRange; reads stay allowed either way.
    /// </summary>
    private bool readOnly;

    /// <summary>
    /// The given list is adopted by reference, not copied, so changes made through this wrapper
    /// also change the caller's list and the reverse.
    /// </summary>
    internal SFTPFileAttributesList(IList list, bool readOnly) {
      m_List = list;
      this.readOnly = readOnly;
    }

    public void Add(SFTPFileAttributes value) {
      if (readOnly)
      throw new System.NotSupportedException("Operation prohibited: list is read-only.");
      // A null value is stored as null, because UnwrapHelper passes null through without calling
      // Unwrap.
      m_List.Add(UnwrapHelper(value));
    }

    public bool Contains(SFTPFileAttributes value) {
      // The comparison uses the unwrapped form, so the lookup is matched against the stored
      // entries rather than against wrapper instances.
      return m_List.Contains(UnwrapHelper(value));
    }

    public int IndexOf(SFTPFileAttributes value) {
      return m_List.IndexOf(UnwrapHelper(value));
    }

    public void Insert(int index, SFTPFileAttributes value) {
      if (readOnly)
      throw new System.NotSupportedException("Operation prohibited: list is read-only.");
      m_List.Insert(index, UnwrapHelper(value));
    }

    public bool Remove(SFTPFileAttributes value) {
      if (readOnly)
      throw new System.NotSupportedException("Operation prohibited: list is read-only.");
      // The result is taken before removal, so removing an absent item returns false and leaves
      // the list unchanged.
      bool result = m_List.Contains(UnwrapHelper(value));
      m_List.Remove(UnwrapHelper(value));
      return result;
    }

    public void CopyTo(SFTPFileAttributes[] array, int index) {
      IEnumerator e = GetEnumerator();
      // Copying stops silently at the end of the array. For example, with 5 items, an array of
      // length 4 and index 2, items 0 and 1 land in slots 2 and 3 and the rest are dropped.
      while (e.MoveNext() && index < array.Length) {
        // e.Current is already wrapped by the enumerator; Wrap returns an existing
        // SFTPFileAttributes unchanged, so no second wrapper is made here.
        array.SetValue(WrapHelper(e.Current), index++);
      }
    }

    public IEnumerator<SFTPFileAttributes> GetEnumerator() {
      // The static Wrap delegate goes to the enumerator, so each element is converted lazily as
      // Current is read rather than all at once.
      return new SFTPFileAttributesEnumerator(m_List.GetEnumerator(), Wrap);
    }

    public int Add(object value) {
      if (readOnly)
      throw new System.NotSupportedException("Operation prohibited: list is read-only.");
      // Because Unwrap passes records through, callers may add either a wrapper or a raw record; a
      // value of any other type fails the cast with InvalidCastException.
      return m_List.Add(UnwrapHelper(value));
    }

    public bool Contains(object value) {
      return m_List.Contains(UnwrapHelper(value));
    }

    public int IndexOf(object value) {
      return m_List.IndexOf(UnwrapHelper(value));
    }

    public void Insert(int index, object value) {
      if (readOnly)
      throw new System.NotSupportedException("Operation prohibited: list is read-only.");
      m_List.Insert(index, UnwrapHelper(value));
    }

    object System.Collections.IList.this[int index] {
      get { return WrapHelper(m_List[index]); }
      set {
        if (readOnly)
        throw new System.NotSupportedException("Operation prohibited: list is read-only.");
        m_List[index] = UnwrapHelper(value);
      }
    }

    public void Remove(object value) {
      if (readOnly)
      throw new System.NotSupportedException("Operation prohibited: list is read-only.");
      m_List.Remove(UnwrapHelper(value));
    }

    public void CopyTo(System.Array array, int index) {
      // Reads the backing list directly and wraps each raw entry itself, instead of going through
      // the typed enumerator as the generic overload does.
      IEnumerator e = m_List.GetEnumerator();
      while (e.MoveNext() && index < array.Length) {
        array.SetValue(WrapHelper(e.Current), index++);
      }
    }

    private static object Wrap(object o) {
      // A stored record gets a new SFTPFileAttributes on every read, so reading the same index
      // twice yields two distinct wrapper objects over one record.
      return (o is SFTPFileAttributes) ? o : new SFTPFileAttributes((FileInfoRecord)o);
    }

    private static object Unwrap(object o) {
      // Records pass through unchanged, and anything else is cast to SFTPFileAttributes. That cast
      // throws InvalidCastException for foreign types.
      return (o is FileInfoRecord) ? o : ((SFTPFileAttributes)o).Unwrap();
    }

    private object WrapHelper(object o) {
      // Null guard so that null entries round-trip as null instead of reaching the cast in Wrap.
      return (o == null) ? null : Wrap(o);
    }

    private object UnwrapHelper(object o) {
      return (o == null) ? null : Unwrap(o);
    }
	
    public int Count { get { return m_List.Count; } }
    int System.Collections.Generic.ICollection<SFTPFileAttributes>.Count { get { return this.Count; } }
    int System.Collections.ICollection.Count { get { return this.Count; } }

    public bool IsSynchronized { get { return m_List.IsSynchronized; } }
    public object SyncRoot { get { return m_List.SyncRoot; } }
    public void AddRange(SFTPFileAttributesList coll) {
      // Each item is cloned and then goes through Add. The list therefore holds copies, and on a
      // read-only list the first item throws; an empty source adds nothing and never throws.
      foreach (SFTPFileAttributes item in coll) {
        this.Add((SFTPFileAttributes)item.Clone());
      }
    }

    public void Clear() {
      if (readOnly)
      throw new System.NotSupportedException("Operation prohibited: list is read-only.");
      m_List.Clear();
    }

    /// <summary>
    /// The explicit interface members only forward to the public ones, so the read-only check
    /// applies on every path.
    /// </summary>
    void System.Collections.Generic.ICollection<SFTPFileAttributes>.Clear() { this.Clear(); }
    void System.Collections.IList.Clear() { this.Clear(); }
	
    public bool IsFixedSize { get { return m_List.IsFixedSize; } }

    /// <summary>
    /// Reports this wrapper's own flag, not the backing list's IsReadOnly.
    /// </summary>
    public bool IsReadOnly { get { return readOnly; } }
    bool System.Collections.Generic.ICollection<SFTPFileAttributes>.IsReadOnly { get { return this.IsReadOnly; } }
    bool System.Collections.IList.IsReadOnly { get { return this.IsReadOnly; } }

    public void RemoveAt(int index) {
      if (readOnly)
      throw new System.NotSupportedException("Operation prohibited: list is read-only.");
      m_List.RemoveAt(index);
    }

    void System.Collections.Generic.IList<SFTPFileAttributes>.RemoveAt(int index) { this.RemoveAt(index); }
    void System.Collections.IList.RemoveAt(int index) { this.RemoveAt(index); }

    public SFTPFileAttributes this[int index] {
      get {
        // The getter wraps the entry at the index; the setter unwraps the value and overwrites the
        // slot, subject to the read-only flag.
        return (SFTPFileAttributes)WrapHelper(m_List[index]);
      }
      set {
        if (readOnly)
        throw new System.NotSupportedException("Operation prohibited: list is read-only.");
        m_List[index] = UnwrapHelper(value);
      }
    }
	
    IEnumerator IEnumerable.GetEnumerator() {
      return new EnumerableWrapper(m_List.GetEnumerator(), Wrap);
    }

    public object Clone() {
      AlgorithmList clone = new AlgorithmList();
      for (int i = 0; i < this.Count; i++) {
        // Each element is cloned through SFTPFileAttributes.Clone and then unwrapped before it is
        // stored. The new wrapper keeps the same read-only flag as this list.
        clone.Add(UnwrapHelper(this[i].Clone()));
      }
      return new SFTPFileAttributesList(clone, readOnly);
    }
  }

  /// <summary>
  /// Adapts a non-generic enumerator of stored entries into typed SFTPFileAttributes values, using
  /// the Wrap delegate supplied by the list.
  /// </summary>
  public class SFTPFileAttributesEnumerator : IEnumerator<SFTPFileAttributes> {
    private IEnumerator m_Enumerator;
    private ValueConverter Wrap;

    internal SFTPFileAttributesEnumerator(IEnumerator enumerator, ValueConverter wrap) {
      m_Enumerator = enumerator;
      this.Wrap = wrap;
    }

    protected object WrapHelper(object o) {
      return (o == null) ? null : Wrap(o);
    }

    public SFTPFileAttributes Current {
      get { return (SFTPFileAttributes)WrapHelper(m_Enumerator.Current); }
    }

    object IEnumerator.Current {
      get { return WrapHelper(m_Enumerator.Current); }
    }

    public bool MoveNext() { return m_Enumerator.MoveNext(); }
    public void Reset() { m_Enumerator.Reset(); }
    /// <summary>
    /// Dispose only drops the inner enumerator, so any later MoveNext, Reset or Current call throws
    /// NullReferenceException.
    /// </summary>
    public void Dispose() { m_Enumerator = null; }
  }

  // SshChannel configuration settings.
  public class SSHChannel : System.ICloneable, System.IDisposable, IDescriptiveProperties {
    /// <summary>
    /// The inner channel that every member forwards to; it is set to null by Dispose.
    /// </summary>
    private SshChannel2 obj;

    internal SSHChannel(SshChannel2 obj) {
      this.obj = obj;
    }

    /// <summary>
    /// Hands back the very same inner instance. The collections rely on this to store channels and
    /// to match them in Contains and Remove.
    /// </summary>
    internal SshChannel2 Unwrap() {
      return obj;
    }

    // Bytes sent on the output channel.
    [DefaultValue(0)]
    public int BytesSent {
      get {
        try {
          // Every getter and setter in this class follows the same pattern. An SshException is
          // rethrown as a RaldaRixException wrapping it, and any other exception type propagates
          // unchanged.
          return obj.GetWindowLimit();
        } catch (SshException __ex) { throw new RaldaRixException(__ex);}
      }
    }

    [DefaultValue("")]
    public string ChannelEOL {
      get {
        try {
          return obj.GetCommand();
        } catch (SshException __ex) { throw new RaldaRixException(__ex);}

      }
      set {
        try {
          obj.SetCommand(value);
        } catch (SshException ex) { throw new RaldaRixException(ex);}

      }
    }

    [DefaultValue("")]
    public string ChannelId {
      get {
        try {
          return obj.GetLabel();
        } catch (SshException __ex) { throw new RaldaRixException(__ex);}

      }
    }

    [DefaultValue(0)]
    public int MaxChannelLength {
      get {
        try {
          return obj.GetMaxPacketBytes();
        } catch (SshException __ex) { throw new RaldaRixException(__ex);}

      }
      set {
        try {
          obj.SetMaxPacketBytes(value);
        } catch (SshException ex) { throw new RaldaRixException(ex);}

      }
    }

    [DefaultValue(false)]
    public bool ReadyToSend {
      get {
        try {
          // The value is whatever IsFullyClosed reports on the inner channel.
          return obj.IsFullyClosed();
        } catch (SshException __ex) { throw new RaldaRixException(__ex);}

      }
    }

    [DefaultValue(0)]
    public int RecordLength {
      get {
        try {
          return obj.GetPendingSize();
        } catch (SshException __ex) { throw new RaldaRixException(__ex);}

      }
    }

    [DefaultValue("")]
    public string Service {
      get {
        try {
          return obj.GetChannelKind();
        } catch (SshException __ex) { throw new RaldaRixException(__ex);}

      }
    }
    public void Dispose() {
      // The inner object is disposed only if it implements IDisposable, and the reference is
      // cleared in both cases. A second call does nothing, and afterwards property access throws
      // NullReferenceException, which is not converted because only SshException is caught.
      if (obj != null && (object)obj is System.IDisposable)
      ((System.IDisposable)(object)obj).Dispose();
      obj = null;
    }

    public object Clone() {
      // The inner channel is cloned and the copy gets a fresh wrapper around it.
      return new SSHChannel((SshChannel2)obj.Clone());
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public string[] GetDescriptiveProps() {
      // Delegates to the inner object when it supports IDescriptiveProperties, and otherwise
      // returns an empty array rather than null.
      if ((object)obj is IDescriptiveProperties)
      return ((IDescriptiveProperties)(object)obj).GetDescriptiveProps();
      return new string[0];
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public bool GetShouldSerialize() {
      // Returns false unless the inner object implements IDescriptiveProperties and itself reports
      // true.
      return (object)obj is IDescriptiveProperties && ((IDescriptiveProperties)(object)obj).GetShouldSerialize();
    }

  }
  /// <summary>
  /// Dictionary facade over a backing IDictionary whose values are stored as SshChannel2. It has no
  /// read-only flag of its own; IsReadOnly and mutation rules come from the backing map.
  /// </summary>
  public sealed class SSHChannelMap : System.ICloneable, IDictionary<object, SSHChannel> {
    private IDictionary map;

    public void Add(object key, SSHChannel value) {
      map.Add(key, UnwrapHelper(value));
    }

    public void Add(KeyValuePair<object, SSHChannel> item) {
      this.Add(item.Key, item.Value);
    }

    public bool ContainsKey(object key) {
      return map.Contains(key);
    }

    public bool Contains(KeyValuePair<object, SSHChannel> item) {
      return map.Contains(item.Key);
    }

    public ICollection<object> Keys { get { return new KeyCollectionWrapper(map.Keys, true); } }

    public bool Remove(object key) {
      // The presence check runs before removal, so the return value reports whether the key
      // existed.
      bool result = this.ContainsKey(key);
      map.Remove(key);
      return result;
    }

    public bool TryGetValue(object key, out SSHChannel value) {
      bool result = this.ContainsKey(key);
      value = this[key];
      return result;
    }

    public void CopyTo(KeyValuePair<object, SSHChannel>[] array, int index) {
      foreach (KeyValuePair<object, SSHChannel> entry in this) {
        array.SetValue(entry, index++);
      }
    }

    public bool Remove(KeyValuePair<object, SSHChannel> item) {
      bool result = this.ContainsKey(item.Key);
      map.Remove(item.Key);
      return result;
    }

    IEnumerator<KeyValuePair<object, SSHChannel>> IEnumerable<KeyValuePair<object, SSHChannel>>.GetEnumerator() {
      // Generic enumeration yields pairs that keep the original key and carry a wrapped value.
      return new SSHChannelMapEnumerator(map.GetEnumerator(), Wrap);
    }

    /// <summary>
    /// Values is a snapshot: the map's values are copied into a new read-only SSHChannelList. Later
    /// map changes don't show in it, and Add, Remove or Clear on it throw NotSupportedException.
    /// </summary>
    public ICollection<SSHChannel> Values { get { return new SSHChannelList(map.Values, true); } }

    public IEnumerator GetEnumerator() {
      // Because this method is public, a foreach over a variable typed as SSHChannelMap binds to
      // it rather than to the explicit generic one.
      return new MapEnumeratorWrapper(map.GetEnumerator(), Wrap);
    }

    internal SSHChannelMap(IDictionary map) {
      // The dictionary is adopted by reference, so writes through this facade land in the caller's
      // map.
      this.map = map;
    }

    private static object Wrap(object o) {
      // Builds a new SSHChannel around each stored SshChannel2 on every read; values that are
      // already wrappers pass through unchanged.
      return (o is SSHChannel) ? o : new SSHChannel((SshChannel2)o);
    }

    private static object Unwrap(object o) {
      return (o is SshChannel2) ? o : ((SSHChannel)o).Unwrap();
    }

    private object WrapHelper(object o) {
      return (o == null) ? null : Wrap(o);
    }

    private object UnwrapHelper(object o) {
      return (o == null) ? null : Unwrap(o);
    }
    public void Clear() {
      map.Clear();
    }

    public bool IsReadOnly { get { return map.IsReadOnly; } }

    public SSHChannel this[object key] {
      get {
        return (SSHChannel)WrapHelper(map[key]);
      }
      set {
        map[key] = UnwrapHelper(value);
      }
    }

    public int Count { get { return map.Count; } }

    public object Clone() {
      // The clone is a new Hashtable that shares keys by reference but holds cloned SSHChannel
      // wrappers. Wrap and Unwrap accept wrappers as well as raw channels, so reads and writes on
      // the clone still work.
      Hashtable clone = new Hashtable();
      IEnumerator mc = this.Keys.GetEnumerator();
      while (mc.MoveNext()) {
        object key = mc.Current;
        clone.Add(key, this[key].Clone());
      }
      return new SSHChannelMap(clone);
    }
  }

  // A list of SSHChannel items.
  public sealed class SSHChannelList : ICollection<SSHChannel> {
    private IList m_List;
    private bool readOnly;

    internal SSHChannelList(ICollection list, bool readOnly) {
      // Copies the source into a new ArrayList, so the list is a snapshot and its own edits never
      // reach the source collection.
      m_List = new ArrayList(list);
      this.readOnly = readOnly;

    }


    public void Add(SSHChannel value) {
      if (readOnly)
      throw new System.NotSupportedException("Operation prohibited: list is read-only.");
      m_List.Add(UnwrapHelper(value));
    }

    public bool Contains(SSHChannel value) {
      // Compares by the inner SshChannel2 that Unwrap returns, so a wrapper obtained from
      // enumeration is still found.
      return m_List.Contains(UnwrapHelper(value));
    }

    public bool Remove(SSHChannel value) {
      if (readOnly)
      throw new System.NotSupportedException("Operation prohibited: list is read-only.");
      bool result = m_List.Contains(UnwrapHelper(value));
      m_List.Remove(UnwrapHelper(value));
      return result;
    }

    public void CopyTo(SSHChannel[] array, int index) {
      IEnumerator e = GetEnumerator();
      while (e.MoveNext() && index < array.Length) {
        array.SetValue(WrapHelper(e.Current), index++);
      }
    }

    public IEnumerator<SSHChannel> GetEnumerator() {
      // Elements are wrapped lazily through the Wrap delegate as the enumerator is read.
      return new SSHChannelEnumerator(m_List.GetEnumerator(), Wrap);
    }

    private static object Wrap(object o) {
      return (o is SSHChannel) ? o : new SSHChannel((SshChannel2)o);
    }

    private static object Unwrap(object o) {
      return (o is SshChannel2) ? o : ((SSHChannel)o).Unwrap();
    }

    private object WrapHelper(object o) {
      return (o == null) ? null : Wrap(o);
    }

    private object UnwrapHelper(object o) {
      return (o == null) ? null : Unwrap(o);
    }
	
    public int Count { get { return m_List.Count; } }
    public void Clear() {
      if (readOnly)
      throw new System.NotSupportedException("Operation prohibited: list is read-only.");
      m_List.Clear();
    }

    public bool IsReadOnly { get { return readOnly; } }

    IEnumerator IEnumerable.GetEnumerator() {
      return new EnumerableWrapper(m_List.GetEnumerator(), Wrap);
    }

  }

  /// <summary>
  /// Same lazy wrapping as SFTPFileAttributesEnumerator, typed for SSHChannel values.
  /// </summary>
  public class SSHChannelEnumerator : IEnumerator<SSHChannel> {
    private IEnumerator m_Enumerator;
    private ValueConverter Wrap;

    internal SSHChannelEnumerator(IEnumerator enumerator, ValueConverter wrap) {
      m_Enumerator = enumerator;
      this.Wrap = wrap;
    }

    protected object WrapHelper(object o) {
      return (o == null) ? null : Wrap(o);
    }

    public SSHChannel Current {
      get { return (SSHChannel)WrapHelper(m_Enumerator.Current); }
    }

    object IEnumerator.Current {
      get { return WrapHelper(m_Enumerator.Current); }
    }

    public bool MoveNext() { return m_Enumerator.MoveNext(); }
    public void Reset() { m_Enumerator.Reset(); }
    public void Dispose() { m_Enumerator = null; }
  }
  public class SSHChannelMapEnumerator : IEnumerator<KeyValuePair<object, SSHChannel>> {
    private IEnumerator m_Enumerator;
    private ValueConverter Wrap;

    internal SSHChannelMapEnumerator(IEnumerator enumerator, ValueConverter wrap) {
      m_Enumerator = enumerator;
      this.Wrap = wrap;
    }

    protected object WrapHelper(object o) {
      return (o == null) ? null : Wrap(o);
    }

    public KeyValuePair<object, SSHChannel> Current {
      get {
        // The cast to DictionaryEntry holds because the source is an IDictionary enumerator, whose
        // items are DictionaryEntry values.
        DictionaryEntry entry = (DictionaryEntry)m_Enumerator.Current;
        return new KeyValuePair<object, SSHChannel>(entry.Key, (SSHChannel)WrapHelper(entry.Value));
      }
    }

    object IEnumerator.Current {
      get {
        DictionaryEntry entry = (DictionaryEntry)m_Enumerator.Current;
        return WrapHelper(entry.Value);
      }
    }

    public bool MoveNext() { return m_Enumerator.MoveNext(); }
    public void Reset() { m_Enumerator.Reset(); }
    public void Dispose() { m_Enumerator = null; }
  }

  // SSH Connection configuration settings.
  public class SSHConnection : System.ICloneable, System.IDisposable, IDescriptiveProperties {
    /// <summary>
    /// The inner session that every member forwards to; it is set to null by Dispose.
    /// </summary>
    private SshSession2 obj;

    internal SSHConnection(SshSession2 obj) {
      this.obj = obj;
    }

    internal SshSession2 Unwrap() {
      return obj;
    }

    [DefaultValue(false)]
    public bool Connected {
      get {
        try {
          // Live state read from the session on each access, not a cached value.
          return obj.IsConnected();
        } catch (SshException __ex) { throw new RaldaRixException(__ex);}

      }
    }

    [DefaultValue("")]
    public string ConnectionId {
      get {
        try {
          return obj.GetConnectionId();
        } catch (SshException __ex) { throw new RaldaRixException(__ex);}

      }
    }

    // The local IPv4 or IPv6 address.
    [DefaultValue("")]
    public string LocalAddress {
      get {
        try {
          return obj.GetDisplayName();
        } catch (SshException __ex) { throw new RaldaRixException(__ex);}

      }
    }

    //  The hostname or IP address of the remote host.
    [DefaultValue("")]
    public string RemoteHost {
      get {
        try {
          return obj.GetRemoteHost();
        } catch (SshException __ex) { throw new RaldaRixException(__ex);}

      }
    }

    //  The port on the remote host.
    [DefaultValue(0)]
    public int RemotePort {
      get {
        try {
          return obj.GetRemotePort();
        } catch (SshException __ex) { throw new RaldaRixException(__ex);}

      }
    }

    //  A timeout for the class.
    [DefaultValue(0)]
    public int Timeout {
      get {
        try {
          return obj.GetTimeout();
        } catch (SshException __ex) { throw new RaldaRixException(__ex);}

      }
      set {
        try {
          // Writes go to SetOperationTimeout, while reads come from GetTimeout.
          obj.SetOperationTimeout(value);
        } catch (SshException ex) { throw new RaldaRixException(ex);}

      }
    }
    public void Dispose() {
      if (obj != null && (object)obj != null)
      ((System.IDisposable)obj).Dispose();
      // After this, every property access throws NullReferenceException, because the catch blocks
      // only convert SshException.
      obj = null;
    }

    public object Clone() {
      // The inner session is cloned and the copy gets a fresh wrapper around it.
      return new SSHConnection((SshSession2)obj.Clone());
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public string[] GetDescriptiveProps() {
      if ((object)obj is IDescriptiveProperties)
      return ((IDescriptiveProperties)(object)obj).GetDescriptiveProps();
      return new string[0];
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public bool GetShouldSerialize() {
      return (object)obj is IDescriptiveProperties && ((IDescriptiveProperties)(object)obj).GetShouldSerialize();
    }

  }
  /// <summary>
  /// Same facade as SSHChannelMap, storing SshSession2 values and wrapping them as SSHConnection
  /// when they are read.
  /// </summary>
  public sealed class SSHConnectionMap : System.ICloneable, IDictionary<object, SSHConnection> {
    private IDictionary map;

    public void Add(object key, SSHConnection value) {
      map.Add(key, UnwrapHelper(value));
    }

    public void Add(KeyValuePair<object, SSHConnection> item) {
      this.Add(item.Key, item.Value);
    }

    public bool ContainsKey(object key) {
      return map.Contains(key);
    }

    public bool Contains(KeyValuePair<object, SSHConnection> item) {
      return map.Contains(item.Key);
    }

    public ICollection<object> Keys { get { return new KeyCollectionWrapper(map.Keys, true); } }

    public bool Remove(object key) {
      bool result = this.ContainsKey(key);
      map.Remove(key);
      return result;
    }

    public bool TryGetValue(object key, out SSHConnection value) {
      bool result = this.ContainsKey(key);
      value = this[key];
      return result;
    }

    public void CopyTo(KeyValuePair<object, SSHConnection>[] array, int index) {
      foreach (KeyValuePair<object, SSHConnection> entry in this) {
        array.SetValue(entry, index++);
      }
    }

    public bool Remove(KeyValuePair<object, SSHConnection> item) {
      bool result = this.ContainsKey(item.Key);
      map.Remove(item.Key);
      return result;
    }

    IEnumerator<KeyValuePair<object, SSHConnection>> IEnumerable<KeyValuePair<object, SSHConnection>>.GetEnumerator() {
      return new SSHConnectionMapEnumerator(map.GetEnumerator(), Wrap);
    }

    /// <summary>
    /// Returns a read-only snapshot copy of the values, detached from later changes to the map.
    /// </summary>
    public ICollection<SSHConnection> Values { get { return new SSHConnectionList(map.Values, true); } }

    public IEnumerator GetEnumerator() {
      return new MapEnumeratorWrapper(map.GetEnumerator(), Wrap);
    }

    internal SSHConnectionMap(IDictionary map) {
      this.map = map;
    }

    private static object Wrap(object o) {
      // Creates a new SSHConnection wrapper on every read of a raw session.
      return (o is SSHConnection) ? o : new SSHConnection((SshSession2)o);
    }

    private static object Unwrap(object o) {
      return (o is SshSession2) ? o : ((SSHConnection)o).Unwrap();
    }

    private object WrapHelper(object o) {
      return (o == null) ? null : Wrap(o);
    }

    private object UnwrapHelper(object o) {
      return (o == null) ? null : Unwrap(o);
    }
    public void Clear() {
      map.Clear();
    }

    public bool IsReadOnly { get { return map.IsReadOnly; } }

    public SSHConnection this[object key] {
      get {
        return (SSHConnection)WrapHelper(map[key]);
      }
      set {
        map[key] = UnwrapHelper(value);
      }
    }

    public int Count { get { return map.Count; } }

    public object Clone() {
      // Keys are shared and each connection is cloned. The Hashtable stores the wrappers
      // themselves, which Wrap later returns unchanged.
      Hashtable clone = new Hashtable();
      IEnumerator mc = this.Keys.GetEnumerator();
      while (mc.MoveNext()) {
        object key = mc.Current;
        clone.Add(key, this[key].Clone());
      }
      return new SSHConnectionMap(clone);
    }
  }

  // A list of SSHConnection items.
  public sealed class SSHConnectionList : ICollection<SSHConnection> {
    private IList m_List;
    private bool readOnly;

    internal SSHConnectionList(ICollection list, bool readOnly) {
      // Copies the source into a new ArrayList, so this snapshot is independent of the map it came
      // from.
      m_List = new ArrayList(list);
      this.readOnly = readOnly;

    }


    public void Add(SSHConnection value) {
      if (readOnly)
      throw new System.NotSupportedException("Operation prohibited: list is read-only.");
      m_List.Add(UnwrapHelper(value));
    }

    public bool Contains(SSHConnection value) {
      // Matches on the inner SshSession2 returned by Unwrap, not on wrapper identity.
      return m_List.Contains(UnwrapHelper(value));
    }

    public bool Remove(SSHConnection value) {
      if (readOnly)
      throw new System.NotSupportedException("Operation prohibited: list is read-only.");
      bool result = m_List.Contains(UnwrapHelper(value));
      m_List.Remove(UnwrapHelper(value));
      return result;
    }

    public void CopyTo(SSHConnection[] array, int index) {
      IEnumerator e = GetEnumerator();
      while (e.MoveNext() && index < array.Length) {
        array.SetValue(WrapHelper(e.Current), index++);
      }
    }

    public IEnumerator<SSHConnection> GetEnumerator() {
      return new SSHConnectionEnumerator(m_List.GetEnumerator(), Wrap);
    }

    private static object Wrap(object o) {
      return (o is SSHConnection) ? o : new SSHConnection((SshSession2)o);
    }

    private static object Unwrap(object o) {
      return (o is SshSession2) ? o : ((SSHConnection)o).Unwrap();
    }

    private object WrapHelper(object o) {
      return (o == null) ? null : Wrap(o);
    }

    private object UnwrapHelper(object o) {
      return (o == null) ? null : Unwrap(o);
    }
	
    public int Count { get { return m_List.Count; } }
    public void Clear() {
      if (readOnly)
      throw new System.NotSupportedException("Operation prohibited: list is read-only.");
      m_List.Clear();
    }

    public bool IsReadOnly { get { return readOnly; } }

    IEnumerator IEnumerable.GetEnumerator() {
      return new EnumerableWrapper(m_List.GetEnumerator(), Wrap);
    }

  }

  /// <summary>
  /// Wraps each raw session on demand, and once disposed, every MoveNext or Current call throws
  /// NullReferenceException.
  /// </summary>
  public class SSHConnectionEnumerator : IEnumerator<SSHConnection> {
    private IEnumerator m_Enumerator;
    private ValueConverter Wrap;

    internal SSHConnectionEnumerator(IEnumerator enumerator, ValueConverter wrap) {
      m_Enumerator = enumerator;
      this.Wrap = wrap;
    }

    protected object WrapHelper(object o) {
      return (o == null) ? null : Wrap(o);
    }

    public SSHConnection Current {
      get { return (SSHConnection)WrapHelper(m_Enumerator.Current); }
    }

    object IEnumerator.Current {
      get { return WrapHelper(m_Enumerator.Current); }
    }

    public bool MoveNext() { return m_Enumerator.MoveNext(); }
    public void Reset() { m_Enumerator.Reset(); }
    public void Dispose() { m_Enumerator = null; }
  }
}

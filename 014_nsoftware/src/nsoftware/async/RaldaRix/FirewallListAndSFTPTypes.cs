/*
 * Gives internal storage objects public, strongly typed views. FirewallList, SFTPConnectionMap and
 * SFTPConnectionList keep FirewallSettings or CacheService objects in an untyped IList or
 * IDictionary. On each write, Unwrap takes the stored object out of its public wrapper. On each
 * read, Wrap builds a new Firewall or SFTPConnection around the stored object, and both pass
 * through an object that is already of the target type. The enumerator classes apply the same Wrap
 * step to each element through a ValueConverter delegate that the owning collection supplies.
 * SFTPConnection and SFTPFileAttributes forward each property to a CacheService or FileInfoRecord
 * and rethrow SshException as RaldaRixException.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Linq;
using nsoftware.async.RaldaRix;
using CertificateModel;
using FileTransfer;
namespace nsoftware.async.RaldaRix {
#region FirewallList

/// <summary>A list of strongly-typed Firewall objects.</summary>
public sealed class FirewallList : ICloneable, IList<Firewall>, IList
{
  /// <summary>
  /// The backing list is used as given, not copied, so every write through this wrapper changes the
  /// caller's list and is seen by anyone else holding it.
  /// </summary>
  private IList m_List;

  /// <summary>
  /// Blocks only mutations made through this wrapper: each mutating member checks the flag first
  /// and throws NotSupportedException before touching m_List.
  /// </summary>
  bool readOnly;

  /// <summary>
  /// Callers set the list and read-only state here; nothing outside the class can change either
  /// afterwards.
  /// </summary>
  internal FirewallList(IList list, bool readOnly) {
    this.m_List = list;
    this.readOnly = readOnly;
  }


  /// <summary>
  /// Stores the unwrapped FirewallSettings, not the Firewall, so the backing list holds one element
  /// type whichever overload added it; a null value is stored as null.
  /// </summary>
  public void Add(Firewall value) {
    if (readOnly) {
      throw new NotSupportedException("Operation prohibited: list is read-only.");
    }
    m_List.Add(UnwrapHelper(value));
  }

  /// <summary>
  /// Both the argument and the stored items are FirewallSettings, so matching uses the stored
  /// objects' Equals rather than Firewall wrapper identity.
  /// </summary>
  public bool Contains(Firewall value) {
    return m_List.Contains(UnwrapHelper(value));
  }

  public int IndexOf(Firewall value) {
    return m_List.IndexOf(UnwrapHelper(value));
  }

  public void Insert(int index, Firewall value) {
    if (readOnly) {
      throw new NotSupportedException("Operation prohibited: list is read-only.");
    }
    m_List.Insert(index, UnwrapHelper(value));
  }





  /// <summary>
  /// IList.Remove returns nothing, so the result comes from a Contains check made first. For
  /// example, removing a value that is absent returns false and leaves the list unchanged.
  /// </summary>
  public bool Remove(Firewall value) {
    if (readOnly) {
      throw new NotSupportedException("Operation prohibited: list is read-only.");
    }
    bool result = m_List.Contains(UnwrapHelper(value));
    m_List.Remove(UnwrapHelper(value));
    return result;
  }

  /// <summary>
  /// Copying stops as soon as index reaches array.Length, so a short array receives only the
  /// leading elements and no exception is raised for the rest.
  /// </summary>
  public void CopyTo(Firewall[] array, int index) {
    IEnumerator e = GetEnumerator();
    while ((e.MoveNext() == true) && (index < array.Length)) {
      // The enumerator already yields Firewall objects; Wrap returns those unchanged, so this call
      // does not wrap them a second time.
      array.SetValue(WrapHelper(e.Current), index++);
    }
  }

  /// <summary>
  /// Wrapping is lazy: each element becomes a Firewall only when the enumerator's Current is read.
  /// </summary>
  public IEnumerator<Firewall> GetEnumerator() {
    return new FirewallEnumerator(m_List.GetEnumerator(), new ValueConverter(Wrap));
  }

  #region IList Members

  /// <summary>
  /// Returns the position reported by the backing list's Add. Non-Firewall, non-FirewallSettings
  /// values fail the cast inside Unwrap.
  /// </summary>
  public int Add(object value) {
    if (readOnly) {
      throw new NotSupportedException("Operation prohibited: list is read-only.");
    }
    return m_List.Add(UnwrapHelper(value));
  }

  public bool Contains(object value) {
    return m_List.Contains(UnwrapHelper(value));
  }

  public int IndexOf(object value) {
    return m_List.IndexOf(UnwrapHelper(value));
  }

  public void Insert(int index, object value) {
    if (readOnly) {
      throw new NotSupportedException("Operation prohibited: list is read-only.");
    }
    m_List.Insert(index, UnwrapHelper(value));
  }

  /// <summary>
  /// The non-generic indexer hands out the same wrapped values as the typed indexer, typed as
  /// object.
  /// </summary>
  object IList.this[ int index ] {
    get {
      return WrapHelper(m_List[index]);
    }
    set {
      if (readOnly) {
        throw new NotSupportedException("Operation prohibited: list is read-only.");
      }
      m_List[index] = UnwrapHelper(value);
    }
  }


  public void Remove(object value) {
    if (readOnly) {
      throw new NotSupportedException("Operation prohibited: list is read-only.");
    }
    m_List.Remove(UnwrapHelper(value));
  }

  /// <summary>
  /// Reads the backing list directly and wraps each raw FirewallSettings. Like the typed overload,
  /// it stops at the end of the target array.
  /// </summary>
  public void CopyTo(Array array, int index) {
    IEnumerator e = m_List.GetEnumerator();
    while ((e.MoveNext() == true) && (index < array.Length)) {
      array.SetValue(WrapHelper(e.Current), index++);
    }
  }

  #endregion

  /// <summary>
  /// Each call on a stored FirewallSettings builds a new Firewall. Two reads of the same index
  /// therefore return different Firewall objects over the same stored item.
  /// </summary>
  private static Object Wrap(Object o) {
    if (o is Firewall) {
      return o;
    }
    return new Firewall((FirewallSettings) o);
  }

  /// <summary>
  /// Accepts either a FirewallSettings, returned as is, or a Firewall, whose Unwrap supplies the
  /// stored object. Any other type throws InvalidCastException.
  /// </summary>
  private static Object Unwrap(Object o) {
    if (o is FirewallSettings) {
      return o;
    }
    return ((Firewall) o).Unwrap();
  }

  /// <summary>
  /// Null stays null in both directions, so null entries round-trip without reaching the casts in
  /// Wrap or Unwrap.
  /// </summary>
  private Object WrapHelper(Object o) {
    if (o != null) {
      return Wrap(o);
    } else {
      return null;
    }
  }

  private Object UnwrapHelper(Object o) {
    if (o != null) {
      return Unwrap(o);
    } else {
      return null;
    }
  }


  #region ICollection Members

  /// <summary>
  /// Count and the members below forward directly to the backing list, so they reflect changes made
  /// to it from outside this wrapper.
  /// </summary>
  public int Count { get { return m_List.Count; } }


  int ICollection<Firewall>.Count {get{return Count;}}
  int ICollection.Count {get{return Count;}}

  public bool IsSynchronized {get{return m_List.IsSynchronized;}}

  public Object SyncRoot {get{return m_List.SyncRoot;}}

  /// <summary>
  /// Adds a clone of each Firewall from coll, so the two lists share no element objects. Each Add
  /// repeats the read-only check, so a read-only target throws on the first element.
  /// </summary>
  public void AddRange(FirewallList coll) {
    foreach (Firewall o in coll) {
      Add((Firewall)o.Clone());
    }
  }

  /// <summary>
  /// Clear is reached through the explicit IList and ICollection&lt;Firewall&gt; members too, so
  /// every path runs the read-only check.
  /// </summary>
  public void Clear() {
    if (readOnly) {
      throw new NotSupportedException("Operation prohibited: list is read-only.");
    }
    m_List.Clear();
  }

  void IList.Clear() {this.Clear();}
  void ICollection<Firewall>.Clear() {this.Clear();}

  public bool IsFixedSize {get{return m_List.IsFixedSize;}}


  /// <summary>
  /// Reports this wrapper's flag, not the backing list's IsReadOnly; the two can differ.
  /// </summary>
  public bool IsReadOnly {get {return readOnly;}}
  bool IList.IsReadOnly {get {return readOnly;}}
  bool ICollection<Firewall>.IsReadOnly {get {return readOnly;}}

  /// <summary>
  /// Removes by position without wrapping, since no element value is involved. The explicit
  /// interface versions below route here as well.
  /// </summary>
  public void RemoveAt(int index) {
    if (readOnly) {
      throw new NotSupportedException("Operation prohibited: list is read-only.");
    }
    m_List.RemoveAt(index);
  }
  void System.Collections.Generic.IList<Firewall>.RemoveAt(int index) {this.RemoveAt(index);}
  void IList.RemoveAt(int index) {this.RemoveAt(index);}

  public Firewall this[int index] {
    get {
      // The cast succeeds for stored FirewallSettings and for stored Firewall objects, because
      // Wrap passes the latter through.
      return (Firewall) WrapHelper(m_List[index]);
    }
    set {
      if (readOnly) {
        throw new NotSupportedException("Operation prohibited: list is read-only.");
      }
      m_List[index] = UnwrapHelper(value);
    }
  }

  #endregion

  #region IEnumerable Members

  /// <summary>
  /// Non-generic enumeration wraps elements through the same Wrap delegate as the typed enumerator.
  /// </summary>
  IEnumerator IEnumerable.GetEnumerator() {
    return new EnumerableWrapper(m_List.GetEnumerator(), new ValueConverter(Wrap));
  }

  #endregion

  #region ICloneable Members

  /// <summary>
  /// Each element's FirewallSettings is cloned, so the copy shares no settings objects with this
  /// list. The copy keeps this list's read-only flag.
  /// </summary>
  public Object Clone() {
      AlgorithmList tmp = new AlgorithmList();
      for (int i = 0; i < Count; i++)
          tmp.Add(this[i].Unwrap().Clone());
      return new FirewallList(tmp, readOnly);
  }

  #endregion
}
#endregion

#region FirewallEnumerator

/// <summary>An enumerator of Firewall objects.</summary>
public class FirewallEnumerator : IEnumerator<Firewall>
{
  /// <summary>
  /// The raw enumerator over the backing list; every member below forwards to it.
  /// </summary>
  private IEnumerator m_Enumerator;
  /// <summary>
  /// Delegate supplied by the owning collection that turns a stored object into a Firewall.
  /// </summary>
  private ValueConverter Wrap;

  internal FirewallEnumerator(IEnumerator enumerator, ValueConverter wrap) {
    this.m_Enumerator = enumerator;
    this.Wrap = wrap;
  }

  /// <summary>
  /// Keeps null elements null and does not call the delegate for them.
  /// </summary>
  protected object WrapHelper(object o) {
    if (o != null) {
      return Wrap(o);
    } else {
      return null;
    }
  }

  #region IEnumerator<Firewall> Members

  /// <summary>
  /// Wraps on every read, so reading Current twice for one position yields two Firewall objects.
  /// </summary>
  public Firewall Current { get {
    return (Firewall) WrapHelper(m_Enumerator.Current); }}

  #endregion

  #region IEnumerator Members

  object IEnumerator.Current { get {
    return WrapHelper(m_Enumerator.Current); }}

  public bool MoveNext() {
    return m_Enumerator.MoveNext();
  }

  public void Reset() {
    m_Enumerator.Reset();
  }

  #endregion

  #region IDisposable Members

  /// <summary>
  /// Only drops the reference to the inner enumerator; after this, calls have no enumerator to
  /// forward to.
  /// </summary>
  public void Dispose() {
    this.m_Enumerator = null;
  }

  #endregion
}
#endregion


/// <summary>
/// This is a thin view over a CacheService. Every accessor turns SshException into
/// RaldaRixException, so callers only need to catch the library's own exception type.
/// </summary>
public class SFTPConnection : ICloneable, IDisposable, IDescriptiveProperties {
  /// <summary>
  /// Every property reads and writes this CacheService, so changes made through one SFTPConnection
  /// are seen through any other wrapper of the same object.
  /// </summary>
  private CacheService obj;

  /// <summary>
  /// Internal constructor: only code in this assembly creates connections, usually through Wrap in
  /// the collection classes.
  /// </summary>
  internal SFTPConnection(CacheService obj) {
    this.obj = obj;
  }

  internal CacheService Unwrap() {
    return obj;
  }

  /// <summary>
  /// DefaultValueAttribute only tells designers and serializers which value counts as the default;
  /// it does not set the property.
  /// </summary>
  [System.ComponentModel.DefaultValueAttribute(false)]
  public bool Connected {
    get {
      try {
        return obj.IsConnected();
      } catch (SshException ex) {
        throw new RaldaRixException(ex);
      }
    }
  }

  [System.ComponentModel.DefaultValueAttribute("")]
  public string ConnectionId {
    get {
      try {
        return obj.GetConnectionId();
      } catch (SshException ex) {
        throw new RaldaRixException(ex);
      }
    }
  }

  [System.ComponentModel.DefaultValueAttribute("")]
  public string ErrorMessage {
    get {
      try {
        return obj.GetTag();
      } catch (SshException ex) {
        throw new RaldaRixException(ex);
      }
    }
    set {
      try {
        obj.SetTag(value != null ? (String)value.Clone() : null);
      } catch (SshException ex) {
        throw new RaldaRixException(ex);
      }
    }
  }

  /// <summary>
  /// The setter clones a non-null array, so later edits to the caller's array do not reach the
  /// stored payload. Null is passed through.
  /// </summary>
  public byte[] FileDataB {
    get {
      try {
        return obj.GetPayload();
      } catch (SshException ex) {
        throw new RaldaRixException(ex);
      }
    }
    set {
      try {
        obj.SetPayload(value != null ? (byte[])value.Clone() : null);
      } catch (SshException ex) {
        throw new RaldaRixException(ex);
      }
    }
  }

  /// <summary>
  /// Text view of the same payload as FileDataB, decoded and encoded with the charset that the
  /// CacheService reports at the moment of each access.
  /// </summary>
  public string FileData {
    get {
      try {
        return TextConverter.Decode(obj.GetPayload(), obj.GetCharset());
      } catch (SshException ex) {
        throw new RaldaRixException(ex);
      }
    }
    set {
      try {
        obj.SetPayload(TextConverter.Encode(value, obj.GetCharset()));
      } catch (SshException ex) {
        throw new RaldaRixException(ex);
      }
    }
  }

  /// <summary>
  /// Sets part of the payload from a caller's buffer. Offset and length go to SetPayloadRange as
  /// given, and any SshException it throws is rethrown as RaldaRixException.
  /// </summary>
  public void SetFileData(byte[] fileData, int offset, int length) {
    try {
      obj.SetPayloadRange(fileData, offset, length);
    } catch (SshException ex) {
      throw new RaldaRixException(ex);
    }
  }

  [System.ComponentModel.DefaultValueAttribute("")]
  public string LocalAddress {
    get {
      try {
        return obj.GetLocalAddress();
      } catch (SshException ex) {
        throw new RaldaRixException(ex);
      }
    }
  }

  [System.ComponentModel.DefaultValueAttribute(3)]
  public int ProtocolVersion {
    get {
      try {
        return obj.GetListStyle();
      } catch (SshException ex) {
        throw new RaldaRixException(ex);
      }
    }
  }

  [System.ComponentModel.DefaultValueAttribute("")]
  public string RemoteHost {
    get {
      try {
        return obj.GetRemoteHost();
      } catch (SshException ex) {
        throw new RaldaRixException(ex);
      }
    }
  }

  [System.ComponentModel.DefaultValueAttribute(0)]
  public int RemotePort {
    get {
      try {
        return obj.GetRemotePort();
      } catch (SshException ex) {
        throw new RaldaRixException(ex);
      }
    }
  }

  [System.ComponentModel.DefaultValueAttribute(0)]
  public int Timeout {
    get {
      try {
        return obj.GetTimeout();
      } catch (SshException ex) {
        throw new RaldaRixException(ex);
      }
    }
    set {
      try {
        obj.SetTimeout(value);
      } catch (SshException ex) {
        throw new RaldaRixException(ex);
      }
    }
  }

  /// <summary>
  /// Disposes the CacheService and then drops it. A second call finds obj null and does nothing,
  /// but any property read after that has no object to forward to.
  /// </summary>
  public void Dispose() {
    if (obj != null) {
      ((IDisposable) obj).Dispose();
    }
    obj = null;
  }

  /// <summary>
  /// Clones the CacheService, so the new connection does not share its state with this one.
  /// </summary>
  public Object Clone() {
    return new SFTPConnection((CacheService) obj.Clone());
  }

  [System.ComponentModel.EditorBrowsableAttribute
    (System.ComponentModel.EditorBrowsableState.Never)]
  public string[] GetDescriptiveProps() {
    // Forwards only when the wrapped object implements IDescriptiveProperties; otherwise returns
    // an empty array.
    if (obj is IDescriptiveProperties) {
      return ((IDescriptiveProperties) obj).GetDescriptiveProps();
    } else {
      return new string[0];
    }
  }

  [System.ComponentModel.EditorBrowsableAttribute
    (System.ComponentModel.EditorBrowsableState.Never)]
  public bool GetShouldSerialize() {
    // False when the wrapped object does not implement IDescriptiveProperties.
    return (obj is IDescriptiveProperties && ((IDescriptiveProperties) obj).GetShouldSerialize());
  }
}


#region SFTPConnectionMap

/// <summary>A map of string to strongly-typed SFTPConnection objects.</summary>
public sealed class SFTPConnectionMap : ICloneable, IDictionary<object, SFTPConnection>
{
  /// <summary>
  /// Backing dictionary, supplied by the caller and not copied. Values are normally stored
  /// unwrapped as CacheService, though Clone stores SFTPConnection objects, which Wrap passes
  /// through.
  /// </summary>
  private IDictionary map;

  public void Add(object key, SFTPConnection value) {
    // Keys go to the backing dictionary unchanged. Duplicate-key behavior is whatever that
    // dictionary's Add does.
    map.Add(key, UnwrapHelper(value));
  }

  public void Add(KeyValuePair<object, SFTPConnection> item) {
    Add(item.Key, item.Value);
  }

  public bool ContainsKey(object key) {
    return map.Contains(key);
  }

  public bool Contains(KeyValuePair<object, SFTPConnection> item) {
    return map.Contains(item.Key);
  }


  /// <summary>
  /// Builds a new KeyCollectionWrapper over map.Keys on every read.
  /// </summary>
  public ICollection<object> Keys {
    get {
      return new KeyCollectionWrapper(map.Keys, true);
    }
  }

  /// <summary>
  /// IDictionary.Remove returns nothing, so the result comes from a ContainsKey check made before
  /// removing.
  /// </summary>
  public bool Remove(object key) {
    bool result = ContainsKey(key);
    map.Remove(key);
    return result;
  }

  /// <summary>
  /// The indexer is read whether or not the key exists. The out value is what the backing
  /// dictionary returns for that key, wrapped, or null.
  /// </summary>
  public bool TryGetValue(object key, out SFTPConnection value) {
    bool result = ContainsKey(key);
    value = this[key];
    return result;
  }

  /// <summary>
  /// Enumerates through the generic enumerator, so each element copied is a KeyValuePair holding a
  /// wrapped SFTPConnection.
  /// </summary>
  public void CopyTo(KeyValuePair<object, SFTPConnection>[] array, int index) {
    foreach (KeyValuePair<object, SFTPConnection> e in ((IDictionary<object, SFTPConnection>)this)) {
      array.SetValue((Object) e, index++);
    }
  }

  public bool Remove(KeyValuePair<object, SFTPConnection> item) {
    bool result = ContainsKey(item.Key);
    map.Remove(item.Key);
    return result;
  }

  /// <summary>
  /// Typed enumeration yields KeyValuePair entries whose values are wrapped one at a time as they
  /// are read.
  /// </summary>
  IEnumerator<KeyValuePair<object, SFTPConnection>> IEnumerable<KeyValuePair<object, SFTPConnection>>.GetEnumerator() {
    return new SFTPConnectionMapEnumerator(map.GetEnumerator(), new ValueConverter(Wrap));
  }
  /// <summary>
  /// SFTPConnectionList copies map.Values into a new ArrayList, so this collection is a read-only
  /// snapshot and later map changes do not appear in it.
  /// </summary>
  public ICollection<SFTPConnection> Values {
    get {
      return new SFTPConnectionList(map.Values, true);
    }
  }

  /// <summary>
  /// The public non-generic enumerator goes through MapEnumeratorWrapper with the same Wrap
  /// delegate.
  /// </summary>
  public IEnumerator GetEnumerator() {
    return new MapEnumeratorWrapper(map.GetEnumerator(), new ValueConverter(Wrap));
  }

  internal SFTPConnectionMap(IDictionary map) {
    this.map = map;
  }

  /// <summary>
  /// Each read of a stored CacheService yields a new SFTPConnection around it; a stored
  /// SFTPConnection is returned as is.
  /// </summary>
  private static Object Wrap(Object o) {
    if (o is SFTPConnection) {
      return o;
    }
    return new SFTPConnection((CacheService) o);
  }

  private static Object Unwrap(Object o) {
    if (o is CacheService) {
      return o;
    }
    return ((SFTPConnection) o).Unwrap();
  }

  private Object WrapHelper(Object o) {
    if (o != null) {
      return Wrap(o);
    } else {
      return null;
    }
  }

  private Object UnwrapHelper(Object o) {
    if (o != null) {
      return Unwrap(o);
    } else {
      return null;
    }
  }

  /// <summary>
  /// Clears the backing dictionary directly, so other holders of that dictionary see it empty as
  /// well.
  /// </summary>
  public void Clear() {
    map.Clear();
  }
  public bool IsReadOnly {get {return map.IsReadOnly;}}
  /// <summary>
  /// Reads wrap the stored value; writes store the unwrapped CacheService, or null for a null
  /// value.
  /// </summary>
  public SFTPConnection this[ object key ] {
    get {
      return (SFTPConnection) WrapHelper(map[key]);
    }
    set {
      map[key] = UnwrapHelper(value);
    }
  }

  public int Count { get { return map.Count; } }

  /// <summary>
  /// Builds an independent map: each value is cloned through SFTPConnection.Clone, which clones the
  /// CacheService, while keys are shared.
  /// </summary>
  public Object Clone() {
    System.Collections.Hashtable tmp = new System.Collections.Hashtable();
    foreach (object obj in Keys) {
        // Stores the cloned SFTPConnection itself rather than its CacheService. Later reads still
        // work because Wrap returns SFTPConnection objects unchanged.
        tmp.Add(obj, this[obj].Clone());
    }
    return new SFTPConnectionMap(tmp);
  }
}
#endregion

#region SFTPConnectionList

/// <summary>A list of strongly-typed SFTPConnection objects.</summary>
public sealed class SFTPConnectionList : ICollection<SFTPConnection>
{
  private IList m_List;

  bool readOnly;

  /// <summary>
  /// The list argument is typed ICollection so that dictionary value collections can be passed in.
  /// </summary>
  internal SFTPConnectionList(ICollection list, bool readOnly) {
    // Copies the elements into a new ArrayList, so later changes to the source collection are not
    // seen here.
    this.m_List = new ArrayList(list);
    this.readOnly = readOnly;
  }



  public void Add(SFTPConnection value) {
    if (readOnly) {
      throw new NotSupportedException("Operation prohibited: list is read-only.");
    }
    m_List.Add(UnwrapHelper(value));
  }

  public bool Contains(SFTPConnection value) {
    return m_List.Contains(UnwrapHelper(value));
  }

  /// <summary>
  /// Contains is checked first so the result can report whether a match existed; IList.Remove
  /// returns nothing.
  /// </summary>
  public bool Remove(SFTPConnection value) {
    if (readOnly) {
      throw new NotSupportedException("Operation prohibited: list is read-only.");
    }
    bool result = m_List.Contains(UnwrapHelper(value));
    m_List.Remove(UnwrapHelper(value));
    return result;
  }

  public void CopyTo(SFTPConnection[] array, int index) {
    IEnumerator e = GetEnumerator();
    while ((e.MoveNext() == true) && (index < array.Length)) {
      array.SetValue(WrapHelper(e.Current), index++);
    }
  }

  /// <summary>
  /// The cast to IEnumerable picks the backing list's own enumerator, whose raw CacheService items
  /// are wrapped one at a time.
  /// </summary>
  public IEnumerator<SFTPConnection> GetEnumerator() {
    return new SFTPConnectionEnumerator(((IEnumerable)m_List).GetEnumerator(), new ValueConverter(Wrap));
  }

  private static Object Wrap(Object o) {
    if (o is SFTPConnection) {
      return o;
    }
    return new SFTPConnection((CacheService) o);
  }

  private static Object Unwrap(Object o) {
    if (o is CacheService) {
      return o;
    }
    return ((SFTPConnection) o).Unwrap();
  }

  private Object WrapHelper(Object o) {
    if (o != null) {
      return Wrap(o);
    } else {
      return null;
    }
  }

  private Object UnwrapHelper(Object o) {
    if (o != null) {
      return Unwrap(o);
    } else {
      return null;
    }
  }


  public int Count { get { return m_List.Count; } }

  public void Clear() {
    if (readOnly) {
      throw new NotSupportedException("Operation prohibited: list is read-only.");
    }
    m_List.Clear();
  }

  /// <summary>
  /// Reports the flag given at construction; Values passes true, so that snapshot rejects Add,
  /// Remove and Clear.
  /// </summary>
  public bool IsReadOnly {get {return readOnly;}}

  #region IEnumerable Members

  IEnumerator IEnumerable.GetEnumerator() {
    return new EnumerableWrapper(m_List.GetEnumerator(), new ValueConverter(Wrap));
  }

  #endregion
}
#endregion

#region SFTPConnectionEnumerator

/// <summary>An enumerator of SFTPConnection objects.</summary>
public class SFTPConnectionEnumerator : IEnumerator<SFTPConnection>
{
  /// <summary>
  /// Raw enumerator over stored CacheService or SFTPConnection items; Wrap turns each into an
  /// SFTPConnection when Current is read.
  /// </summary>
  private IEnumerator m_Enumerator;
  private ValueConverter Wrap;

  internal SFTPConnectionEnumerator(IEnumerator enumerator, ValueConverter wrap) {
    this.m_Enumerator = enumerator;
    this.Wrap = wrap;
  }

  protected object WrapHelper(object o) {
    if (o != null) {
      return Wrap(o);
    } else {
      return null;
    }
  }

  #region IEnumerator<SFTPConnection> Members

  public SFTPConnection Current { get {
    return (SFTPConnection) WrapHelper(m_Enumerator.Current); }}

  #endregion

  #region IEnumerator Members

  object IEnumerator.Current { get {
    return WrapHelper(m_Enumerator.Current); }}

  public bool MoveNext() {
    return m_Enumerator.MoveNext();
  }

  public void Reset() {
    m_Enumerator.Reset();
  }

  #endregion

  #region IDisposable Members

  public void Dispose() {
    this.m_Enumerator = null;
  }

  #endregion
}
#endregion

#region SFTPConnectionMapEnumerator

/// <summary>An enumerator of SFTPConnection objects.</summary>
public class SFTPConnectionMapEnumerator : IEnumerator<KeyValuePair<object, SFTPConnection>>
{
  private IEnumerator m_Enumerator;
  private ValueConverter Wrap;

  internal SFTPConnectionMapEnumerator(IEnumerator enumerator, ValueConverter wrap) {
    this.m_Enumerator = enumerator;
    this.Wrap = wrap;
  }

  protected object WrapHelper(object o) {
    if (o != null) {
      return Wrap(o);
    } else {
      return null;
    }
  }

  #region IEnumerator<KeyValuePair<object, SFTPConnection>> Members

  /// <summary>
  /// Expects the inner enumerator to yield DictionaryEntry items. The key passes through unchanged
  /// and only the value is wrapped.
  /// </summary>
  public KeyValuePair<object, SFTPConnection> Current { get {
    DictionaryEntry entry = (DictionaryEntry)m_Enumerator.Current;
    return new KeyValuePair<object, SFTPConnection>(entry.Key, (SFTPConnection) WrapHelper(entry.Value)); }}

  #endregion

  #region IEnumerator Members

  /// <summary>
  /// The non-generic Current returns only the wrapped value, without the key.
  /// </summary>
  object IEnumerator.Current { get {
    DictionaryEntry entry = (DictionaryEntry)m_Enumerator.Current;
    return WrapHelper(entry.Value); }}

  public bool MoveNext() {
    return m_Enumerator.MoveNext();
  }

  public void Reset() {
    m_Enumerator.Reset();
  }

  #endregion

  #region IDisposable Members

  /// <summary>
  /// Only drops the inner enumerator; the dictionary being enumerated is left as it was.
  /// </summary>
  public void Dispose() {
    this.m_Enumerator = null;
  }

  #endregion
}
#endregion


/// <summary>
/// This is a view over a FileInfoRecord. Each accessor converts SshException to
/// RaldaRixException, and string setters store copies.
/// </summary>
public class SFTPFileAttributes : ICloneable, IDisposable, IDescriptiveProperties {
  /// <summary>
  /// Every property reads and writes this FileInfoRecord, so several wrappers of the same record
  /// see each other's changes.
  /// </summary>
  private FileInfoRecord obj;

  internal SFTPFileAttributes(FileInfoRecord obj) {
    this.obj = obj;
  }

  /// <summary>
  /// Lets the collection classes and other internal code get at the record behind this view.
  /// </summary>
  internal FileInfoRecord Unwrap() {
    return obj;
  }

  /// <summary>
  ///  The Access time for the file attributes.
  /// </summary>
  [System.ComponentModel.DefaultValueAttribute(0)]
  public long AccessTime {
    get {
      try {
        return obj.GetModifiedTime();
      } catch (SshException ex) {
        throw new RaldaRixException(ex);
      }
    }
    set {
      try {
        obj.SetModifiedTime(value);
      } catch (SshException ex) {
        throw new RaldaRixException(ex);
      }
    }
  }

  [System.ComponentModel.DefaultValueAttribute(0)]
  public int AccessTimeNanos {
    get {
      try {
        return obj.GetOwnerId();
      } catch (SshException ex) {
        throw new RaldaRixException(ex);
      }
    }
    set {
      try {
        obj.SetOwnerId(value);
      } catch (SshException ex) {
        throw new RaldaRixException(ex);
      }
    }
  }

  /// <summary>
  ///  The ACL text for this SFTPFileAttributes object.
  /// </summary>
  [System.ComponentModel.DefaultValueAttribute("")]
  public string ACL {
    get {
      try {
        return obj.GetLinkTarget();
      } catch (SshException ex) {
        throw new RaldaRixException(ex);
      }
    }
    set {
      try {
        obj.SetLinkTarget(value != null ? (String)value.Clone() : null);
      } catch (SshException ex) {
        throw new RaldaRixException(ex);
      }
    }
  }

  [System.ComponentModel.DefaultValueAttribute(0)]
  public long AllocationSize {
    get {
      try {
        return obj.GetDataOffset();
      } catch (SshException ex) {
        throw new RaldaRixException(ex);
      }
    }
  }

  [System.ComponentModel.DefaultValueAttribute(0)]
  public int AttributeBits {
    get {
      try {
        return obj.GetMajorVersion();
      } catch (SshException ex) {
        throw new RaldaRixException(ex);
      }
    }
  }

  [System.ComponentModel.DefaultValueAttribute(0)]
  public int AttributeBitsValid {
    get {
      try {
        return obj.GetMinorVersion();
      } catch (SshException ex) {
        throw new RaldaRixException(ex);
      }
    }
  }

  /// <summary>
  ///  The Creation time for the file attributes.
  /// </summary>
  [System.ComponentModel.DefaultValueAttribute(0)]
  public long CreationTime {
    get {
      try {
        return obj.GetAccessTime();
      } catch (SshException ex) {
        throw new RaldaRixException(ex);
      }
    }
    set {
      try {
        obj.SetAccessTime(value);
      } catch (SshException ex) {
        throw new RaldaRixException(ex);
      }
    }
  }

  [System.ComponentModel.DefaultValueAttribute(0)]
  public int CreationTimeNanos {
    get {
      try {
        return obj.GetGroupId();
      } catch (SshException ex) {
        throw new RaldaRixException(ex);
      }
    }
    set {
      try {
        obj.SetGroupId(value);
      } catch (SshException ex) {
        throw new RaldaRixException(ex);
      }
    }
  }

  /// <summary>
  ///  The File Type for the file attributes.
  /// </summary>
  [System.ComponentModel.DefaultValueAttribute(SFTPFileTypes.stFile)]
  public SFTPFileTypes FileType {
    get {
      try {
        return (SFTPFileTypes) obj.GetRevision();
      } catch (SshException ex) {
        throw new RaldaRixException(ex);
      }
    }
  }

  [System.ComponentModel.DefaultValueAttribute(0)]
  public int Flags {
    get {
      try {
        return obj.GetFields();
      } catch (SshException ex) {
        throw new RaldaRixException(ex);
      }
    }
    set {
      try {
        obj.SetFields(value);
      } catch (SshException ex) {
        throw new RaldaRixException(ex);
      }
    }
  }
  
  /// <summary>
  ///  The group IDfor this SFTPFileAttributes object.
  /// </summary>
  [System.ComponentModel.DefaultValueAttribute("")]
  public string GroupId {
    get {
      try {
        return obj.GetGroupName();
      } catch (SshException ex) {
        throw new RaldaRixException(ex);
      }
    }
    set {
      try {
        obj.SetGroupName(value != null ? (String)value.Clone() : null);
      } catch (SshException ex) {
        throw new RaldaRixException(ex);
      }
    }
  }

  [System.ComponentModel.DefaultValueAttribute(false)]
  public bool IsDir {
    get {
      try {
        return obj.GetIsDirectory();
      } catch (SshException ex) {
        throw new RaldaRixException(ex);
      }
    }
  }

  [System.ComponentModel.DefaultValueAttribute(false)]
  public bool IsSymlink {
    get {
      try {
        return obj.GetIsSymlink();
      } catch (SshException ex) {
        throw new RaldaRixException(ex);
      }
    }
  }

  [System.ComponentModel.DefaultValueAttribute(0)]
  public int LinkCount {
    get {
      try {
        return obj.GetExtraFlags();
      } catch (SshException ex) {
        throw new RaldaRixException(ex);
      }
    }
  }

  /// <summary>
  ///  The MIME type for this SFTPFileAttributes object.
  /// </summary>
  [System.ComponentModel.DefaultValueAttribute("")]
  public string MIMEType {
    get {
      try {
        return obj.GetUserName();
      } catch (SshException ex) {
        throw new RaldaRixException(ex);
      }
    }
    set {
      try {
        obj.SetUserName(value != null ? (String)value.Clone() : null);
      } catch (SshException ex) {
        throw new RaldaRixException(ex);
      }
    }
  }

  /// <summary>
  ///  The Modified time for the file attributes.
  /// </summary>
  [System.ComponentModel.DefaultValueAttribute(0)]
  public long ModifiedTime {
    get {
      try {
        return obj.GetChangeTime();
      } catch (SshException ex) {
        throw new RaldaRixException(ex);
      }
    }
    set {
      try {
        obj.SetChangeTime(value);
      } catch (SshException ex) {
        throw new RaldaRixException(ex);
      }
    }
  }

  [System.ComponentModel.DefaultValueAttribute(0)]
  public int ModifiedTimeNanos {
    get {
      try {
        return obj.GetDeviceId();
      } catch (SshException ex) {
        throw new RaldaRixException(ex);
      }
    }
    set {
      try {
        obj.SetDeviceId(value);
      } catch (SshException ex) {
        throw new RaldaRixException(ex);
      }
    }
  }

  /// <summary>
  ///  The owner ID for this SFTPFileAttributes object.
  /// </summary>
  [System.ComponentModel.DefaultValueAttribute("")]
  public string OwnerId {
    get {
      try {
        return obj.GetOwnerName();
      } catch (SshException ex) {
        throw new RaldaRixException(ex);
      }
    }
    set {
      try {
        obj.SetOwnerName(value != null ? (String)value.Clone() : null);
      } catch (SshException ex) {
        throw new RaldaRixException(ex);
      }
    }
  }

  [System.ComponentModel.DefaultValueAttribute(0)]
  public int Permissions {
    get {
      try {
        // Permissions is the mode as an integer, while PermissionsOctal below reads and writes the
        // same mode as an octal string through the record's own conversion.
        return obj.GetMode();
      } catch (SshException ex) {
        throw new RaldaRixException(ex);
      }
    }
    set {
      try {
        obj.SetMode(value);
      } catch (SshException ex) {
        throw new RaldaRixException(ex);
      }
    }
  }

  [System.ComponentModel.DefaultValueAttribute("")]
  public string PermissionsOctal {
    get {
      try {
        return obj.GetModeOctal();
      } catch (SshException ex) {
        throw new RaldaRixException(ex);
      }
    }
    set {
      try {
        obj.SetModeOctal(value != null ? (String)value.Clone() : null);
      } catch (SshException ex) {
        throw new RaldaRixException(ex);
      }
    }
  }

  [System.ComponentModel.DefaultValueAttribute(0)]
  public long Size {
    get {
      try {
        return obj.GetFileSize();
      } catch (SshException ex) {
        throw new RaldaRixException(ex);
      }
    }
  }

  [System.ComponentModel.DefaultValueAttribute(0)]
  public int TextHint {
    get {
      try {
        return obj.GetMethod();
      } catch (SshException ex) {
        throw new RaldaRixException(ex);
      }
    }
  }

  /// <summary>
  ///  The untranslated name for this SFTPFileAttributes object.
  /// </summary>
  [System.ComponentModel.DefaultValueAttribute("")]
  public string UntranslatedName {
    get {
      try {
        return obj.GetComment();
      } catch (SshException ex) {
        throw new RaldaRixException(ex);
      }
    }
  }

  /// <summary>
  /// Unlike SFTPConnection.Dispose, this checks for IDisposable first, so a record that does not
  /// implement it is only dropped. A repeated call does nothing.
  /// </summary>
  public void Dispose() {
    if (obj != null && obj is IDisposable) {
      ((IDisposable) obj).Dispose();
    }
    obj = null;
  }

  /// <summary>
  /// Clones the FileInfoRecord, so edits to the copy's attributes do not change this object's
  /// record.
  /// </summary>
  public Object Clone() {
    return new SFTPFileAttributes((FileInfoRecord) obj.Clone());
  }

  [System.ComponentModel.EditorBrowsableAttribute
    (System.ComponentModel.EditorBrowsableState.Never)]
  public string[] GetDescriptiveProps() {
    // Returns the record's descriptive property names, or an empty array when the record does not
    // implement IDescriptiveProperties.
    if (obj is IDescriptiveProperties) {
      return ((IDescriptiveProperties) obj).GetDescriptiveProps();
    } else {
      return new string[0];
    }
  }

  [System.ComponentModel.EditorBrowsableAttribute
    (System.ComponentModel.EditorBrowsableState.Never)]
  public bool GetShouldSerialize() {
    // Forwards to the record only when it implements IDescriptiveProperties and returns false
    // otherwise.
    return (obj is IDescriptiveProperties && ((IDescriptiveProperties) obj).GetShouldSerialize());
  }
}


}

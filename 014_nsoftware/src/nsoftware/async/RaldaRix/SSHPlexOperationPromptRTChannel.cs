/*
 * Exposes engine objects for multiplexed operations, keyboard prompts and realtime channels as
 * public wrapper types, along with typed maps, lists and enumerators over them. Each wrapper holds
 * one engine object, forwards its properties to it and turns FileTransfer.SshException into
 * RaldaRixException. The collections keep engine objects (or, after a map Clone, wrapper objects)
 * in a non-generic store. They unwrap values on the way in and wrap them on the way out, so each
 * read of a raw entry builds a fresh wrapper around the same engine object. Enumerators receive
 * the owning collection's static Wrap function as a ValueConverter and apply it per element when
 * Current is read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;

namespace nsoftware.@async.RaldaRix {



/// <summary>
/// Adapts a non-generic dictionary enumerator to typed key/value pairs. Values pass through the
/// supplied Wrap delegate only when Current is read, so each read of Current converts again.
/// </summary>
public class SSHConnectionMapEnumerator: IEnumerator<KeyValuePair<object, SSHConnection>>
{
	IEnumerator m_Enumerator;
	FileTransfer.ValueConverter Wrap;
internal SSHConnectionMapEnumerator( IEnumerator enumerator,  FileTransfer.ValueConverter wrap ) {m_Enumerator = enumerator; Wrap = wrap;}
/// <summary>
/// Null values stay null so the Wrap delegate never receives null.
/// </summary>
protected object WrapHelper(object o) { return o == null ? null : this.Wrap(o); }

/// <summary>
/// Expects the inner enumerator to yield DictionaryEntry items, as IDictionary enumerators do; any
/// other item type throws InvalidCastException here.
/// </summary>
public KeyValuePair<object, SSHConnection> Current { get {  DictionaryEntry e = (DictionaryEntry)m_Enumerator.Current; return new KeyValuePair<object,SSHConnection>(e.Key, (SSHConnection)WrapHelper( e.Value )); } }
/// <summary>
/// The non-generic view returns only the wrapped value; the key is not included.
/// </summary>
object IEnumerator.Current { get {  DictionaryEntry e = (DictionaryEntry)m_Enumerator.Current; return WrapHelper( e.Value ); } }
public bool MoveNext() {return  m_Enumerator.MoveNext(); }
public void Reset() { m_Enumerator.Reset(); }
/// <summary>
/// Only drops the reference; a later MoveNext, Reset or Current call throws NullReferenceException.
/// </summary>
public void Dispose() { m_Enumerator = null; }


}


/// <summary>
/// Read-only wrapper around one engine Fragment. The map and list classes create one on each read
/// and take the Fragment back out through Unwrap when storing.
/// </summary>
public class SSHPlexOperation : ICloneable, IDisposable, FileTransfer.IDescriptiveProperties {
private FileTransfer.Fragment obj;
internal SSHPlexOperation( FileTransfer.Fragment obj) { this.obj = obj; }
internal FileTransfer.Fragment Unwrap() { return obj; }

[DefaultValue("")]
public string OperationId {
  get {
    // Engine errors are rethrown as RaldaRixException so callers only ever see the public
    // exception type.
    try { return obj.GetText(); }
    catch(FileTransfer.SshException e) { throw new RaldaRixException(e); }
  }
}
/// <summary>
/// Disposes the engine object only if it implements IDisposable, then drops it. Afterwards getters
/// and Clone hit a null obj and throw NullReferenceException, which the SshException handlers do
/// not catch.
/// </summary>
public void Dispose() {
  if (obj != null && obj is IDisposable) ((IDisposable)(object)obj).Dispose();
  obj = null;
}

/// <summary>
/// The new wrapper holds a clone of the Fragment, not this wrapper's reference.
/// </summary>
public object Clone() { return new SSHPlexOperation((FileTransfer.Fragment)obj.Clone()); }

     /// <summary>
     /// Forwards to the engine object when it supports descriptive properties; otherwise returns an
     /// empty array rather than null.
     /// </summary>
     [EditorBrowsable(EditorBrowsableState.Never)]
     public String[] GetDescriptiveProps() {if (obj is FileTransfer.IDescriptiveProperties) return ((FileTransfer.IDescriptiveProperties)obj).GetDescriptiveProps(); return new String[0];}

/// <summary>
/// Returns false when the engine object does not implement IDescriptiveProperties.
/// </summary>
[EditorBrowsable(EditorBrowsableState.Never)]
public bool GetShouldSerialize() { return (obj is FileTransfer.IDescriptiveProperties && ((FileTransfer.IDescriptiveProperties)obj).GetShouldSerialize()) ; }

}


/// <summary>
/// Typed dictionary view over a non-generic IDictionary. Writes go through UnwrapHelper and reads
/// through WrapHelper, and the store is held by reference, so changes made to it elsewhere show up
/// here.
/// </summary>
public sealed class SSHPlexOperationMap : ICloneable, IDictionary<Object, SSHPlexOperation> {

  /// <summary>
  /// Backing store: supplied by the internal constructor, or a fresh Hashtable built by Clone.
  /// </summary>
  private IDictionary map;



  /// <summary>
  /// Unwraps to the Fragment before storing; a duplicate key follows the backing dictionary's Add
  /// rules, which for Hashtable means ArgumentException.
  /// </summary>
  public void Add(Object key, SSHPlexOperation value) { map.Add( key, UnwrapHelper( value ) ); }
  public void Add(KeyValuePair<Object, SSHPlexOperation> item) { this.Add(item.Key, item.Value); }
  public bool ContainsKey(Object key) { return map.Contains( key ); }
  /// <summary>
  /// Matches on the key alone; the value in item is not compared.
  /// </summary>
  public bool Contains(KeyValuePair<Object, SSHPlexOperation> item) { return map.Contains(item.Key); }
  public ICollection<Object> Keys { get { return new FileTransfer.KeyCollectionWrapper( map.Keys, true ); } }
  /// <summary>
  /// Returns whether the key existed before removal; IDictionary.Remove on a missing key does
  /// nothing.
  /// </summary>
  public bool Remove(Object key) { bool reval = this.ContainsKey(key); map.Remove( key ); return reval;}
  /// <summary>
  /// Reads this[key] even when the key is absent. With a Hashtable store that read yields null,
  /// which WrapHelper passes through, so value is null and the result is false.
  /// </summary>
  public bool TryGetValue(Object key, out SSHPlexOperation value) { bool reval = this.ContainsKey(key); value = this[key]; return reval; }

  /// <summary>
  /// Fills array from index onward, one slot per entry, through array.SetValue, which throws once
  /// index passes the end.
  /// </summary>
  public void CopyTo(KeyValuePair<Object, SSHPlexOperation>[] array, int index) {
    foreach (KeyValuePair<Object, SSHPlexOperation> o in this)
      array.SetValue(o, index++);
  }
  public bool Remove(KeyValuePair<Object, SSHPlexOperation> item) {
    bool reval = this.ContainsKey(item.Key); map.Remove(item.Key); return reval;
  }
  /// <summary>
  /// Typed enumeration path: entries stay raw until Current wraps them.
  /// </summary>
  IEnumerator<KeyValuePair<object, SSHPlexOperation>> IEnumerable<KeyValuePair<object, SSHPlexOperation>>.GetEnumerator(){
    return new SSHPlexOperationMapEnumerator( map.GetEnumerator () , Wrap);
  }
  /// <summary>
  /// Copies the current values into a new read-only list, so later map changes are not reflected
  /// and writes through it throw NotSupportedException.
  /// </summary>
  public ICollection<SSHPlexOperation> Values { get { return new SSHPlexOperationList( map.Values, true ); } }
  public IEnumerator GetEnumerator() { return new FileTransfer.MapEnumeratorWrapper( map.GetEnumerator() , Wrap); }

  /// <summary>
  /// Returns existing wrappers unchanged, which Clone relies on because its Hashtable holds
  /// wrappers rather than Fragments. Any other non-Fragment value throws InvalidCastException.
  /// </summary>
  static object Wrap( object o ) { return o is SSHPlexOperation ? o : new SSHPlexOperation( (FileTransfer.Fragment)o ); }
  /// <summary>
  /// The reverse step: Fragments pass through and wrappers yield their inner Fragment, so callers
  /// may store either form.
  /// </summary>
  static object Unwrap( object o ) { return o is FileTransfer.Fragment ? o : ((SSHPlexOperation)o).Unwrap(); }
  object WrapHelper(object o) { return o == null ? null : Wrap(o); }
  object UnwrapHelper(object o) { return o == null ? null : Unwrap(o); }
  internal SSHPlexOperationMap(IDictionary map) {
    this.map = map;
  }
  public void Clear() { map.Clear(); }
  public bool IsReadOnly { get {  return map.IsReadOnly; }  }
  /// <summary>
  /// Each get builds a new SSHPlexOperation around the stored Fragment, so two reads of one key
  /// give distinct wrappers sharing one Fragment. Disposing either disposes that shared Fragment if
  /// it is IDisposable.
  /// </summary>
  public SSHPlexOperation this[object key] { get {  return (SSHPlexOperation)WrapHelper( map[key] ); }  set { map[key] = UnwrapHelper( value ); }  }
  public int Count { get {  return map.Count; }  }
  /// <summary>
  /// Deep copy: each value is cloned through its wrapper, which clones the Fragment. The copy is
  /// backed by a new Hashtable, so it is writable whatever this map's IsReadOnly reports.
  /// </summary>
  public object Clone() {
    Hashtable hashtable = new Hashtable();
    IEnumerator ie = Keys.GetEnumerator();
    while (ie.MoveNext()) {
      Object key = ie.Current;
      // Stores the cloned wrapper itself, not its Fragment; Wrap returns it as is on later reads.
      hashtable.Add( key, this[key].Clone() );
    }
    return new SSHPlexOperationMap( hashtable );
  }
}


/// <summary>
/// Typed collection over a private ArrayList copy of the given values; when readOnly is set, Add,
/// Remove and Clear throw NotSupportedException.
/// </summary>
public sealed class SSHPlexOperationList : ICollection<SSHPlexOperation> {
  IList m_List;
  bool readOnly = false;
  internal SSHPlexOperationList(ICollection list, bool readOnly) {

    // The ArrayList constructor copies the source, so later changes on either side are not seen by
    // the other.
    m_List = new ArrayList(list);

    this.readOnly = readOnly;
  }

  public void Add(SSHPlexOperation value) {
    if (readOnly)
      throw new NotSupportedException("Operation prohibited: list is read-only.");
      m_List.Add( UnwrapHelper( value ) );

  }

  /// <summary>
  /// Unwraps first so that a fresh wrapper around a stored Fragment is still found; the comparison
  /// is then ArrayList's Equals check on Fragments.
  /// </summary>
  public bool Contains(SSHPlexOperation value) { return m_List.Contains( UnwrapHelper( value ) ); }
 
  public bool Remove(SSHPlexOperation value) {
    if (readOnly)
      throw new NotSupportedException("Operation prohibited: list is read-only.");
    // The result is computed before removal; ArrayList.Remove drops only the first match and does
    // nothing if there is none.
    bool reval = m_List.Contains( UnwrapHelper( value ) );
    m_List.Remove( UnwrapHelper( value ) );
    return reval;
  }
  /// <summary>
  /// Copies until the source ends or the array is full, stopping silently at array.Length. Items
  /// from GetEnumerator are already wrappers, and Wrap returns them as is.
  /// </summary>
  public void CopyTo(SSHPlexOperation[] array, int index) {
    IEnumerator ie = this.GetEnumerator();
    while (ie.MoveNext() && index < array.Length)
      array.SetValue(WrapHelper(ie.Current), index++);
  }
  public IEnumerator<SSHPlexOperation> GetEnumerator() { return new SSHPlexOperationEnumerator( m_List.GetEnumerator(), Wrap); }
  /// <summary>
  /// The same conversion pair as the map's, passed to the enumerators as their ValueConverter.
  /// </summary>
  static object Wrap( object o ) { return o is SSHPlexOperation ? o : new SSHPlexOperation( (FileTransfer.Fragment)o ); }
  static object Unwrap( object o ) { return o is FileTransfer.Fragment ? o : ((SSHPlexOperation)o).Unwrap(); }
  object WrapHelper(object o) { return o == null ? null : Wrap(o); }
  object UnwrapHelper(object o) { return o == null ? null : Unwrap(o); }
  public int Count { get {  return m_List.Count; } }

  public void Clear() {
    if (readOnly)
      throw new NotSupportedException("Operation prohibited: list is read-only.");
    m_List.Clear();
  }

  public bool IsReadOnly { get { return readOnly; } }
  IEnumerator IEnumerable.GetEnumerator() { return new FileTransfer.EnumerableWrapper( m_List.GetEnumerator(), Wrap); }
}
/// <summary>
/// Wraps each element of a plain enumerator only when Current is read, passing null elements
/// through.
/// </summary>
public class SSHPlexOperationEnumerator: IEnumerator<SSHPlexOperation>
{
	IEnumerator m_Enumerator;
	FileTransfer.ValueConverter Wrap;
internal SSHPlexOperationEnumerator( IEnumerator enumerator,  FileTransfer.ValueConverter wrap ) {m_Enumerator = enumerator; Wrap = wrap;}
protected object WrapHelper(object o) {return o == null ? null : this.Wrap(o); }

public SSHPlexOperation Current { get {  return (SSHPlexOperation)WrapHelper( m_Enumerator.Current ); } }
object IEnumerator.Current { get {  return WrapHelper( m_Enumerator.Current ); } }
public bool MoveNext() {return  m_Enumerator.MoveNext(); }
public void Reset() { m_Enumerator.Reset(); }
/// <summary>
/// Only drops the reference; later calls throw NullReferenceException.
/// </summary>
public void Dispose() { m_Enumerator = null; }


}


/// <summary>
/// Same scheme as SSHConnectionMapEnumerator, but values are cast to SSHPlexOperation; the
/// non-generic Current again yields only the value.
/// </summary>
public class SSHPlexOperationMapEnumerator: IEnumerator<KeyValuePair<object, SSHPlexOperation>>
{
	IEnumerator m_Enumerator;
	FileTransfer.ValueConverter Wrap;
internal SSHPlexOperationMapEnumerator( IEnumerator enumerator,  FileTransfer.ValueConverter wrap ) {m_Enumerator = enumerator; Wrap = wrap;}
protected object WrapHelper(object o) { return o == null ? null : this.Wrap(o); }

public KeyValuePair<object, SSHPlexOperation> Current { get {  DictionaryEntry e = (DictionaryEntry)m_Enumerator.Current; return new KeyValuePair<object,SSHPlexOperation>(e.Key, (SSHPlexOperation)WrapHelper( e.Value )); } }
object IEnumerator.Current { get {  DictionaryEntry e = (DictionaryEntry)m_Enumerator.Current; return WrapHelper( e.Value ); } }
public bool MoveNext() {return  m_Enumerator.MoveNext(); }
public void Reset() { m_Enumerator.Reset(); }
public void Dispose() { m_Enumerator = null; }


}


/// <summary>
/// Read-write wrapper around an engine Label. Unlike the other wrappers it has public constructors,
/// either empty or passing prompt text and the echo flag to the Label constructor.
/// </summary>
public class SSHPrompt : ICloneable, IDisposable, FileTransfer.IDescriptiveProperties {
private FileTransfer.Label obj;

  public SSHPrompt ()  { obj = new FileTransfer.Label();}
  public SSHPrompt (string prompt, bool echo)  { obj = new FileTransfer.Label(prompt, echo);}

internal SSHPrompt( FileTransfer.Label obj) { this.obj = obj; }
internal FileTransfer.Label Unwrap() { return obj; }

/// <summary>
/// Backed by the Label's active flag: get reads GetActive and set calls SetActive.
/// </summary>
[DefaultValue(false)]
public bool Echo {
  get {
    try { return obj.GetActive(); }
    catch(FileTransfer.SshException e) { throw new RaldaRixException(e); }
  }
  set {
    try { obj.SetActive(value); }
    catch(FileTransfer.SshException e) { throw new RaldaRixException(e); }
  }
}


/// <summary>
/// Backed by the Label's title through GetTitle and SetTitle.
/// </summary>
[DefaultValue("")]
public string Prompt {
  get {
    try { return obj.GetTitle(); }
    catch(FileTransfer.SshException e) { throw new RaldaRixException(e); }
  }
  set {
    try { obj.SetTitle(value); }
    catch(FileTransfer.SshException e) { throw new RaldaRixException(e); }
  }
}
/// <summary>
/// After disposal, Echo, Prompt and Clone throw NullReferenceException.
/// </summary>
public void Dispose() {
  if (obj != null && obj is IDisposable) ((IDisposable)(object)obj).Dispose();
  obj = null;
}

/// <summary>
/// Copies through Label.Duplicate rather than Clone.
/// </summary>
public object Clone() { return new SSHPrompt((FileTransfer.Label)obj.Duplicate()); }

     [EditorBrowsable(EditorBrowsableState.Never)]
     public String[] GetDescriptiveProps() {if (obj is FileTransfer.IDescriptiveProperties) return ((FileTransfer.IDescriptiveProperties)obj).GetDescriptiveProps(); return new String[0];}

[EditorBrowsable(EditorBrowsableState.Never)]
public bool GetShouldSerialize() { return (obj is FileTransfer.IDescriptiveProperties && ((FileTransfer.IDescriptiveProperties)obj).GetShouldSerialize()) ; }

}


/// <summary>
/// Typed view over the given IList that implements both the generic and non-generic list
/// interfaces. Every mutator checks readOnly first and throws NotSupportedException when it is set.
/// </summary>
public sealed class SSHPromptList : ICloneable, IList<SSHPrompt>, IList {
  IList m_List;
  bool readOnly = false;
  internal SSHPromptList(IList list, bool readOnly) {
    // Keeps the list by reference, not as a copy, so edits here reach the caller's list and its
    // edits appear here.
    m_List = list;
    this.readOnly = readOnly;
  }

  public void Add(SSHPrompt value) {
    if (readOnly)
      throw new NotSupportedException("Operation prohibited: list is read-only.");
      m_List.Add( UnwrapHelper( value ) );

  }

  public bool Contains(SSHPrompt value) { return m_List.Contains( UnwrapHelper( value ) ); }
  /// <summary>
  /// Unwraps first so the lookup compares Labels; returns -1 when absent.
  /// </summary>
  public int IndexOf(SSHPrompt value) { return m_List.IndexOf( UnwrapHelper( value ) ); }
  public void Insert(int index, SSHPrompt value) {
    if (readOnly)
      throw new NotSupportedException("Operation prohibited: list is read-only.");
    m_List.Insert(index, UnwrapHelper( value ) );
  }
  public bool Remove(SSHPrompt value) {
    if (readOnly)
      throw new NotSupportedException("Operation prohibited: list is read-only.");
    bool reval = m_List.Contains( UnwrapHelper( value ) );
    m_List.Remove( UnwrapHelper( value ) );
    return reval;
  }
  public void CopyTo(SSHPrompt[] array, int index) {
    IEnumerator ie = this.GetEnumerator();
    while (ie.MoveNext() && index < array.Length)
      array.SetValue(WrapHelper(ie.Current), index++);
  }
  public IEnumerator<SSHPrompt> GetEnumerator() { return new SSHPromptEnumerator( m_List.GetEnumerator(), Wrap); }
  /// <summary>
  /// Non-generic Add accepts a Label or an SSHPrompt; anything else throws InvalidCastException in
  /// Unwrap. Returns the index reported by the backing list.
  /// </summary>
  public int Add(object value) {
    if (readOnly)
      throw new NotSupportedException("Operation prohibited: list is read-only.");
    return (int)m_List.Add( UnwrapHelper( value ) );

  }

  public bool Contains(object value) { return (bool)m_List.Contains( UnwrapHelper( value ) ); }
  public int IndexOf(object value) { return (int)m_List.IndexOf( UnwrapHelper( value ) ); }
  public void Insert(int index, object value) {
    if (readOnly)
      throw new NotSupportedException("Operation prohibited: list is read-only.");
    m_List.Insert(index, UnwrapHelper( value ) );
  }
  /// <summary>
  /// Non-generic indexer with the same wrap, unwrap and read-only rules as the typed one.
  /// </summary>
  object IList.this[int index] { get { return WrapHelper(m_List[index]); }
  set {
    if (readOnly)
      throw new NotSupportedException("Operation prohibited: list is read-only.");
    m_List[index] = UnwrapHelper( value );
  }
  }
  /// <summary>
  /// Unlike the typed Remove, this does not report whether anything was removed.
  /// </summary>
  public void Remove(object value) {
    if (readOnly)
      throw new NotSupportedException("Operation prohibited: list is read-only.");
    m_List.Remove( UnwrapHelper( value ) );
  }
  /// <summary>
  /// Stops at the end of array without error; array must accept SSHPrompt elements, or SetValue
  /// throws.
  /// </summary>
  public void CopyTo(Array array, int index) {
    IEnumerator e = this.GetEnumerator();
    while (e.MoveNext() && index < array.Length)
      array.SetValue( WrapHelper( e.Current ), index++ );
  }

  static object Wrap( object o ) { return o is SSHPrompt ? o : new SSHPrompt( (FileTransfer.Label)o ); }
  static object Unwrap( object o ) { return o is FileTransfer.Label ? o : ((SSHPrompt)o).Unwrap(); }
  object WrapHelper(object o) { return o == null ? null : Wrap(o); }
  object UnwrapHelper(object o) { return o == null ? null : Unwrap(o); }
  public int Count { get {  return m_List.Count; } }
  int ICollection.Count { get { return Count; } }
  int ICollection<SSHPrompt>.Count { get { return Count; } }

  public bool IsSynchronized { get {  return m_List.IsSynchronized; } }
  public object SyncRoot { get {  return m_List.SyncRoot; } }

  /// <summary>
  /// Adds a clone of each prompt from coll, so the two lists do not share Labels. The read-only
  /// check in Add runs per item, so a read-only target throws on the first item, and an empty coll
  /// adds nothing.
  /// </summary>
  public void AddRange(SSHPromptList coll) {
    foreach(object prompt in coll)
      Add((SSHPrompt)((ICloneable)prompt).Clone());
  }

  public void Clear() {
    if (readOnly)
      throw new NotSupportedException("Operation prohibited: list is read-only.");
    m_List.Clear();
  }
  void ICollection<SSHPrompt>.Clear() { Clear(); }
  void IList.Clear() { Clear(); }

  public bool IsFixedSize { get {  return m_List.IsFixedSize; } }
  /// <summary>
  /// Reports only this wrapper's flag, while IsFixedSize and IsSynchronized come from the backing
  /// list.
  /// </summary>
  public bool IsReadOnly { get { return readOnly; } }
  bool ICollection<SSHPrompt>.IsReadOnly { get { return IsReadOnly; } }
  bool IList.IsReadOnly { get { return IsReadOnly; } }

  public void RemoveAt(int index) {
    if (readOnly)
      throw new NotSupportedException("Operation prohibited: list is read-only.");
    m_List.RemoveAt(index);
  }
  void IList<SSHPrompt>.RemoveAt(int index) { RemoveAt(index); }
  void IList.RemoveAt(int index) { RemoveAt(index); }

  /// <summary>
  /// Each get returns a new SSHPrompt around the stored Label, so setting Prompt or Echo on it
  /// changes the stored item in place.
  /// </summary>
  public SSHPrompt this[int index] { get {  return (SSHPrompt)WrapHelper(m_List[index]); }
  set {
    if (readOnly)
      throw new NotSupportedException("Operation prohibited: list is read-only.");
    m_List[index] = UnwrapHelper( value );
  }
  }
  IEnumerator IEnumerable.GetEnumerator() { return new FileTransfer.EnumerableWrapper( m_List.GetEnumerator(), Wrap); }
  /// <summary>
  /// Deep copy: each prompt is duplicated, and its Label is unwrapped into a new
  /// CertificateModel.AlgorithmList; the copy keeps this list's readOnly flag.
  /// </summary>
  public object Clone() {
    CertificateModel.AlgorithmList list = new CertificateModel.AlgorithmList();
    for(int i = 0; i < Count; ++i)
      list.Add(UnwrapHelper(((ICloneable)this[i]).Clone()));
    return new SSHPromptList(list, readOnly);
  }
}
/// <summary>
/// Same lazy wrapping as SSHPlexOperationEnumerator, applied to Labels.
/// </summary>
public class SSHPromptEnumerator: IEnumerator<SSHPrompt>
{
	IEnumerator m_Enumerator;
	FileTransfer.ValueConverter Wrap;
internal SSHPromptEnumerator( IEnumerator enumerator,  FileTransfer.ValueConverter wrap ) {m_Enumerator = enumerator; Wrap = wrap;}
protected object WrapHelper(object o) {return o == null ? null : this.Wrap(o); }

public SSHPrompt Current { get {  return (SSHPrompt)WrapHelper( m_Enumerator.Current ); } }
object IEnumerator.Current { get {  return WrapHelper( m_Enumerator.Current ); } }
public bool MoveNext() {return  m_Enumerator.MoveNext(); }
public void Reset() { m_Enumerator.Reset(); }
public void Dispose() { m_Enumerator = null; }


}


/// <summary>
/// Wrapper around an engine RealtimeChannel; only ForwardingHost and ForwardingPort can be set, and
/// the other properties are read-only.
/// </summary>
public class SSHRTChannel : ICloneable, IDisposable, FileTransfer.IDescriptiveProperties {
private FileTransfer.RealtimeChannel obj;
internal SSHRTChannel( FileTransfer.RealtimeChannel obj) { this.obj = obj; }
internal FileTransfer.RealtimeChannel Unwrap() { return obj; }

/// <summary>
/// Returns the channel's GetWindowLimit value.
/// </summary>
[DefaultValue(0)]
public int BytesSent {
  get {
    try { return obj.GetWindowLimit(); }
    catch(FileTransfer.SshException e) { throw new RaldaRixException(e); }
  }
}


/// <summary>
/// Returns the channel's GetLabel value.
/// </summary>
[DefaultValue("")]
public string ChannelId {
  get {
    try { return obj.GetLabel(); }
    catch(FileTransfer.SshException e) { throw new RaldaRixException(e); }
  }
}


/// <summary>
/// Returns the channel's GetLabel2 value.
/// </summary>
[DefaultValue("")]
public string ConnectedAddress {
  get {
    try { return obj.GetLabel2(); }
    catch(FileTransfer.SshException e) { throw new RaldaRixException(e); }
  }
}


/// <summary>
/// Returns the channel's GetRecipientChannel2 value.
/// </summary>
[DefaultValue(0)]
public int ConnectedPort {
  get {
    try { return obj.GetRecipientChannel2(); }
    catch(FileTransfer.SshException e) { throw new RaldaRixException(e); }
  }
}


/// <summary>
/// Reads and writes the channel's extra data.
/// </summary>
[DefaultValue("")]
public string ForwardingHost {
  get {
    try { return obj.GetExtraData(); }
    catch(FileTransfer.SshException e) { throw new RaldaRixException(e); }
  }
  set {
    try { obj.SetExtraData(value); }
    catch(FileTransfer.SshException e) { throw new RaldaRixException(e); }
  }
}


/// <summary>
/// Reads and writes the channel's maximum packet size value.
/// </summary>
[DefaultValue(0)]
public int ForwardingPort {
  get {
    try { return obj.GetMaxPacketSize(); }
    catch(FileTransfer.SshException e) { throw new RaldaRixException(e); }
  }
  set {
    try { obj.SetMaxPacketSize(value); }
    catch(FileTransfer.SshException e) { throw new RaldaRixException(e); }
  }
}


/// <summary>
/// Returns the channel's GetChannelType2 value.
/// </summary>
[DefaultValue("")]
public string OriginAddress {
  get {
    try { return obj.GetChannelType2(); }
    catch(FileTransfer.SshException e) { throw new RaldaRixException(e); }
  }
}


/// <summary>
/// Returns the channel's GetWindowSize value.
/// </summary>
[DefaultValue(0)]
public int OriginPort {
  get {
    try { return obj.GetWindowSize(); }
    catch(FileTransfer.SshException e) { throw new RaldaRixException(e); }
  }
}


/// <summary>
/// Returns the channel's GetChannelKind value.
/// </summary>
[DefaultValue("")]
public string Service {
  get {
    try { return obj.GetChannelKind(); }
    catch(FileTransfer.SshException e) { throw new RaldaRixException(e); }
  }
}
/// <summary>
/// Same release rule as the other wrappers: afterwards, getters and Clone throw
/// NullReferenceException.
/// </summary>
public void Dispose() {
  if (obj != null && obj is IDisposable) ((IDisposable)(object)obj).Dispose();
  obj = null;
}

public object Clone() { return new SSHRTChannel((FileTransfer.RealtimeChannel)obj.Clone()); }

     [EditorBrowsable(EditorBrowsableState.Never)]
     public String[] GetDescriptiveProps() {if (obj is FileTransfer.IDescriptiveProperties) return ((FileTransfer.IDescriptiveProperties)obj).GetDescriptiveProps(); return new String[0];}

[EditorBrowsable(EditorBrowsableState.Never)]
public bool GetShouldSerialize() { return (obj is FileTransfer.IDescriptiveProperties && ((FileTransfer.IDescriptiveProperties)obj).GetShouldSerialize()) ; }

}


/// <summary>
/// The same wrap-on-read, unwrap-on-write dictionary as SSHPlexOperationMap, storing
/// RealtimeChannel objects.
/// </summary>
public sealed class SSHRTChannelMap : ICloneable, IDictionary<Object, SSHRTChannel> {

  private IDictionary map;



  public void Add(Object key, SSHRTChannel value) { map.Add( key, UnwrapHelper( value ) ); }
  public void Add(KeyValuePair<Object, SSHRTChannel> item) { this.Add(item.Key, item.Value); }
  public bool ContainsKey(Object key) { return map.Contains( key ); }
  /// <summary>
  /// Matches on the key alone; the value in item is not compared.
  /// </summary>
  public bool Contains(KeyValuePair<Object, SSHRTChannel> item) { return map.Contains(item.Key); }
  public ICollection<Object> Keys { get { return new FileTransfer.KeyCollectionWrapper( map.Keys, true ); } }
  public bool Remove(Object key) { bool reval = this.ContainsKey(key); map.Remove( key ); return reval;}
  /// <summary>
  /// With a Hashtable store, a missing key gives a null value and a false result.
  /// </summary>
  public bool TryGetValue(Object key, out SSHRTChannel value) { bool reval = this.ContainsKey(key); value = this[key]; return reval; }

  /// <summary>
  /// Throws from array.SetValue once index passes the end of array.
  /// </summary>
  public void CopyTo(KeyValuePair<Object, SSHRTChannel>[] array, int index) {
    foreach (KeyValuePair<Object, SSHRTChannel> o in this)
      array.SetValue(o, index++);
  }
  public bool Remove(KeyValuePair<Object, SSHRTChannel> item) {
    bool reval = this.ContainsKey(item.Key); map.Remove(item.Key); return reval;
  }
  IEnumerator<KeyValuePair<object, SSHRTChannel>> IEnumerable<KeyValuePair<object, SSHRTChannel>>.GetEnumerator(){
    return new SSHRTChannelMapEnumerator( map.GetEnumerator() , Wrap);
  }
  /// <summary>
  /// A read-only snapshot of the values, detached from later map changes.
  /// </summary>
  public ICollection<SSHRTChannel> Values { get { return new SSHRTChannelList( map.Values, true ); } }
  public IEnumerator GetEnumerator() { return new FileTransfer.MapEnumeratorWrapper( map.GetEnumerator() , Wrap); }

  /// <summary>
  /// Passes wrappers through unchanged, which the Hashtable built by Clone needs.
  /// </summary>
  static object Wrap( object o ) { return o is SSHRTChannel ? o : new SSHRTChannel( (FileTransfer.RealtimeChannel)o ); }
  static object Unwrap( object o ) { return o is FileTransfer.RealtimeChannel ? o : ((SSHRTChannel)o).Unwrap(); }
  object WrapHelper(object o) { return o == null ? null : Wrap(o); }
  object UnwrapHelper(object o) { return o == null ? null : Unwrap(o); }
  internal SSHRTChannelMap(IDictionary map) {
    this.map = map;
  }
  public void Clear() { map.Clear(); }
  public bool IsReadOnly { get {  return map.IsReadOnly; }  }
  /// <summary>
  /// Each get makes a new wrapper around the shared stored channel.
  /// </summary>
  public SSHRTChannel this[object key] { get {  return (SSHRTChannel)WrapHelper( map[key] ); }  set { map[key] = UnwrapHelper( value ); }  }
  public int Count { get {  return map.Count; }  }
  /// <summary>
  /// Deep copy into a new, writable Hashtable that holds cloned wrappers.
  /// </summary>
  public object Clone() {
    Hashtable hashtable = new Hashtable();
    IEnumerator ie = Keys.GetEnumerator();
    while (ie.MoveNext()) {
      Object key = ie.Current;
      hashtable.Add( key, this[key].Clone() );
    }
    return new SSHRTChannelMap( hashtable );
  }
}
}

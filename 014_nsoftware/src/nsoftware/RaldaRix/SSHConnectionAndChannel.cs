using System;
using System.ComponentModel;
using System.ComponentModel.Design;
namespace nsoftware.RaldaRix {
using System.Collections;
using System.Collections.Generic;
/// <summary>
///  A connection to the SSH server.
/// </summary>
[TypeConverter(typeof(System.ComponentModel.ExpandableObjectConverter))]
public class SSHConnection : ICloneable, IDisposable, AeadCiphers.IPropertyDescriber {
 	private AeadCiphers.SshServerConnection obj;

	internal SSHConnection(AeadCiphers.SshServerConnection obj) {
		this.obj = obj;
	}

    internal AeadCiphers.SshServerConnection Unwrap() {
		return obj;
	}
	
	/// <summary>
	///  True if connected. Initially false.
	/// </summary>
	[DefaultValue(false)]
	public bool Connected {
		get {
			try {
				return obj.IsConnected();
			}
		catch (AeadCiphers.EngineException ex) {
			throw new RaldaRixException(ex);
		}
		}
	}
	
	/// <summary>
	///  Unique id of the connection.
	/// </summary>
	[DefaultValue("")]
	public string ConnectionId {
		get {
			try {
				return obj.GetConnectionId();
			}
		catch (AeadCiphers.EngineException ex) {
			throw new RaldaRixException(ex);
		}
		}
	}
	
	/// <summary>
	///  The local address of the connection.
	/// </summary>
	[DefaultValue("")]
	public string LocalAddress {
		get {
			try {
				return obj.GetConnectionLabel();
			}
		catch (AeadCiphers.EngineException ex) {
			throw new RaldaRixException(ex);
		}
		}
	}
	
	/// <summary>
	///  The remote host of the connection.
	/// </summary>
	[DefaultValue("")]
	public string RemoteHost {
		get {
			try {
				return obj.GetRemoteAddress();
			}
		catch (AeadCiphers.EngineException ex) {
			throw new RaldaRixException(ex);
		}
		}
	}
	
	/// <summary>
	///  The remote port of the connection.
	/// </summary>
	[DefaultValue(0)]
	public int RemotePort {
		get {
			try {
				return obj.GetRemotePort();
			}
		catch (AeadCiphers.EngineException ex) {
			throw new RaldaRixException(ex);
		}
		}
	}
	
	/// <summary>
	///  A timeout for the connection.
	/// </summary>
	[DefaultValue(0)]
	public int Timeout {
		get {
			try {
				return obj.GetTimeout();
			}
		catch (AeadCiphers.EngineException ex) {
			throw new RaldaRixException(ex);
		}
		}
		set {
			try {
				obj.SetTimeout(value);
			}
		catch (AeadCiphers.EngineException ex) {
			throw new RaldaRixException(ex);
		}
	}
	}
	
	public void Dispose() {
		if (obj != null && (obj is IDisposable))
			((IDisposable)obj).Dispose();
		this.obj = null;
	}

	public object Clone() {
		return new SSHConnection((AeadCiphers.SshServerConnection)this.obj.Clone());
	}

	[EditorBrowsable(EditorBrowsableState.Never)]
	public string[] GetDescriptiveProps() {
		if (this.obj is AeadCiphers.IPropertyDescriber) {
			return ((AeadCiphers.IPropertyDescriber)obj).GetDescriptiveProps();
		} else {
			return new string[0];
		}
	}

	[EditorBrowsable(EditorBrowsableState.Never)]
	public bool GetShouldSerialize() {
		if (this.obj is AeadCiphers.IPropertyDescriber) {
			return ((AeadCiphers.IPropertyDescriber)obj).GetShouldSerialize();
		} else {
			return false;
		}
	}
}
/// <summary>
///  A mapping from keys to SSHConnection objects.
/// </summary>
public sealed class SSHConnectionMap : ICloneable, IDictionary<Object ,SSHConnection> {
 	IDictionary map;

	/// <summary>
	/// Adds an item to the map.
	/// </summary>
	/// <param name="key">The key to add.</param>
	/// <param name="value">The value to add.</param>
	public void Add(object key, SSHConnection value) {
		map.Add(key, UnwrapHelper(value));
	}

	/// <summary>
	/// Adds an item to the map.
	/// </summary>
	/// <param name="item">The item to add.</param>
	public void Add(KeyValuePair<Object ,SSHConnection> item) {
		Add(item.Key, item.Value);
	}

	/// <summary>
	/// Returns whether the map contains the specified key.
	/// </summary>
	/// <param name="key">The key to check.</param>
	public bool ContainsKey(Object key) {
		return map.Contains(key);
	}

	/// <summary>
	/// Returns whether the map contains the specified item.
	/// </summary>
	/// <param name="item">The item to check.</param>
	public bool Contains(KeyValuePair<Object ,SSHConnection> item) {
		return map.Contains(item.Key);
	}

	/// <summary>
	/// Returns a collection containing all the keys.
	/// </summary>
	public ICollection<Object> Keys {
		get {
			return new AeadCiphers.KeyCollection(map.Keys, true);
		}
	}

	/// <summary>
	/// Removes an item from the map.
	/// </summary>
	/// <param name="key">The key to remove.</param>
	public bool Remove(Object key) {
		bool result = ContainsKey(key);
		map.Remove(key);
		return result;
	}

	/// <summary>
	/// Returns the value that corresponds to the specified key.
	/// </summary>
	/// <param name="key">The key specifying the item.</param>
	/// <param name="value">The value that corresponds to the specified key.</param>
	public bool TryGetValue(Object key, out SSHConnection value) {
		bool result = ContainsKey(key);
		value = this[key];
		return result;
	}

	/// <summary>
	/// Copies all the elements of the map to the specified array.
	/// </summary>
	/// <param name="array">An array to fill with the items.</param>
	/// <param name="index">The index to start at.</param>
	public void CopyTo(KeyValuePair<Object ,SSHConnection>[] array, int index) {
		foreach (KeyValuePair<Object ,SSHConnection> pair in this)
			array.SetValue(pair, index++);
	}

	/// <summary>
	/// Removes an item from the map.
	/// </summary>
	/// <param name="item">The item to remove.</param>
	public bool Remove(KeyValuePair<Object ,SSHConnection> item) {
		bool result = ContainsKey(item.Key);
		map.Remove(item.Key);
		return result;
	}

	/// <summary>
	/// Returns an enumerator that iterates through the map.
	/// </summary>
	IEnumerator<KeyValuePair<Object ,SSHConnection>> IEnumerable<KeyValuePair<Object ,SSHConnection>>.GetEnumerator() {
		return new SSHConnectionMapEnumerator(map.GetEnumerator(), new AeadCiphers.ObjectConverter(Wrap));
	}

	public ICollection<SSHConnection> Values {
		get {
			return new SSHConnectionList(map.Values, true);
		}
		 }

	/// <summary>
	/// Returns an enumerator that iterates through the map.
	/// </summary>
	public IEnumerator GetEnumerator() {
		return new AeadCiphers.WrappingDictionaryEnumerator(map.GetEnumerator(), new AeadCiphers.ObjectConverter(Wrap));
	}

	internal SSHConnectionMap(IDictionary map) {
		this.map = map;
	}

	static object Wrap(object o) {
		if (o is SSHConnection)
			return o;
		return new SSHConnection((AeadCiphers.SshServerConnection)o);
	}

	static object Unwrap(object o) {
		if (o is AeadCiphers.SshServerConnection)
			return o;
		return ((SSHConnection)o).Unwrap();
	}

	object WrapHelper(object o) {
		if (o == null) {
			return null;
		}

		return Wrap(o);
	}

	object UnwrapHelper(object o) {
		if (o == null) {
			return null;
		}

		return Unwrap(o);
	}

	/// <summary>
	/// Removes all items from the map.
	/// </summary>
	public void Clear() {
		map.Clear();
	}

	/// <summary>
	/// Determines if the underlying map is read-only.
	/// </summary>
	public bool IsReadOnly {
		get {
			return map.IsReadOnly;
		}
	}

	public SSHConnection this[Object key] {
		get {
			return (SSHConnection)WrapHelper(map[key]);
		}
		set {
			map[key] = UnwrapHelper(value);
		}
	}

	/// <summary>
	/// Returns the number of items in the map.
	/// </summary>
	public int Count {
		get {
			return map.Count;
		}
	}

	public object Clone() {
		Hashtable hashtable = new Hashtable();
		foreach (Object key in Keys) {
			hashtable.Add(key, this[key].Clone());
		}

		return new SSHConnectionMap(hashtable);
	}
}


/// <summary>
/// Array of SSHConnection items.
/// </summary>
public sealed class SSHConnectionList : ICollection<SSHConnection> {
 	IList m_List;

	private bool readOnly;

	internal SSHConnectionList(ICollection list, bool readOnly) {
		m_List = new ArrayList(list);
		this.readOnly = readOnly;
	}

	/// <summary>
	/// Adds an item to the list.
	/// </summary>
	/// <param name="value">The item to add.</param>
	public void Add(SSHConnection value) {
		if (readOnly)
			throw new NotSupportedException("Operation prohibited: list is read-only.");
		m_List.Add(UnwrapHelper(value));
	}

	/// <summary>
	/// Determines whether a specified item is in the list.
	/// </summary>
	/// <param name="value">The item to check.</param>
	public bool Contains(SSHConnection value) {
		return m_List.Contains(UnwrapHelper(value));
	}

	/// <summary>
	/// Removes an item from the list.
	/// </summary>
	/// <param name="value">The item to remove.</param>
	public bool Remove(SSHConnection value) {
		if (readOnly)
			throw new NotSupportedException("Operation prohibited: list is read-only.");
		bool result = m_List.Contains(UnwrapHelper(value));
		m_List.Remove(UnwrapHelper(value));
		return result;
	}

	/// <summary>
	/// Copies all the elements of the list to the specified array.
	/// </summary>
	/// <param name="array">An array to fill with the items.</param>
	/// <param name="index">The index to start at.</param>
	public void CopyTo(SSHConnection[] array, int index) {
		IEnumerator enumerator = GetEnumerator();
		while (enumerator.MoveNext() && index < array.Length) {
			array.SetValue(WrapHelper(enumerator.Current), index++);
		}
	}///<summary>
	/// Returns an enumerator that iterates through the list.
	/// </summary>
	public IEnumerator<SSHConnection> GetEnumerator() {
		return new SSHConnectionEnumerator(m_List.GetEnumerator(),new AeadCiphers.ObjectConverter(Wrap));
	}

	static object Wrap(object o) {
		if (o is SSHConnection)
			return o;
		return new SSHConnection((AeadCiphers.SshServerConnection)o);
	}

	static object Unwrap(object o) {
		if (o is AeadCiphers.SshServerConnection)
			return o;
		return ((SSHConnection)o).Unwrap();
	}

	object WrapHelper(object o) {
		if (o == null) {
			return null;
		}

		return Wrap(o);
	}

	object UnwrapHelper(object o) {
		if (o == null) {
			return null;
		}

		return Unwrap(o);
	}

	/// <summary>
	/// Returns the number of items in the list.
	/// </summary>
	public int Count {
		get {
			return m_List.Count;
		}
	}

	/// <summary>
	/// Removes all items from the list.
	/// </summary>
	public void Clear() {
		if (readOnly)
			throw new NotSupportedException("Operation prohibited: list is read-only.");
		m_List.Clear();
	}

	/// <summary>
	/// Determines if the list is read-only.
	/// </summary>
	public bool IsReadOnly {
		get {
			return readOnly;
		}
	}

	IEnumerator IEnumerable.GetEnumerator() {
		 return new AeadCiphers.WrappingEnumerator(m_List.GetEnumerator(),new AeadCiphers.ObjectConverter(Wrap));
	}
}
/// <summary>
/// Array of SFTPFileAttributes items.
/// </summary>
public sealed class SFTPFileAttributesList : ICloneable, IList<SFTPFileAttributes>, IList {
 	IList m_List;

	private bool readOnly;

	internal SFTPFileAttributesList(IList list, bool readOnly) {
		m_List = list;
		this.readOnly = readOnly;
	}

	/// <summary>
	/// Adds an item to the list.
	/// </summary>
	/// <param name="value">The item to add.</param>
	public void Add(SFTPFileAttributes value) {
		if (readOnly)
			throw new NotSupportedException("Operation prohibited: list is read-only.");
	try {
			m_List.Add(UnwrapHelper(value));
	}
	catch (AeadCiphers.EngineException ex) {
		throw new RaldaRixException(ex);
	}
	}

	/// <summary>
	/// Determines whether a specified item is in the list.
	/// </summary>
	/// <param name="value">The item to check.</param>
	public bool Contains(SFTPFileAttributes value) {
		return m_List.Contains(UnwrapHelper(value));
	}

	/// <summary>
	/// Determines the index of a specific item in the list.
	/// </summary>
	/// <param name="value">The item to check.</param>
	public int IndexOf(SFTPFileAttributes value) {
		return m_List.IndexOf(UnwrapHelper(value));
	}

	/// <summary>
	/// Inserts an item to the list at the specified index.
	/// </summary>
	/// <param name="index">The index at which to insert the item.</param>
	/// <param name="value">The item to insert.</param>
	public void Insert(int index, SFTPFileAttributes value) {
		if (readOnly)
			throw new NotSupportedException("Operation prohibited: list is read-only.");
		m_List.Insert(index, UnwrapHelper(value));
	}

	/// <summary>
	/// Removes an item from the list.
	/// </summary>
	/// <param name="value">The item to remove.</param>
	public bool Remove(SFTPFileAttributes value) {
		if (readOnly)
			throw new NotSupportedException("Operation prohibited: list is read-only.");
		bool result = m_List.Contains(UnwrapHelper(value));
		m_List.Remove(UnwrapHelper(value));
		return result;
	}

	/// <summary>
	/// Copies all the elements of the list to the specified array.
	/// </summary>
	/// <param name="array">An array to fill with the items.</param>
	/// <param name="index">The index to start at.</param>
	public void CopyTo(SFTPFileAttributes[] array, int index) {
		IEnumerator enumerator = GetEnumerator();
		while (enumerator.MoveNext() && index < array.Length) {
			array.SetValue(WrapHelper(enumerator.Current), index++);
		}
	}

	/// <summary>
	/// Returns an enumerator that iterates through the list.
	/// </summary>
	public IEnumerator<SFTPFileAttributes> GetEnumerator() {
		return new SFTPFileAttributesEnumerator(m_List.GetEnumerator(),new AeadCiphers.ObjectConverter(Wrap));
	}

	/// <summary>
	/// Adds an item to the list.
	/// </summary>
	/// <param name="value">The item to add.</param>
	public int Add(object value) {
		if (readOnly)
			throw new NotSupportedException("Operation prohibited: list is read-only.");
		return m_List.Add(UnwrapHelper(value));
	}

	/// <summary>
	/// Determines whether a specified item is in the list.
	/// </summary>
	/// <param name="value">The item to check.</param>
	public bool Contains(object value) {
		return m_List.Contains(UnwrapHelper(value));
	}

	/// <summary>
	/// Determines the index of a specific item in the list.
	/// </summary>
	/// <param name="value">The item to check.</param>
	public int IndexOf(object value) {
		return m_List.IndexOf(UnwrapHelper(value));
	}

	/// <summary>
	/// Inserts an item to the list at the specified index.
	/// </summary>
	/// <param name="index">The index at which to insert the item.</param>
	/// <param name="value">The item to insert.</param>
	public void Insert(int index, object value) {
		if (readOnly)
			throw new NotSupportedException("Operation prohibited: list is read-only.");
		m_List.Insert(index, UnwrapHelper(value));
	}

	object IList.this[int index] {
		get {
			return WrapHelper(m_List[index]);
		}
		set {
			if (readOnly)
				throw new NotSupportedException("Operation prohibited: list is read-only.");
			m_List[index] = UnwrapHelper(value);
		}
	}

	/// <summary>
	/// Removes an item from the list.
	/// </summary>
	/// <param name="value">The item to remove.</param>
	public void Remove(object value) {
		if (readOnly)
			throw new NotSupportedException("Operation prohibited: list is read-only.");
		m_List.Remove(UnwrapHelper(value));
	}

	/// <summary>
	/// Copies all the elements of the list to the specified array.
	/// </summary>
	/// <param name="array">An array to fill with the items.</param>
	/// <param name="index">The index to start at.</param>
	public void CopyTo(Array array, int index) {
		IEnumerator enumerator = m_List.GetEnumerator();
		while (enumerator.MoveNext() && index < array.Length) {
			array.SetValue(WrapHelper(enumerator.Current), index++);
		}
	}

	static object Wrap(object o) {
		if (o is SFTPFileAttributes)
			return o;
		return new SFTPFileAttributes((AeadCiphers.SftpAttributes)o);
	}

	static object Unwrap(object o) {
		if (o is AeadCiphers.SftpAttributes)
			return o;
		return ((SFTPFileAttributes)o).Unwrap();
	}

	object WrapHelper(object o) {
		if (o == null) {
			return null;
		}

		return Wrap(o);
	}

	object UnwrapHelper(object o) {
		if (o == null) {
			return null;
		}

		return Unwrap(o);
	}

	/// <summary>
	/// Returns the number of items in the list.
	/// </summary>
	public int Count {
		get {
			return m_List.Count;
		}
	}

	/// <summary>
	/// Returns whether the list is synchronized (thread safe).
	/// </summary>
	public bool IsSynchronized {
		get {
			return m_List.IsSynchronized;
		}
	}

	/// <summary>
	/// Returns an object that can be used to synchronize access to the array.
	/// </summary>
	public object SyncRoot {
		get {
			return m_List.SyncRoot;
		}
	}

	public void AddRange(SFTPFileAttributesList coll) {
		foreach (SFTPFileAttributes item in coll) {
			this.Add(item.Clone());
		}
	}

	/// <summary>
	/// This method clears the list.
	/// </summary>
	public void Clear() {
		if (readOnly)
			throw new NotSupportedException("Operation prohibited: list is read-only.");
		m_List.Clear();
	}

	void IList.Clear() {
       this.Clear();
	}

	void ICollection<SFTPFileAttributes>.Clear() {
       this.Clear();
	}

	/// <summary>
	/// Determines if the list has a fixed size.
	/// </summary>
	public bool IsFixedSize {
		get {
			return m_List.IsFixedSize;
		}
	}

	/// <summary>
	/// Determines if the list is read-only.
	/// </summary>
	public bool IsReadOnly {
		get {
			return readOnly;
		}
	}

	bool ICollection<SFTPFileAttributes>.IsReadOnly {
		get {
			return this.IsReadOnly;
		}
	}

	bool IList.IsReadOnly {
		get {
			return this.IsReadOnly;
		}
	}

	/// <summary>
	/// Removes the item at the given index.
	/// </summary>
	/// <param name="index">The index of the item to remove.</param>
	public void RemoveAt(int index) {
		if (readOnly)
			throw new NotSupportedException("Operation prohibited: list is read-only.");
		m_List.RemoveAt(index);
	}

	void IList<SFTPFileAttributes>.RemoveAt(int index)
	{
     this.RemoveAt(index);
	}

	void IList.RemoveAt(int index)
	{
     this.RemoveAt(index);
	}

	public SFTPFileAttributes this[int index] {
		get {
			return (SFTPFileAttributes)WrapHelper(m_List[index]);
		}
		set {
			if (readOnly)
				throw new NotSupportedException("Operation prohibited: list is read-only.");
			m_List[index] = UnwrapHelper(value);
		}
	}

	IEnumerator IEnumerable.GetEnumerator() {
		 return new AeadCiphers.WrappingEnumerator(m_List.GetEnumerator(),new AeadCiphers.ObjectConverter(Wrap));
	}
	public object Clone() {
		ArrayList vec = new ArrayList();
		for (int i = 0; i < Count; i++) {
			vec.Add(UnwrapHelper(this[i].Clone()));
		}
		return new SFTPFileAttributesList(vec, this.readOnly);
	}
}

/// <summary>
/// Enumerator for the SSHConnectionMap collection
/// </summary>
public class SSHConnectionMapEnumerator : IEnumerator<KeyValuePair<Object ,SSHConnection>> {
 	IEnumerator m_Enumerator;

	private AeadCiphers.ObjectConverter Wrap;

	internal SSHConnectionMapEnumerator(IEnumerator enumerator, AeadCiphers.ObjectConverter wrap) {
		m_Enumerator = enumerator;
		Wrap = wrap;
	}

	protected object WrapHelper(object o) {
		if (o == null) {
			return null;
		}

		return Wrap(o);
	}

	/// <summary>
	/// Gets the current element in the enumeration.
	/// </summary>
	public KeyValuePair<Object ,SSHConnection> Current {
	    get {
		DictionaryEntry entry = (DictionaryEntry)m_Enumerator.Current;
		return new KeyValuePair<Object ,SSHConnection> (entry.Key, (SSHConnection)WrapHelper(entry.Value));
	    }
	}

	object IEnumerator.Current {
	    get {
		DictionaryEntry entry = (DictionaryEntry)m_Enumerator.Current;
		return WrapHelper(entry.Value);
	    }
	}

	/// <summary>
	/// Gets the next element in the enumeration.
	/// </summary>
	public bool MoveNext() {
		return m_Enumerator.MoveNext();
	}

	/// <summary>
	/// Resets the enumeration.
	/// </summary>
	public void Reset() {
		m_Enumerator.Reset();
	}

    /// <summary>
    /// Disposes the enumeration.
    /// </summary>
    public void Dispose() {
        m_Enumerator = null;
    }
}


/// <summary>
/// Enumerator for the SSHConnectionList collection
/// </summary>
public class SSHConnectionEnumerator : IEnumerator<SSHConnection> {
 	IEnumerator m_Enumerator;

	private AeadCiphers.ObjectConverter Wrap;

	internal SSHConnectionEnumerator(IEnumerator enumerator, AeadCiphers.ObjectConverter wrap) {
		m_Enumerator = enumerator;
		Wrap = wrap;
	}

	protected object WrapHelper(object o) {
		if (o == null) {
			return null;
		}

		return Wrap(o);
	}

	/// <summary>
	/// Gets the current element in the enumeration.
	/// </summary>
	public SSHConnection Current {
		get {
			return (SSHConnection)WrapHelper(m_Enumerator.Current);
		}
	}

	object IEnumerator.Current {
		get {
			return WrapHelper(m_Enumerator.Current);
		}
	}

	/// <summary>
	/// Gets the next element in the enumeration.
	/// </summary>
	public bool MoveNext() {
		return m_Enumerator.MoveNext();
	}

	/// <summary>
	/// Resets the enumeration.
	/// </summary>
	public void Reset() {
		m_Enumerator.Reset();
	}

    /// <summary>
    /// Disposes the enumeration.
    /// </summary>
    public void Dispose() {
        m_Enumerator = null;
    }
}


/// <summary>
/// Enumerator for the SFTPFileAttributesList collection
/// </summary>
public class SFTPFileAttributesEnumerator : IEnumerator<SFTPFileAttributes> {
 	IEnumerator m_Enumerator;

	private AeadCiphers.ObjectConverter Wrap;

	internal SFTPFileAttributesEnumerator(IEnumerator enumerator, AeadCiphers.ObjectConverter wrap) {
		m_Enumerator = enumerator;
		Wrap = wrap;
	}

	protected object WrapHelper(object o) {
		if (o == null) {
			return null;
		}

		return Wrap(o);
	}

	/// <summary>
	/// Gets the current element in the enumeration.
	/// </summary>
	public SFTPFileAttributes Current {
		get {
			return (SFTPFileAttributes)WrapHelper(m_Enumerator.Current);
		}
	}

	object IEnumerator.Current {
		get {
			return WrapHelper(m_Enumerator.Current);
		}
	}

	/// <summary>
	/// Gets the next element in the enumeration.
	/// </summary>
	public bool MoveNext() {
		return m_Enumerator.MoveNext();
	}

	/// <summary>
	/// Resets the enumeration.
	/// </summary>
	public void Reset() {
		m_Enumerator.Reset();
	}

    /// <summary>
    /// Disposes the enumeration.
    /// </summary>
    public void Dispose() {
        m_Enumerator = null;
    }
}

/// <summary>
///  An SSH channel.
/// </summary>
[TypeConverter(typeof(System.ComponentModel.ExpandableObjectConverter))]
public class SSHChannel : ICloneable, IDisposable, AeadCiphers.IPropertyDescriber {
 	private AeadCiphers.SshChannel obj;

	internal SSHChannel(AeadCiphers.SshChannel obj) {
		this.obj = obj;
	}

    internal AeadCiphers.SshChannel Unwrap() {
		return obj;
	}
	
	/// <summary>
	///  The total number of bytes sent on the channel.
	/// </summary>
	[DefaultValue(0)]
	public int BytesSent {
		get {
			try {
				return obj.GetBytesSent();
			}
		catch (AeadCiphers.EngineException ex) {
			throw new RaldaRixException(ex);
		}
		}
	}
	
	/// <summary>
	///  End of line sequence for this SSH channel.
	/// </summary>
	[DefaultValue("")]
	public string ChannelEOL {
		get {
			try {
				return obj.GetDelimiter();
			}
		catch (AeadCiphers.EngineException ex) {
			throw new RaldaRixException(ex);
		}
		}
		set {
			try {
				obj.SetDataEol(value);
			}
		catch (AeadCiphers.EngineException ex) {
			throw new RaldaRixException(ex);
		}
	}
	}
	
	/// <summary>
	///  The identifier of the channel. (Read-only)
	/// </summary>
	[DefaultValue("")]
	public string ChannelId {
		get {
			try {
				return obj.GetId();
			}
		catch (AeadCiphers.EngineException ex) {
			throw new RaldaRixException(ex);
		}
		}
	}
	
	/// <summary>
	///  The maximum length of the channel.
	/// </summary>
	[DefaultValue(0)]
	public int MaxChannelLength {
		get {
			try {
				return obj.GetReadLimit();
			}
		catch (AeadCiphers.EngineException ex) {
			throw new RaldaRixException(ex);
		}
		}
		set {
			try {
				obj.SetReadLimit(value);
			}
		catch (AeadCiphers.EngineException ex) {
			throw new RaldaRixException(ex);
		}
	}
	}
	
	/// <summary>
	///  True if the channel is ready to send data.
	/// </summary>
	[DefaultValue(false)]
	public bool ReadyToSend {
		get {
			try {
				return obj.IsWritable();
			}
		catch (AeadCiphers.EngineException ex) {
			throw new RaldaRixException(ex);
		}
		}
	}
	
	/// <summary>
	///  The length of the last record.
	/// </summary>
	[DefaultValue(0)]
	public int RecordLength {
		get {
			try {
				return obj.GetReadChunkSize();
			}
		catch (AeadCiphers.EngineException ex) {
			throw new RaldaRixException(ex);
		}
		}
	}
	
	/// <summary>
	///  The SSH service of the channel.
	/// </summary>
	[DefaultValue("")]
	public string Service {
		get {
			try {
				return obj.GetChannelType();
			}
		catch (AeadCiphers.EngineException ex) {
			throw new RaldaRixException(ex);
		}
		}
	}
	
	public void Dispose() {
		if (obj is IDisposable)
			((IDisposable)obj).Dispose();
		this.obj = null;
	}

	public object Clone() {
		return new SSHChannel((AeadCiphers.SshChannel)this.obj.Clone());
	}

	[EditorBrowsable(EditorBrowsableState.Never)]
	public string[] GetDescriptiveProps() {
		if (this.obj is AeadCiphers.IPropertyDescriber) {
			return ((AeadCiphers.IPropertyDescriber)obj).GetDescriptiveProps();
		} else {
			return new string[0];
		}
	}

	[EditorBrowsable(EditorBrowsableState.Never)]
	public bool GetShouldSerialize() {
		if (this.obj is AeadCiphers.IPropertyDescriber) {
			return ((AeadCiphers.IPropertyDescriber)obj).GetShouldSerialize();
		} else {
			return false;
		}
	}
}

/// <summary>
///  A mapping from keys to SSHChannel objects.
/// </summary>
public sealed class SSHChannelMap : ICloneable, System.Collections.Generic.IDictionary<object ,SSHChannel> {
 	IDictionary map;

	/// <summary>
	/// Adds an item to the map.
	/// </summary>
	/// <param name="key">The key to add.</param>
	/// <param name="value">The value to add.</param>
	public void Add(object key, SSHChannel value) {
		map.Add(key, UnwrapHelper(value));
	}

	/// <summary>
	/// Adds an item to the map.
	/// </summary>
	/// <param name="item">The item to add.</param>
	public void Add(System.Collections.Generic.KeyValuePair<object ,SSHChannel> item) {
		Add(item.Key, item.Value);
	}

	/// <summary>
	/// Returns whether the map contains the specified key.
	/// </summary>
	/// <param name="key">The key to check.</param>
	public bool ContainsKey(object key) {
		return map.Contains(key);
	}

	/// <summary>
	/// Returns whether the map contains the specified item.
	/// </summary>
	/// <param name="item">The item to check.</param>
	public bool Contains(System.Collections.Generic.KeyValuePair<object ,SSHChannel> item) {
		return map.Contains(item.Key);
	}

	/// <summary>
	/// Returns a collection containing all the keys.
	/// </summary>
	public System.Collections.Generic.ICollection<object> Keys {
		get {
			return new AeadCiphers.KeyCollection(map.Keys, true);
		}
	}

	/// <summary>
	/// Removes an item from the map.
	/// </summary>
	/// <param name="key">The key to remove.</param>
	public bool Remove(object key) {
		bool result = ContainsKey(key);
		map.Remove(key);
		return result;
	}

	/// <summary>
	/// Returns the value that corresponds to the specified key.
	/// </summary>
	/// <param name="key">The key specifying the item.</param>
	/// <param name="value">The value that corresponds to the specified key.</param>
	public bool TryGetValue(object key, out SSHChannel value) {
		bool result = ContainsKey(key);
		value = this[key];
		return result;
	}

	/// <summary>
	/// Copies all the elements of the map to the specified array.
	/// </summary>
	/// <param name="array">An array to fill with the items.</param>
	/// <param name="index">The index to start at.</param>
	public void CopyTo(System.Collections.Generic.KeyValuePair<object ,SSHChannel>[] array, int index) {
		foreach (System.Collections.Generic.KeyValuePair<object ,SSHChannel> pair in this)
			array.SetValue(pair, index++);
	}

	/// <summary>
	/// Removes an item from the map.
	/// </summary>
	/// <param name="item">The item to remove.</param>
	public bool Remove(System.Collections.Generic.KeyValuePair<object ,SSHChannel> item) {
		bool result = ContainsKey(item.Key);
		map.Remove(item.Key);
		return result;
	}

	/// <summary>
	/// Returns an enumerator that iterates through the map.
	/// </summary>
	System.Collections.Generic.IEnumerator<System.Collections.Generic.KeyValuePair<object ,SSHChannel>> System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<object ,SSHChannel>>.GetEnumerator() {
		return new SSHChannelMapEnumerator(map.GetEnumerator(), new AeadCiphers.ObjectConverter(Wrap));
	}

	public System.Collections.Generic.ICollection<SSHChannel> Values {
		get {
			return new SSHChannelList(map.Values, true);
		}
		 }

	/// <summary>
	/// Returns an enumerator that iterates through the map.
	/// </summary>
	public System.Collections.IEnumerator GetEnumerator() {
		return new AeadCiphers.WrappingDictionaryEnumerator(map.GetEnumerator(), new AeadCiphers.ObjectConverter(Wrap));
	}

	internal SSHChannelMap(System.Collections.IDictionary map) {
		this.map = map;
	}

	static object Wrap(object o) {
		if (o is SSHChannel)
			return o;
		return new SSHChannel((AeadCiphers.SshChannel)o);
	}

	static object Unwrap(object o) {
		if (o is AeadCiphers.SshChannel)
			return o;
		return ((SSHChannel)o).Unwrap();
	}

	object WrapHelper(object o) {
		if (o == null) {
			return null;
		}

		return Wrap(o);
	}

	object UnwrapHelper(object o) {
		if (o == null) {
			return null;
		}

		return Unwrap(o);
	}

	/// <summary>
	/// Removes all items from the map.
	/// </summary>
	public void Clear() {
		map.Clear();
	}

	/// <summary>
	/// Determines if the underlying map is read-only.
	/// </summary>
	public bool IsReadOnly {
		get {
			return map.IsReadOnly;
		}
	}

	public SSHChannel this[object key] {
		get {
			return (SSHChannel)WrapHelper(map[key]);
		}
		set {
			map[key] = UnwrapHelper(value);
		}
	}

	/// <summary>
	/// Returns the number of items in the map.
	/// </summary>
	public int Count {
		get {
			return map.Count;
		}
	}

	public object Clone() {
		Hashtable hashtable = new Hashtable();
		foreach (var key in Keys) {
			hashtable.Add(key, this[key].Clone());
		}

		return new SSHChannelMap(hashtable);
	}
}


/// <summary>
/// Array of SSHChannel items.
/// </summary>
public sealed class SSHChannelList : System.Collections.Generic.ICollection<SSHChannel> {
 	IList m_List;

	private bool readOnly;

	internal SSHChannelList(System.Collections.ICollection list, bool readOnly) {
		m_List = new ArrayList(list);
		this.readOnly = readOnly;
	}

	/// <summary>
	/// Adds an item to the list.
	/// </summary>
	/// <param name="value">The item to add.</param>
	public void Add(SSHChannel value) {
		if (readOnly)
			throw new NotSupportedException("Operation prohibited: list is read-only.");
		m_List.Add(UnwrapHelper(value));
	}

	/// <summary>
	/// Determines whether a specified item is in the list.
	/// </summary>
	/// <param name="value">The item to check.</param>
	public bool Contains(SSHChannel value) {
		return m_List.Contains(UnwrapHelper(value));
	}

	/// <summary>
	/// Removes an item from the list.
	/// </summary>
	/// <param name="value">The item to remove.</param>
	public bool Remove(SSHChannel value) {
		if (readOnly)
			throw new NotSupportedException("Operation prohibited: list is read-only.");
		bool result = m_List.Contains(UnwrapHelper(value));
		m_List.Remove(UnwrapHelper(value));
		return result;
	}

	/// <summary>
	/// Copies all the elements of the list to the specified array.
	/// </summary>
	/// <param name="array">An array to fill with the items.</param>
	/// <param name="index">The index to start at.</param>
	public void CopyTo(SSHChannel[] array, int index) {
		IEnumerator enumerator = GetEnumerator();
		while (enumerator.MoveNext() && index < array.Length) {
			array.SetValue(WrapHelper(enumerator.Current), index++);
		}
	}///<summary>
	/// Returns an enumerator that iterates through the list.
	/// </summary>
	public System.Collections.Generic.IEnumerator<SSHChannel> GetEnumerator() {
		return new SSHChannelEnumerator(m_List.GetEnumerator(),new AeadCiphers.ObjectConverter(Wrap));
	}

	static object Wrap(object o) {
		if (o is SSHChannel)
			return o;
		return new SSHChannel((AeadCiphers.SshChannel)o);
	}

	static object Unwrap(object o) {
		if (o is AeadCiphers.SshChannel)
			return o;
		return ((SSHChannel)o).Unwrap();
	}

	object WrapHelper(object o) {
		if (o == null) {
			return null;
		}

		return Wrap(o);
	}

	object UnwrapHelper(object o) {
		if (o == null) {
			return null;
		}

		return Unwrap(o);
	}

	/// <summary>
	/// Returns the number of items in the list.
	/// </summary>
	public int Count {
		get {
			return m_List.Count;
		}
	}

	/// <summary>
	/// Removes all items from the list.
	/// </summary>
	public void Clear() {
		if (readOnly)
			throw new NotSupportedException("Operation prohibited: list is read-only.");
		m_List.Clear();
	}

	/// <summary>
	/// Determines if the list is read-only.
	/// </summary>
	public bool IsReadOnly {
		get {
			return readOnly;
		}
	}

	System.Collections.IEnumerator IEnumerable.GetEnumerator() {
		 return new AeadCiphers.WrappingEnumerator(m_List.GetEnumerator(),new AeadCiphers.ObjectConverter(Wrap));
	}
}


/// <summary>
/// Enumerator for the SSHChannelList collection
/// </summary>
public class SSHChannelEnumerator : IEnumerator<SSHChannel> {
 	IEnumerator m_Enumerator;

	private AeadCiphers.ObjectConverter Wrap;

	internal SSHChannelEnumerator(IEnumerator enumerator, AeadCiphers.ObjectConverter wrap) {
		m_Enumerator = enumerator;
		Wrap = wrap;
	}

	protected object WrapHelper(object o) {
		if (o == null) {
			return null;
		}

		return Wrap(o);
	}

	/// <summary>
	/// Gets the current element in the enumeration.
	/// </summary>
	public SSHChannel Current {
		get {
			return (SSHChannel)WrapHelper(m_Enumerator.Current);
		}
	}

	object IEnumerator.Current {
		get {
			return WrapHelper(m_Enumerator.Current);
		}
	}

	/// <summary>
	/// Gets the next element in the enumeration.
	/// </summary>
	public bool MoveNext() {
		return m_Enumerator.MoveNext();
	}

	/// <summary>
	/// Resets the enumeration.
	/// </summary>
	public void Reset() {
		m_Enumerator.Reset();
	}

    /// <summary>
    /// Disposes the enumeration.
    /// </summary>
    public void Dispose() {
        m_Enumerator = null;
    }
}


/// <summary>
/// Enumerator for the SSHChannelMap collection
/// </summary>
public class SSHChannelMapEnumerator : IEnumerator<System.Collections.Generic.KeyValuePair<object ,SSHChannel>> {
 	IEnumerator m_Enumerator;

	private AeadCiphers.ObjectConverter Wrap;

	internal SSHChannelMapEnumerator(IEnumerator enumerator, AeadCiphers.ObjectConverter wrap) {
		m_Enumerator = enumerator;
		Wrap = wrap;
	}

	protected object WrapHelper(object o) {
		if (o == null) {
			return null;
		}

		return Wrap(o);
	}

	/// <summary>
	/// Gets the current element in the enumeration.
	/// </summary>
	public System.Collections.Generic.KeyValuePair<object ,SSHChannel> Current {
	    get {
		DictionaryEntry entry = (DictionaryEntry)m_Enumerator.Current;
		return new System.Collections.Generic.KeyValuePair<object ,SSHChannel> (entry.Key, (SSHChannel)WrapHelper(entry.Value));
	    }
	}

	object IEnumerator.Current {
	    get {
		DictionaryEntry entry = (DictionaryEntry)m_Enumerator.Current;
		return WrapHelper(entry.Value);
	    }
	}

	/// <summary>
	/// Gets the next element in the enumeration.
	/// </summary>
	public bool MoveNext() {
		return m_Enumerator.MoveNext();
	}

	/// <summary>
	/// Resets the enumeration.
	/// </summary>
	public void Reset() {
		m_Enumerator.Reset();
	}

    /// <summary>
    /// Disposes the enumeration.
    /// </summary>
    public void Dispose() {
        m_Enumerator = null;
    }
}
}

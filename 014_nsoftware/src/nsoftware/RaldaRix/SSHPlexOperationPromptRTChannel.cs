/*
 * Wraps three engine object types (an operation record, a prompt entry and a reverse-tunnel
 * channel) in public classes whose properties forward to the inner object and rethrow
 * AeadCiphers.EngineException as RaldaRixException. Typed maps, lists and enumerators sit over a
 * non-generic IList or IDictionary that stores inner objects. Values are unwrapped on the way in
 * and wrapped in a new wrapper on the way out. Every Wrap and Unwrap lets both forms pass, because
 * cloned maps store wrappers rather than inner objects. Readers therefore get a fresh wrapper per
 * access that shares the stored inner object, and membership checks compare inner objects.
 */
namespace nsoftware.RaldaRix {
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.ComponentModel;

	#region SSHPlexOperation Class

	/// <summary>An operation belonging to an SSHPlex.</summary>
	[TypeConverter(typeof(System.ComponentModel.ExpandableObjectConverter))]
	public class SSHPlexOperation : ICloneable, IDisposable, AeadCiphers.IPropertyDescriber {
		/// <summary>
		/// The wrapped engine object. Every property and Clone read through it, and Dispose sets it
		/// to null.
		/// </summary>
		private AeadCiphers.ScpArgument obj;
		/// <summary>
		/// Internal only: the collection Wrap methods pass in the object the collection stores, so
		/// this wrapper and the collection share one inner reference.
		/// </summary>
		internal SSHPlexOperation(AeadCiphers.ScpArgument obj){
			this.obj = obj;
		}

		/// <summary>
		/// Returns the same inner reference, not a copy. The collection Unwrap methods use it so
		/// they store the engine object instead of the wrapper.
		/// </summary>
		internal AeadCiphers.ScpArgument Unwrap() {
			return obj;
		}

		/// <summary>The operation's ID.</summary>
		[System.ComponentModel.DefaultValueAttribute("")]
		public string OperationId {
			get {
				// Read-only. Engine errors come out as RaldaRixException wrapping the original, so
				// callers see one exception type.
				try {
					return obj.GetTextOrEmpty();
				}
				catch(AeadCiphers.EngineException e) {
					throw new RaldaRixException(e); 
				}
			}
		}

		/// <summary>
		/// Disposes the inner object only when it implements IDisposable, then drops the reference.
		/// A wrapper read from a map shares the stored object, so disposing it also disposes that
		/// map entry's inner object where it is disposable.
		/// </summary>
		public void Dispose() {
			if(obj != null && obj is IDisposable)
				((IDisposable)obj).Dispose();
			obj = null;
		}

		/// <summary>
		/// Wraps a clone of the inner object rather than the same reference, so the new wrapper
		/// does not share obj with this one.
		/// </summary>
		public object Clone() {
			return new SSHPlexOperation((AeadCiphers.ScpArgument)obj.Clone());
		}

		[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
		public string[] GetDescriptiveProps() {
			// Forwards to the inner object when it implements IPropertyDescriber. Otherwise it
			// reports no properties as an empty array.
			return (obj as AeadCiphers.IPropertyDescriber) != null ? ((AeadCiphers.IPropertyDescriber)obj).GetDescriptiveProps() : new string[0];
		}

		[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
		public bool GetShouldSerialize() {
			// False when the inner object does not describe itself. The && stops before the cast
			// in that case.
			return ((obj as AeadCiphers.IPropertyDescriber) != null && ((AeadCiphers.IPropertyDescriber)obj).GetShouldSerialize());
		}
	}

	/// <summary>
	/// Typed dictionary view over a non-generic IDictionary whose values are ScpArgument objects,
	/// or SSHPlexOperation wrappers in a map made by Clone. No read-only check is made here, so
	/// writes go straight to the inner map.
	/// </summary>
	public sealed class SSHPlexOperationMap : System.ICloneable, System.Collections.Generic.IDictionary<object, SSHPlexOperation> {
		/// <summary>
		/// Stored as given by the constructor, not copied. Changes through this view show in the
		/// caller's dictionary and the other way round.
		/// </summary>
		private System.Collections.IDictionary map;
		public void Add(object key, SSHPlexOperation value) {
			// Null is stored as null. Any other value is reduced to its inner ScpArgument, so Add
			// never stores the wrapper passed in.
			map.Add(key, UnwrapHelper(value));
		}

		public void Add(System.Collections.Generic.KeyValuePair<object, SSHPlexOperation> item) {
			Add(item.Key, item.Value);
		}

		public bool ContainsKey(object key) {
			return map.Contains(key);
		}

		/// <summary>
		/// Matches on the key only; the pair's value is not compared.
		/// </summary>
		public bool Contains(System.Collections.Generic.KeyValuePair<object, SSHPlexOperation> item) {
			return map.Contains(item.Key);
		}

		public System.Collections.Generic.ICollection<object> Keys {
			get {
				return new AeadCiphers.KeyCollection(map.Keys, true);
			}
		}

		/// <summary>
		/// Presence is checked first because IDictionary.Remove returns nothing. The result tells
		/// whether the key existed before removal.
		/// </summary>
		public bool Remove(object key) {
			bool result = ContainsKey(key);
			map.Remove(key);
			return result;
		}

		/// <summary>
		/// Reads this[key] even when the key is absent, so value is whatever the inner indexer
		/// gives for a missing key, passed through WrapHelper. A Hashtable gives null, which stays
		/// null.
		/// </summary>
		public bool TryGetValue(object key, out SSHPlexOperation value) {
			bool result = ContainsKey(key);
			value = this[key];
			return result;
		}

		/// <summary>
		/// foreach here binds to the public non-generic GetEnumerator, and each Current is cast to
		/// the pair type. There is no bounds check; unlike the list CopyTo methods, which stop at
		/// the array's end, this leaves an index past the end to Array.SetValue.
		/// </summary>
		public void CopyTo(System.Collections.Generic.KeyValuePair<object, SSHPlexOperation>[] array, int index) {
			foreach (System.Collections.Generic.KeyValuePair<object, SSHPlexOperation> item in this)
				array.SetValue(item, index++);
		}

		/// <summary>
		/// Like Remove(key), only the pair's key is used, and the entry is removed whatever value
		/// it holds.
		/// </summary>
		public bool Remove(System.Collections.Generic.KeyValuePair<object, SSHPlexOperation> item) {
			bool result = ContainsKey(item.Key);
			map.Remove(item.Key);
			return result;
		}

		/// <summary>
		/// Reached only through an IEnumerable&lt;KeyValuePair&gt; reference, because it is an
		/// explicit implementation. Wrap is the converter, so values are wrapped as they are read.
		/// </summary>
		System.Collections.Generic.IEnumerator<System.Collections.Generic.KeyValuePair<object, SSHPlexOperation>> System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<object, SSHPlexOperation>>.GetEnumerator() {
			return new SSHPlexOperationMapEnumerator(map.GetEnumerator(), new AeadCiphers.ObjectConverter(Wrap));
		}

		public System.Collections.Generic.ICollection<SSHPlexOperation> Values {
			get {
				// A snapshot: SSHPlexOperationList copies map.Values into a new ArrayList and is
				// flagged read-only. Later map changes do not show in it, and it refuses Add,
				// Remove and Clear.
				return new SSHPlexOperationList(map.Values, true);
			}
		}

		/// <summary>
		/// Public non-generic enumerator. A foreach over the class binds to this method, not to the
		/// explicit generic one.
		/// </summary>
		public System.Collections.IEnumerator GetEnumerator() {
			return new AeadCiphers.WrappingDictionaryEnumerator(map.GetEnumerator(), new AeadCiphers.ObjectConverter(Wrap));
		}

		internal SSHPlexOperationMap(System.Collections.IDictionary map) {
			this.map = map;
		}

		/// <summary>
		/// A value already wrapped, as Clone stores it, is returned unchanged. Otherwise a new
		/// wrapper is built around the ScpArgument, so two reads of one key give distinct wrappers
		/// over the same inner object.
		/// </summary>
		private static object Wrap(object o) {
			if (o is SSHPlexOperation)
				return o;
			return new SSHPlexOperation((AeadCiphers.ScpArgument)o);
		}

		/// <summary>
		/// Inverse of Wrap: inner objects pass through and wrappers give up their inner object. Any
		/// other type fails the cast with InvalidCastException.
		/// </summary>
		private static object Unwrap(object o) {
			if (o is AeadCiphers.ScpArgument)
				return o;
			return ((SSHPlexOperation)o).Unwrap();
		}

		/// <summary>
		/// Null-preserving front for Wrap. Without it, a stored null would come back as a wrapper
		/// around null.
		/// </summary>
		private object WrapHelper(object o) {
			if (o != null)
				return Wrap(o);
			return null;
		}

		/// <summary>
		/// Without this check, null would reach ((SSHPlexOperation)o).Unwrap() and throw
		/// NullReferenceException, so null could not be stored.
		/// </summary>
		private object UnwrapHelper(object o) {
			if (o != null)
				return Unwrap(o);
			return null;
		}
		//System.Collections.Generic.IDictionary<object, SSHPlexOperation> members
		public void Clear() {
			// Empties the shared inner dictionary, so its owner sees it empty too.
			map.Clear();
		}

		public bool IsReadOnly {
			get {
				// Reports the inner dictionary's flag; no write here is conditional on it.
				return map.IsReadOnly;
			}
		}

		public SSHPlexOperation this[object key] {
			get {
				return (SSHPlexOperation)WrapHelper(map[key]);
			}
			set {
				map[key] = UnwrapHelper(value);
			}
		}

		public int Count {
			get {
				return map.Count;
			}
		}
		/// <summary>
		/// Builds a separate Hashtable whose values are cloned wrappers, not unwrapped objects,
		/// which is why Wrap and Unwrap accept both forms. For keys 1 and 2, the new map holds two
		/// wrappers around clones, and adding or removing keys in it leaves this map untouched.
		/// </summary>
		public object Clone() {
			Hashtable copy = new Hashtable();
			System.Collections.IEnumerator ie = this.Keys.GetEnumerator();
			while(ie.MoveNext()) {
				object key = ie.Current;
				copy.Add(key, this[key].Clone());
			}
			return new SSHPlexOperationMap(copy);
		}
	}

	/// <summary>A collection of SSHPlexOperations.</summary>
	public sealed class SSHPlexOperationList : System.Collections.Generic.ICollection<SSHPlexOperation> {
		/// <summary>
		/// Private ArrayList copy made in the constructor, so this list is detached from the
		/// collection it was built from.
		/// </summary>
		private System.Collections.IList m_List;
		/// <summary>
		/// Set once at construction. Every mutator checks it first and throws NotSupportedException
		/// when it is true.
		/// </summary>
		private bool readOnly;
		internal SSHPlexOperationList(System.Collections.ICollection list, bool readOnly) {
			// ArrayList(ICollection) copies the elements, so later changes to the source do not
			// show here.
			m_List = new System.Collections.ArrayList(list);
			this.readOnly = readOnly;
		}
		public void Add(SSHPlexOperation value) {
			if(readOnly)
				throw new System.NotSupportedException("Operation prohibited: list is read-only.");
			m_List.Add(UnwrapHelper(value));
		}

		public bool Contains(SSHPlexOperation value) {
			// Compares inner objects, so a wrapper read from this list matches, as does any other
			// wrapper around the same inner object. Equality is the inner type's Equals.
			return m_List.Contains(UnwrapHelper(value));
		}

		public bool Remove(SSHPlexOperation value) {
			if(readOnly)
				throw new System.NotSupportedException("Operation prohibited: list is read-only.");
			// Checked before removal because IList.Remove reports nothing. ArrayList.Remove drops
			// only the first match.
			bool result = m_List.Contains(UnwrapHelper(value));
			m_List.Remove(UnwrapHelper(value));
			return result;
		}

		/// <summary>
		/// Walks the typed enumerator, whose items are already wrappers, and Wrap hands them back
		/// unchanged. It stops when the array is full: with 5 items, an array of length 3 and index
		/// 1, items 0 and 1 go to slots 1 and 2, then index reaches 3 and the loop ends without
		/// error.
		/// </summary>
		public void CopyTo(SSHPlexOperation[] array, int index) {
			System.Collections.IEnumerator e = GetEnumerator();
			while(e.MoveNext() && index < array.Length) array.SetValue(WrapHelper(e.Current), index++);
		}

		public System.Collections.Generic.IEnumerator<SSHPlexOperation> GetEnumerator() {
			// Items are converted by Wrap as each Current is read, not up front.
			return new SSHPlexOperationEnumerator(m_List.GetEnumerator(), new AeadCiphers.ObjectConverter(Wrap));
		}

		private static object Wrap(object o) {
			if(o is SSHPlexOperation)
				return o;
			return new SSHPlexOperation((AeadCiphers.ScpArgument)o);
		}

		private static object Unwrap(object o) {
			if(o is AeadCiphers.ScpArgument)
				return o;
			return ((SSHPlexOperation)o).Unwrap();
		}

		private object WrapHelper(object o) {
			if(o != null)
				return Wrap(o);
			return null;
		}

		private object UnwrapHelper(object o) {
			if(o != null)
				return Unwrap(o);
			return null;
		}
		//System.Collections.Generic.ICollection<SSHPlexOperation> members
		public int Count {
			get {
				return m_List.Count;
			}
		}

		public void Clear() {
			if(readOnly)
				throw new System.NotSupportedException("Operation prohibited: list is read-only.");
			m_List.Clear();
		}

		public bool IsReadOnly {
			get {
				return readOnly;
			}
		}
		/// <summary>
		/// Non-generic path for IEnumerable callers, with the same Wrap converter.
		/// </summary>
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
			return new AeadCiphers.WrappingEnumerator(m_List.GetEnumerator(), new AeadCiphers.ObjectConverter(Wrap));
		}
	}

	public class SSHPlexOperationEnumerator : System.Collections.Generic.IEnumerator<SSHPlexOperation> {
		private System.Collections.IEnumerator m_Enumerator;
		/// <summary>
		/// Converter supplied by the creating collection, which turns a stored item into a wrapper.
		/// </summary>
		private AeadCiphers.ObjectConverter Wrap;
		internal SSHPlexOperationEnumerator(System.Collections.IEnumerator enumerator, AeadCiphers.ObjectConverter wrap) {
			m_Enumerator = enumerator; 
			Wrap = wrap;
		}
		protected object WrapHelper(object o) {
			if (o != null)
				return Wrap(o);
			return null;
		}
		/// <summary>
		/// Wraps on every read, so reading Current twice gives two wrapper objects over one inner
		/// object, unless the stored item is already a wrapper.
		/// </summary>
		public SSHPlexOperation Current {
			get {
				return (SSHPlexOperation)WrapHelper(m_Enumerator.Current);
			}
		}
		System.Object System.Collections.IEnumerator.Current { 
			get {
				return WrapHelper(m_Enumerator.Current);
			}
		}
		/// <summary>
		/// Position and any change-during-enumeration behaviour come from the inner enumerator.
		/// </summary>
		public bool MoveNext() { 
			return m_Enumerator.MoveNext(); 
		}
		public void Reset() { 
			m_Enumerator.Reset(); 
		}
		/// <summary>
		/// Only releases the reference to the inner enumerator; nothing else is cleaned up.
		/// </summary>
		public void Dispose() { 
			m_Enumerator = null; 
		}
	}

	public class SSHPlexOperationMapEnumerator : System.Collections.Generic.IEnumerator<System.Collections.Generic.KeyValuePair<object, SSHPlexOperation>> {
		private System.Collections.IEnumerator m_Enumerator;
		private AeadCiphers.ObjectConverter Wrap;
		internal SSHPlexOperationMapEnumerator(System.Collections.IEnumerator enumerator, AeadCiphers.ObjectConverter wrap) {
			m_Enumerator = enumerator; 
			Wrap = wrap;
		}
		protected object WrapHelper(object o) {
			if (o != null)
				return Wrap(o);
			return null;
		}
		public System.Collections.Generic.KeyValuePair<object, SSHPlexOperation> Current {
			get {
				// The inner IDictionary enumerator yields DictionaryEntry items. The key passes
				// through as is, and only the value is wrapped.
				System.Collections.DictionaryEntry de = (System.Collections.DictionaryEntry)m_Enumerator.Current;
				return new System.Collections.Generic.KeyValuePair<object, SSHPlexOperation>(de.Key, (SSHPlexOperation)WrapHelper(de.Value));
			}
		}
		System.Object System.Collections.IEnumerator.Current { 
			get {
				// The non-generic Current returns the wrapped value alone, not a pair, so untyped
				// callers do not get the key.
				System.Collections.DictionaryEntry de = (System.Collections.DictionaryEntry)m_Enumerator.Current;
				return WrapHelper(de.Value);
			}
		}
		public bool MoveNext() { 
			return m_Enumerator.MoveNext(); 
		}
		public void Reset() { 
			m_Enumerator.Reset(); 
		}
		public void Dispose() { 
			m_Enumerator = null; 
		}
	}
	#endregion
	#region SSHPrompt Class

	/// <summary>A prompt matched against text returned from an SSH server.</summary>
	[TypeConverter(typeof(System.ComponentModel.ExpandableObjectConverter))]
	public class SSHPrompt : ICloneable, IDisposable, AeadCiphers.IPropertyDescriber {
		/// <summary>
		/// Inner FileEntry holding the prompt text and echo flag.
		/// </summary>
		private AeadCiphers.FileEntry obj;
		/// <summary>Creates a new SSHPrompt.</summary>
		public SSHPrompt() : base() {
			// Unlike the other wrappers here, callers can create prompts directly, for example to
			// add them to an SSHPromptList.
			obj = new AeadCiphers.FileEntry();
		}

		/// <summary>Creates a new SSHPrompt.</summary>
		public SSHPrompt(string prompt, bool echo) {
			// The prompt text and echo flag are passed to the FileEntry constructor in that order.
			obj = new AeadCiphers.FileEntry(prompt, echo);
		}
		internal SSHPrompt(AeadCiphers.FileEntry obj){
			this.obj = obj;
		}

		internal AeadCiphers.FileEntry Unwrap() {
			return obj;
		}

		/// <summary>Whether the command is echoed.</summary>
		[System.ComponentModel.DefaultValueAttribute(false)]
		public bool Echo {
			get {
				try {
					// Echo is kept through the inner object's IsDirectory accessors.
					return obj.GetIsDirectory();
				}
				catch(AeadCiphers.EngineException e) { throw new RaldaRixException(e); }
			}
			set {
				try {
					obj.SetIsDirectory(value);
				}
				catch(AeadCiphers.EngineException e) { throw new RaldaRixException(e); }
			}
		}

		/// <summary>The prompt to match against the incoming text from the SSH server.</summary>
		[System.ComponentModel.DefaultValueAttribute("")]
		public string Prompt {
			get {
				try {
					// Prompt is kept through the inner object's Name accessors.
					return obj.GetName();
				}
				catch(AeadCiphers.EngineException e) { throw new RaldaRixException(e); }
			}
			set {
				try {
					obj.SetName(value);
				}
				catch(AeadCiphers.EngineException e) { throw new RaldaRixException(e); }
			}
		}

		public void Dispose() {
			if(obj != null && obj is IDisposable)
				((IDisposable)obj).Dispose();
			obj = null;
		}

		public object Clone() {
			return new SSHPrompt((AeadCiphers.FileEntry)obj.Clone());
		}

		[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
		public string[] GetDescriptiveProps() {
			return (obj as AeadCiphers.IPropertyDescriber) != null ? ((AeadCiphers.IPropertyDescriber)obj).GetDescriptiveProps() : new string[0];
		}

		[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
		public bool GetShouldSerialize() {
			return ((obj as AeadCiphers.IPropertyDescriber) != null && ((AeadCiphers.IPropertyDescriber)obj).GetShouldSerialize());
		}
	}

	/// <summary>
	/// Typed and untyped list view over an IList holding FileEntry objects. Unlike
	/// SSHPlexOperationList, it keeps the given list rather than copying it, so edits here change
	/// that list.
	/// </summary>
	public sealed class SSHPromptList : System.ICloneable, System.Collections.Generic.IList<SSHPrompt>, System.Collections.IList {
		private System.Collections.IList m_List;
		private bool readOnly;
		internal SSHPromptList(System.Collections.IList list, bool readOnly) {
			m_List = list;
			this.readOnly = readOnly;
		}
		public void Add(SSHPrompt value) {
			if(readOnly)
				throw new System.NotSupportedException("Operation prohibited: list is read-only.");
			// Among the mutators, only this one translates EngineException into RaldaRixException.
			// Insert, the setters and Add(object) let such errors pass unchanged.
			try {
				m_List.Add(UnwrapHelper(value));
			}
			catch(AeadCiphers.EngineException e) {
				throw new RaldaRixException(e);
			}
		}

		public bool Contains(SSHPrompt value) {
			return m_List.Contains(UnwrapHelper(value));
		}

		/// <summary>
		/// Matches by inner object; the IList convention gives -1 when absent.
		/// </summary>
		public int IndexOf(SSHPrompt value) {
			return m_List.IndexOf(UnwrapHelper(value));
		}

		public void Insert(int index, SSHPrompt value) {
			if(readOnly)
				throw new System.NotSupportedException("Operation prohibited: list is read-only.");
			m_List.Insert(index, UnwrapHelper(value));
		}

		public SSHPrompt this[int index] {
			get {
				// Each read builds a fresh wrapper around the stored FileEntry.
				return (SSHPrompt)WrapHelper(m_List[index]);
			}
			set {
				if(readOnly)
					throw new System.NotSupportedException("Operation prohibited: list is read-only.");
				m_List[index] = UnwrapHelper(value);
			}
		}

		public bool Remove(SSHPrompt value) {
			if(readOnly)
				throw new System.NotSupportedException("Operation prohibited: list is read-only.");
			// Checked before removal because IList.Remove reports nothing.
			bool result = m_List.Contains(UnwrapHelper(value));
			m_List.Remove(UnwrapHelper(value));
			return result;
		}

		/// <summary>
		/// Same stop rule as the other CopyTo methods: copying ends silently once index reaches
		/// array.Length.
		/// </summary>
		public void CopyTo(SSHPrompt[] array, int index) {
			System.Collections.IEnumerator e = GetEnumerator();
			while(e.MoveNext() && index < array.Length) array.SetValue(WrapHelper(e.Current), index++);
		}

		public System.Collections.Generic.IEnumerator<SSHPrompt> GetEnumerator() {
			return new SSHPromptEnumerator(m_List.GetEnumerator(), new AeadCiphers.ObjectConverter(Wrap));
		}

		public int Add(object value) {
			if(readOnly)
				throw new System.NotSupportedException("Operation prohibited: list is read-only.");
			// Accepts an SSHPrompt or a bare FileEntry, since Unwrap passes FileEntry through. Any
			// other type throws InvalidCastException. Returns the inner list's index.
			return m_List.Add(UnwrapHelper(value));
		}

		public bool Contains(object value) {
			return m_List.Contains(UnwrapHelper(value));
		}

		public int IndexOf(object value) {
			return m_List.IndexOf(UnwrapHelper(value));
		}

		public void Insert(int index, object value) {
			if(readOnly)
				throw new System.NotSupportedException("Operation prohibited: list is read-only.");
			m_List.Insert(index, UnwrapHelper(value));
		}

		object System.Collections.IList.this[int index] {
			get {
				return WrapHelper(m_List[index]);
			}
			set {
				if(readOnly)
					throw new System.NotSupportedException("Operation prohibited: list is read-only.");
				m_List[index] = UnwrapHelper(value);
			}
		}

		/// <summary>
		/// Unlike Remove(SSHPrompt), this reports nothing about whether an item was found.
		/// </summary>
		public void Remove(object value) {
			if(readOnly)
				throw new System.NotSupportedException("Operation prohibited: list is read-only.");
			m_List.Remove(UnwrapHelper(value));
		}

		public void CopyTo(System.Array array, int index) {
			// Uses the raw inner enumerator, so WrapHelper does the actual wrapping here.
			System.Collections.IEnumerator e = m_List.GetEnumerator();
			while(e.MoveNext() && index < array.Length) array.SetValue(WrapHelper(e.Current), index++);
		}

		private static object Wrap(object o) {
			if(o is SSHPrompt)
				return o;
			return new SSHPrompt((AeadCiphers.FileEntry)o);
		}

		private static object Unwrap(object o) {
			if(o is AeadCiphers.FileEntry)
				return o;
			return ((SSHPrompt)o).Unwrap();
		}

		private object WrapHelper(object o) {
			if(o != null)
				return Wrap(o);
			return null;
		}

		private object UnwrapHelper(object o) {
			if(o != null)
				return Unwrap(o);
			return null;
		}

		public int Count {
			get {
				return m_List.Count;
			}
		}

		int System.Collections.Generic.ICollection<SSHPrompt>.Count {
			get {
				return this.Count;
			}
		}

		int System.Collections.ICollection.Count {
			get {
				return this.Count;
			}
		}

		/// <summary>
		/// Synchronization state comes from the inner list; this wrapper adds no locking.
		/// </summary>
		public bool IsSynchronized {
			get {
				return m_List.IsSynchronized;
			}
		}

		public object SyncRoot {
			get {
				return m_List.SyncRoot;
			}
		}

		public void AddRange(SSHPromptList coll) {
			// Each item is cloned before adding, so the two lists do not share prompt objects. On
			// a read-only target the first Add throws, so nothing is added.
			foreach(SSHPrompt item in coll) Add((SSHPrompt)item.Clone());
		}

		public void Clear() {
			if(readOnly)
				throw new System.NotSupportedException("Operation prohibited: list is read-only.");
			m_List.Clear();
		}

		void System.Collections.IList.Clear() {
			this.Clear();
		}

		void System.Collections.Generic.ICollection<SSHPrompt>.Clear() {
			this.Clear();
		}

		/// <summary>
		/// Taken from the inner list, independent of the readOnly flag.
		/// </summary>
		public bool IsFixedSize {
			get {
				return m_List.IsFixedSize;
			}
		}

		public bool IsReadOnly {
			get {
				return readOnly;
			}
		}

		bool System.Collections.Generic.ICollection<SSHPrompt>.IsReadOnly {
			get {
				return this.IsReadOnly;
			}
		}

		bool System.Collections.IList.IsReadOnly {
			get {
				return this.IsReadOnly;
			}
		}

		public void RemoveAt(int index) {
			if(readOnly)
				throw new System.NotSupportedException("Operation prohibited: list is read-only.");
			// Index range checks are left to the inner list.
			m_List.RemoveAt(index);
		}

		void System.Collections.Generic.IList<SSHPrompt>.RemoveAt(int index) {
			this.RemoveAt(index);
		}

		void System.Collections.IList.RemoveAt(int index) {
			this.RemoveAt(index);
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
			return new AeadCiphers.WrappingEnumerator(m_List.GetEnumerator(), new AeadCiphers.ObjectConverter(Wrap));
		}

		public object Clone() {
			ScpIO.ObjectList copy = new ScpIO.ObjectList();
			for(int i = 0; i < this.Count; i++) {
				// Reads through the indexer (which wraps), clones the wrapper, then unwraps the
				// clone, so the new ObjectList holds FileEntry objects. The read-only flag is
				// carried over.
				copy.Add(UnwrapHelper(((SSHPrompt)this[i]).Clone()));
			}
			return new SSHPromptList(copy, readOnly);
		}
	}

	public class SSHPromptEnumerator : System.Collections.Generic.IEnumerator<SSHPrompt> {
		private System.Collections.IEnumerator m_Enumerator;
		private AeadCiphers.ObjectConverter Wrap;
		internal SSHPromptEnumerator(System.Collections.IEnumerator enumerator, AeadCiphers.ObjectConverter wrap) {
			m_Enumerator = enumerator; 
			Wrap = wrap;
		}
		protected object WrapHelper(object o) {
			if (o != null)
				return Wrap(o);
			return null;
		}
		public SSHPrompt Current {
			get {
				// Same lazy wrapping as the other enumerators: a new wrapper on each read of
				// Current.
				return (SSHPrompt)WrapHelper(m_Enumerator.Current);
			}
		}
		System.Object System.Collections.IEnumerator.Current { 
			get {
				return WrapHelper(m_Enumerator.Current);
			}
		}
		public bool MoveNext() { 
			return m_Enumerator.MoveNext(); 
		}
		public void Reset() { 
			m_Enumerator.Reset(); 
		}
		public void Dispose() { 
			m_Enumerator = null; 
		}
	}
	#endregion
	#region SSHRTChannel Class

	/// <summary>An open SSH channel.</summary>
	[TypeConverter(typeof(System.ComponentModel.ExpandableObjectConverter))]
	public class SSHRTChannel : ICloneable, IDisposable, AeadCiphers.IPropertyDescriber {
		/// <summary>
		/// Inner channel object. The only settable properties are the forwarding host and port.
		/// </summary>
		private AeadCiphers.ReverseTunnelChannel obj;
		internal SSHRTChannel(AeadCiphers.ReverseTunnelChannel obj){
			this.obj = obj;
		}

		internal AeadCiphers.ReverseTunnelChannel Unwrap() {
			return obj;
		}

		/// <summary>The number of bytes that have been sent through this channel.</summary>
		[System.ComponentModel.DefaultValueAttribute(0)]
		public int BytesSent {
			get {
				try {
					// Read-only counter from the inner channel; engine errors are rethrown as
					// RaldaRixException.
					return obj.GetBytesSent();
				}
				catch(AeadCiphers.EngineException e) {
					throw new RaldaRixException(e); 
				}
			}
		}

		/// <summary>The channel's ID.</summary>
		[System.ComponentModel.DefaultValueAttribute("")]
		public string ChannelId {
			get {
				try {
					return obj.GetChannelId();
				}
				catch(AeadCiphers.EngineException e) {
					throw new RaldaRixException(e); 
				}
			}
		}

		/// <summary>The address the client connected to.</summary>
		[System.ComponentModel.DefaultValueAttribute("")]
		public string ConnectedAddress {
			get {
				try {
					// The accessors are paired crosswise: ConnectedAddress and ConnectedPort read
					// the inner origin accessors, while OriginAddress and OriginPort read the
					// inner connected accessors.
					return obj.GetOriginHost();
				}
				catch(AeadCiphers.EngineException e) {
					throw new RaldaRixException(e); 
				}
			}
		}

		/// <summary>The port the client connected to.</summary>
		[System.ComponentModel.DefaultValueAttribute(0)]
		public int ConnectedPort {
			get {
				try {
					return obj.GetOriginPort();
				}
				catch(AeadCiphers.EngineException e) {
					throw new RaldaRixException(e); 
				}
			}
		}

		/// <summary>The name of the host to which this channel's data should be forwarded.</summary>
		[System.ComponentModel.DefaultValueAttribute("")]
		public string ForwardingHost {
			get {
				try {
					// The forwarding target is stored in the inner LocalHost and LocalPort values.
					return obj.GetLocalHost();
				}
				catch(AeadCiphers.EngineException e) { throw new RaldaRixException(e); }
			}
			set {
				try {
					obj.SetLocalHost(value);
				}
				catch(AeadCiphers.EngineException e) { throw new RaldaRixException(e); }
			}
		}

		/// <summary>The port to which this channel's data should be forwarded.</summary>
		[System.ComponentModel.DefaultValueAttribute(0)]
		public int ForwardingPort {
			get {
				try {
					return obj.GetLocalPort();
				}
				catch(AeadCiphers.EngineException e) { throw new RaldaRixException(e); }
			}
			set {
				try {
					obj.SetLocalPort(value);
				}
				catch(AeadCiphers.EngineException e) { throw new RaldaRixException(e); }
			}
		}

		/// <summary>The address of the party that originated the channel.</summary>
		[System.ComponentModel.DefaultValueAttribute("")]
		public string OriginAddress {
			get {
				try {
					// Reads the inner connected-host value, matching the crosswise pairing noted
					// on ConnectedAddress.
					return obj.GetConnectedHost();
				}
				catch(AeadCiphers.EngineException e) {
					throw new RaldaRixException(e); 
				}
			}
		}

		/// <summary>The port of the party that originated the channel.</summary>
		[System.ComponentModel.DefaultValueAttribute(0)]
		public int OriginPort {
			get {
				try {
					return obj.GetConnectedPort();
				}
				catch(AeadCiphers.EngineException e) {
					throw new RaldaRixException(e); 
				}
			}
		}

		/// <summary>The service type of this channel.</summary>
		[System.ComponentModel.DefaultValueAttribute("")]
		public string Service {
			get {
				try {
					return obj.GetService();
				}
				catch(AeadCiphers.EngineException e) {
					throw new RaldaRixException(e); 
				}
			}
		}

		/// <summary>
		/// Disposes the inner channel only if it implements IDisposable. A wrapper read from a map
		/// shares that object with the map.
		/// </summary>
		public void Dispose() {
			if(obj != null && obj is IDisposable)
				((IDisposable)obj).Dispose();
			obj = null;
		}

		public object Clone() {
			return new SSHRTChannel((AeadCiphers.ReverseTunnelChannel)obj.Clone());
		}

		[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
		public string[] GetDescriptiveProps() {
			return (obj as AeadCiphers.IPropertyDescriber) != null ? ((AeadCiphers.IPropertyDescriber)obj).GetDescriptiveProps() : new string[0];
		}

		[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
		public bool GetShouldSerialize() {
			return ((obj as AeadCiphers.IPropertyDescriber) != null && ((AeadCiphers.IPropertyDescriber)obj).GetShouldSerialize());
		}
	}

	/// <summary>
	/// Same design as SSHPlexOperationMap, over ReverseTunnelChannel values: a shared IDictionary,
	/// wrap on read, unwrap on write, and no read-only check on writes.
	/// </summary>
	public sealed class SSHRTChannelMap : System.ICloneable, System.Collections.Generic.IDictionary<object, SSHRTChannel> {
		private System.Collections.IDictionary map;
		public void Add(object key, SSHRTChannel value) {
			map.Add(key, UnwrapHelper(value));
		}

		public void Add(System.Collections.Generic.KeyValuePair<object, SSHRTChannel> item) {
			Add(item.Key, item.Value);
		}

		public bool ContainsKey(object key) {
			return map.Contains(key);
		}

		public bool Contains(System.Collections.Generic.KeyValuePair<object, SSHRTChannel> item) {
			// Only the key is compared; the pair's value is ignored.
			return map.Contains(item.Key);
		}

		public System.Collections.Generic.ICollection<object> Keys {
			get {
				return new AeadCiphers.KeyCollection(map.Keys, true);
			}
		}

		public bool Remove(object key) {
			// Returns whether the key existed before IDictionary.Remove, which reports nothing.
			bool result = ContainsKey(key);
			map.Remove(key);
			return result;
		}

		public bool TryGetValue(object key, out SSHRTChannel value) {
			bool result = ContainsKey(key);
			// The value is filled even when the key is missing, from the inner indexer through
			// WrapHelper.
			value = this[key];
			return result;
		}

		public void CopyTo(System.Collections.Generic.KeyValuePair<object, SSHRTChannel>[] array, int index) {
			// foreach binds to the public non-generic GetEnumerator and casts each item to the
			// pair type. Writing past the array end is left to Array.SetValue.
			foreach (System.Collections.Generic.KeyValuePair<object, SSHRTChannel> item in this)
				array.SetValue(item, index++);
		}

		public bool Remove(System.Collections.Generic.KeyValuePair<object, SSHRTChannel> item) {
			bool result = ContainsKey(item.Key);
			map.Remove(item.Key);
			return result;
		}

		System.Collections.Generic.IEnumerator<System.Collections.Generic.KeyValuePair<object, SSHRTChannel>> System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<object, SSHRTChannel>>.GetEnumerator() {
			return new SSHRTChannelMapEnumerator(map.GetEnumerator(), new AeadCiphers.ObjectConverter(Wrap));
		}

		public System.Collections.Generic.ICollection<SSHRTChannel> Values {
			get {
				// Values are built with the read-only flag set to true.
				return new SSHRTChannelList(map.Values, true);
			}
		}

		public System.Collections.IEnumerator GetEnumerator() {
			return new AeadCiphers.WrappingDictionaryEnumerator(map.GetEnumerator(), new AeadCiphers.ObjectConverter(Wrap));
		}

		internal SSHRTChannelMap(System.Collections.IDictionary map) {
			this.map = map;
		}

		private static object Wrap(object o) {
			if (o is SSHRTChannel)
				return o;
			// Returns a new wrapper each time, so repeated reads of one key are distinct objects
			// over the same channel.
			return new SSHRTChannel((AeadCiphers.ReverseTunnelChannel)o);
		}

		private static object Unwrap(object o) {
			if (o is AeadCiphers.ReverseTunnelChannel)
				return o;
			// Wrappers stored by Clone are reduced to their inner channel. Null never reaches here
			// because UnwrapHelper filters it.
			return ((SSHRTChannel)o).Unwrap();
		}

		private object WrapHelper(object o) {
			if (o != null)
				return Wrap(o);
			return null;
		}

		private object UnwrapHelper(object o) {
			if (o != null)
				return Unwrap(o);
			return null;
		}
		//System.Collections.Generic.IDictionary<object, SSHRTChannel> members
		public void Clear() {
			map.Clear();
		}

		public bool IsReadOnly {
			get {
				return map.IsReadOnly;
			}
		}

		public SSHRTChannel this[object key] {
			get {
				return (SSHRTChannel)WrapHelper(map[key]);
			}
			set {
				map[key] = UnwrapHelper(value);
			}
		}

		public int Count {
			get {
				return map.Count;
			}
		}
		public object Clone() {
			Hashtable copy = new Hashtable();
			System.Collections.IEnumerator ie = this.Keys.GetEnumerator();
			while(ie.MoveNext()) {
				object key = ie.Current;
				// The copy stores cloned wrappers, not inner channels, so this map's Wrap and
				// Unwrap must accept both forms.
				copy.Add(key, this[key].Clone());
			}
			return new SSHRTChannelMap(copy);
		}
	}
	#endregion
}

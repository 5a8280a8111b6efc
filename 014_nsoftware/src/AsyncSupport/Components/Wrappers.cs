using System.Collections;

namespace FileTransfer
{
	// The enumerators and key views of the async components' lists and maps: the sync half's
	// WrappingEnumerator, WrappingDictionaryEnumerator and KeyCollection, taking the async
	// ValueConverter.

	/// <summary>Enumerates a list, passing each item through the converter (engine object to wrapper).</summary>
	internal class EnumerableWrapper : AeadCiphers.WrappingEnumerator
	{
		public EnumerableWrapper(IEnumerator inner, ValueConverter convert) : base(inner, new AeadCiphers.ObjectConverter(convert)) { }
	}

	/// <summary>Enumerates a map, passing each value through the converter.</summary>
	internal class MapEnumeratorWrapper : AeadCiphers.WrappingDictionaryEnumerator
	{
		public MapEnumeratorWrapper(IDictionaryEnumerator inner, ValueConverter convert) : base(inner, new AeadCiphers.ObjectConverter(convert)) { }
	}

	/// <summary>A view over the keys of a map.</summary>
	internal class KeyCollectionWrapper : AeadCiphers.KeyCollection
	{
		public KeyCollectionWrapper(ICollection keys, bool readOnly) : base(keys, readOnly) { }
	}
}

/*
 * Reads a tree of nodes from a binary file into a StoreContext. The file starts with the two
 * header bytes 7 and 2, followed by the root node written recursively: its qualified name,
 * namespace URI and text as length-prefixed strings, then an attribute count with each attribute's
 * name, URI and value, then a child count followed by the children. All lengths and counts go
 * through ReadInt. Each prefix and URI pair seen is added once to the namespaces list that every
 * node shares.
 */
using System;
using System.IO;
using ScpIO;
namespace AeadCiphers
{
	internal class StoreFileReader
	{
		internal const int IntSize = 4;

		private byte[] intBuffer = new byte[4];

		/// <summary>
		/// This list lives as long as the reader and is never cleared, so pairs from earlier loads
		/// stay in it and are passed to later nodes.
		/// </summary>
		private ObjectList namespaces = new ObjectList();

		public void Load(StoreContext context, string path)
		{
			StreamAdapter stream = null;
			try
			{
				// The file is opened read-only with read sharing. An open failure is wrapped in
				// EngineException, and LoadFromStream closes the stream afterwards.
				stream = StreamAdapter.Wrap(LocalFileInfo.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read));
			}
			catch (Exception ex)
			{
				throw new EngineException(ex);
			}
			LoadFromStream(context, stream, true);
		}

		public void LoadFromStream(StoreContext context, StreamAdapter stream, bool closeStream)
		{
			try
			{
				// The header is checked before the context is cleared, so a file with a wrong
				// header leaves the context untouched. A failure further on leaves the context
				// cleared and marked as loaded.
				VerifyHeader(stream);
				context.Clear();
				context.SetLoaded(true);
				context.SetRoot(ReadNode(stream, context, null));
			}
			catch (Exception ex)
			{
				throw new EngineException(ex);
			}
			finally
			{
				if (closeStream && stream != null)
				{
					// A close error is swallowed so that it cannot replace an exception from the
					// load itself.
					try
					{
						stream.Close();
					}
					catch (IOException)
					{
					}
				}
			}
		}

		private void VerifyHeader(StreamAdapter stream)
		{
			byte[] array = new byte[2];
			// A short read, or any first two bytes other than 7 and 2, fails with code 204.
			bool flag = stream.Read(array, 0, array.Length) == array.Length;
			if (flag)
			{
				flag = array[0] == 7 && array[1] == 2;
			}
			if (!flag)
			{
				throw new EngineException(204, "Invalid signature found in file");
			}
		}

		private StoreNode ReadNode(StreamAdapter stream, StoreContext context, StoreNode parent)
		{
			string qualifiedName = ReadString(stream);
			string namespaceUri = ReadString(stream);
			ResourceLocator locator = CreateLocator(context, qualifiedName, namespaceUri);
			string text = ReadString(stream);
			ObjectList attributes = ReadAttributes(stream, context);
			StoreNode node = new StoreNode(parent, locator, attributes, namespaces, 0, 0);
			node.SetText(text);
			// A negative child count reads no children, whereas a negative attribute count is
			// rejected.
			int childCount = ReadInt(stream);
			for (int i = 0; i < childCount; i++)
			{
				StoreNode child = ReadNode(stream, context, node);
				node.AddChild(child);
			}
			return node;
		}

		private ObjectList ReadAttributes(StreamAdapter stream, StoreContext context)
		{
			int count = ReadInt(stream);
			if (count < 0)
			{
				throw new IOException("Invalid attribute count in file");
			}
			ObjectList attributes = new ObjectList();
			for (int i = 0; i < count; i++)
			{
				attributes.Add(ReadAttribute(stream, context));
			}
			return attributes;
		}

		private XmlAttribute ReadAttribute(StreamAdapter stream, StoreContext context)
		{
			string qualifiedName = ReadString(stream);
			string namespaceUri = ReadString(stream);
			ResourceLocator locator = CreateLocator(context, qualifiedName, namespaceUri);
			string value = ReadString(stream);
			return new XmlAttribute(locator.LocalName, locator.BaseUri, locator.Prefix, value);
		}

		private string ReadString(StreamAdapter stream)
		{
			int length = ReadInt(stream);
			if (length < 0)
			{
				throw new IOException("Invalid string length in file");
			}
			if (length == 0)
			{
				return "";
			}
			// Reads in chunks of at most 8192 bytes; for example, a length of 20000 takes reads of
			// 8192, 8192 and 3616 when the stream returns full chunks. If the stream ends early,
			// the loop stops and the shorter array is decoded without an error.
			byte[] chunk = new byte[Math.Min(length, 8192)];
			MemoryStream collected = new MemoryStream();
			int remaining = length;
			while (remaining > 0)
			{
				int read = stream.Read(chunk, 0, Math.Min(remaining, chunk.Length));
				if (read <= 0)
				{
					break;
				}
				collected.Write(chunk, 0, read);
				remaining -= read;
			}
			byte[] array = collected.ToArray();
			return BufferHelper.GetString(array, 0, array.Length);
		}

		private ResourceLocator CreateLocator(StoreContext context, string qualifiedName, string namespaceUri)
		{
			string localName = qualifiedName;
			int separator = qualifiedName.IndexOf(':');
			string prefix = "";
			// Only a colon after the first character splits the name: "xs:item" gives prefix "xs"
			// and local name "item", while ":item" stays whole with an empty prefix.
			if (separator > 0)
			{
				prefix = BufferHelper.Substring(qualifiedName, 0, separator);
				localName = BufferHelper.SubstringFrom(qualifiedName, separator + 1);
			}
			RegisterNamespace(prefix, namespaceUri);
			return new ResourceLocator(prefix, localName, namespaceUri, qualifiedName);
		}

		private void RegisterNamespace(string prefix, string namespaceUri)
		{
			for (int i = 0; i < namespaces.Count; i++)
			{
				NamedNode known = (NamedNode)namespaces[i];
				if (prefix.Equals(known.GetPrefix()) && namespaceUri.Equals(known.GetNamespaceUri()))
				{
					return;
				}
			}
			namespaces.Add(new NamedNode(namespaceUri, prefix));
		}

		private int ReadInt(StreamAdapter stream)
		{
			int total = 0;
			// A stream read can return fewer bytes than asked for, so this loops until all four
			// arrive and treats the end of the stream as an error.
			while (total < 4)
			{
				int read = stream.Read(intBuffer, total, 4 - total);
				if (read <= 0)
				{
					throw new IOException("Unexpected end of file");
				}
				total += read;
			}
			return BufferHelper.ToInt32(intBuffer, 0, 4);
		}
	}
}

/*
 * Writes a StoreContext's node tree in the binary layout that StoreFileReader reads. It writes the
 * header bytes 7 and 2, then each node's name, namespace URI, text, attributes and children
 * depth-first. WriteInt writes every count and string length.
 */
using System;
using System.IO;
using ScpIO;
namespace AeadCiphers
{
	internal class StoreFileWriter
	{
		public const byte HeaderByteOne = 7;

		public const byte HeaderByteTwo = 2;

		public void Save(StoreContext context, string path)
		{
			StreamAdapter stream = null;
			try
			{
				// FileMode.Create creates the file or truncates an existing one. Errors are
				// wrapped in EngineException, and errors on close are ignored.
				stream = StreamAdapter.Wrap(LocalFileInfo.Open(path, FileMode.Create, FileAccess.ReadWrite, FileShare.Read));
				WriteHeader(stream);
				StoreNode root = context.Root;
				WriteNode(stream, root);
			}
			catch (Exception ex)
			{
				throw new EngineException(ex);
			}
			finally
			{
				if (stream != null)
				{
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

		public void SaveToStream(StoreContext context, StreamAdapter stream)
		{
		}

		private void WriteHeader(StreamAdapter stream)
		{
			byte[] buffer = new byte[2] { 7, 2 };
			stream.Write(buffer, 0, buffer.Length);
		}

		private void WriteNode(StreamAdapter stream, StoreNode node)
		{
			WriteString(stream, node.GetQualifiedName());
			WriteString(stream, node.GetNamespaceUri());
			WriteString(stream, node.GetText());
			WriteInt(stream, node.Attributes.Count);
			for (int i = 0; i < node.Attributes.Count; i++)
			{
				XmlAttribute attribute = (XmlAttribute)node.Attributes[i];
				WriteAttribute(stream, attribute);
			}
			// The count comes from GetChildCount while the children come from the sibling chain.
			// The reader trusts the count, so the two must agree.
			WriteInt(stream, node.GetChildCount());
			for (StoreNode child = node.GetFirstChild(); child != null; child = child.GetNextSibling())
			{
				WriteNode(stream, child);
			}
		}

		private void WriteNamespace(StreamAdapter stream, NamedNode namespaceNode)
		{
			WriteString(stream, namespaceNode.GetPrefix());
			WriteString(stream, namespaceNode.GetNamespaceUri());
		}

		private void WriteAttribute(StreamAdapter stream, XmlAttribute attribute)
		{
			// The prefix is joined back with a colon so that the reader's CreateLocator can split
			// it again; prefix "x" with name "id" is written as "x:id".
			string text = attribute.GetPrefix();
			if (text != null && text.Length > 0)
			{
				WriteString(stream, text + ":" + attribute.GetLocalName());
			}
			else
			{
				WriteString(stream, attribute.GetLocalName());
			}
			WriteString(stream, attribute.GetNamespaceUri());
			WriteString(stream, attribute.GetValue());
		}

		/// <summary>
		/// Null and empty strings are both written as length 0 and read back as "". The prefix is
		/// the byte count, not the character count.
		/// </summary>
		private void WriteString(StreamAdapter stream, string text)
		{
			if (text == null || text.Length == 0)
			{
				WriteInt(stream, 0);
				return;
			}
			byte[] array = BufferHelper.GetBytes(text);
			WriteInt(stream, array.Length);
			stream.Write(array, 0, array.Length);
		}

		private void WriteInt(StreamAdapter stream, int value)
		{
			// These bytes must be the form that the reader's BufferHelper.ToInt32 decodes.
			byte[] array = BufferHelper.IntToBytes(value);
			stream.Write(array, 0, array.Length);
		}
	}
}

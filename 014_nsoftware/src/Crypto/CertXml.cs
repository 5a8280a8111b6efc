using System;
using System.Globalization;
using System.Text;
using System.Xml;
using ScpIO;

namespace AeadCiphers
{
	/// <summary>
	/// A growable text buffer with a read cursor at its start (the callers use it both to build
	/// text and to take a distinguished name apart token by token).
	/// </summary>
	internal partial class DnReader
	{
		private readonly StringBuilder text = new StringBuilder();

		public DnReader() { }

		public DnReader(string value) { SetText(value); }

		// Building.
		public void Append(string value) { text.Append(value); }
		public void Append(char value) { text.Append(value); }

		/// <summary>Replaces the content.</summary>
		public void SetText(string value) { text.Clear(); if (value != null) text.Append(value); }
		public void SetValue(string value) { SetText(value); }

		public void Clear() { text.Clear(); }

		/// <summary>printf-style formatting: %s, %d, %x and %% are understood.</summary>
		public void AppendFormat(string format, object[] args)
		{
			// Index of the next argument; each specifier other than %% uses one argument.
			int next = 0;
			for (int i = 0; i < format.Length; i++)
			{
				char c = format[i];
				// A lone '%' as the last character is copied literally.
				if (c != '%' || i + 1 >= format.Length)
				{
					text.Append(c);
					continue;
				}
				char spec = format[++i];
				if (spec == '%')
				{
					text.Append('%');
					continue;
				}
				// Missing arguments become null. Convert.ToString then gives an empty string, and
				// Convert.ToInt64 gives 0 for %x.
				object arg = args != null && next < args.Length ? args[next++] : null;
				switch (spec)
				{
					case 'x':
						text.Append(Convert.ToInt64(arg, CultureInfo.InvariantCulture).ToString("x", CultureInfo.InvariantCulture));
						break;
					case 'X':
						text.Append(Convert.ToInt64(arg, CultureInfo.InvariantCulture).ToString("X", CultureInfo.InvariantCulture));
						break;
					// %s, %d and any unknown letter all print the argument with invariant culture.
					default:
						text.Append(Convert.ToString(arg, CultureInfo.InvariantCulture));
						break;
				}
			}
		}

		/// <summary>Lines of "offset  hex bytes  text" for the given bytes.</summary>
		public void AppendHexDump(byte[] data, int offset, int length)
		{
			// Ranges are clamped, not checked. An offset past the end or a non-positive length
			// writes nothing.
			if (data == null) return;
			if (offset < 0) offset = 0;
			if (length > data.Length - offset) length = data.Length - offset;
			for (int line = 0; line < length; line += 16)
			{
				// Each line starts on a fresh line, even when the buffer already holds text
				// without a final newline.
				if (text.Length > 0 && text[text.Length - 1] != '\n') text.Append("\r\n");
				// The line label counts from the offset, not from the array start. For example, 20
				// bytes give labels 0000 and 0010, the second line holding 4 bytes.
				text.Append(line.ToString("X4", CultureInfo.InvariantCulture)).Append(": ");
				StringBuilder printable = new StringBuilder();
				for (int i = 0; i < 16; i++)
				{
					if (line + i < length)
					{
						byte b = data[offset + line + i];
						text.Append(b.ToString("X2", CultureInfo.InvariantCulture)).Append(' ');
						printable.Append(b >= 0x20 && b < 0x7f ? (char)b : '.');
					}
					else
					{
						// Pads missing bytes so the printable column lines up on the last, short
						// line.
						text.Append("   ");
					}
				}
				text.Append(' ').Append(printable);
			}
			if (length > 0) text.Append("\r\n");
		}

		public void AppendHexDump(byte[] data) { AppendHexDump(data, 0, data == null ? 0 : data.Length); }

		/// <summary>Appends the bytes as hex digits.</summary>
		public void AppendHex(byte[] data)
		{
			if (data == null) return;
			foreach (byte b in data) text.Append(b.ToString("x2", CultureInfo.InvariantCulture));
		}

		/// <summary>Upper-cases the content.</summary>
		public void MakeUpperCase()
		{
			string value = text.ToString().ToUpperInvariant();
			SetText(value);
		}

		public void TrimEnd()
		{
			int end = text.Length;
			while (end > 0 && char.IsWhiteSpace(text[end - 1])) end--;
			text.Length = end;
		}

		public void SkipWhitespace()
		{
			int start = 0;
			while (start < text.Length && char.IsWhiteSpace(text[start])) start++;
			// Removes the leading whitespace from the buffer itself, because reading always
			// happens at the start.
			if (start > 0) text.Remove(0, start);
		}

		// Reading.
		public int Length() { return text.Length; }

		public char CharAt(int index) { return text[index]; }

		/// <summary>Drops the first count characters.</summary>
		public void Advance(int count)
		{
			// A count at or past the length empties the buffer. Zero or a negative count changes
			// nothing.
			if (count >= text.Length) text.Clear();
			else if (count > 0) text.Remove(0, count);
		}

		public string Remaining() { return text.ToString(); }

		public bool EqualsIgnoreCase(string value)
		{
			return string.Equals(text.ToString(), value, StringComparison.OrdinalIgnoreCase);
		}

		public bool EndsWith(string value)
		{
			return value != null && text.ToString().EndsWith(value, StringComparison.Ordinal);
		}

		public int ToInt()
		{
			int result;
			// Unparsable or out-of-range text gives 0, the same as a real zero.
			return int.TryParse(text.ToString().Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out result) ? result : 0;
		}

		public long ToLong()
		{
			long result;
			return long.TryParse(text.ToString().Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out result) ? result : 0L;
		}

		public string ToText() { return text.ToString(); }
		public override string ToString() { return text.ToString(); }
	}

	/// <summary>A namespace binding seen in a stored document: URI and prefix.</summary>
	internal class NamedNode
	{
		private readonly string namespaceUri;
		private readonly string prefix;

		public NamedNode(string namespaceUri, string prefix)
		{
			this.namespaceUri = namespaceUri ?? "";
			this.prefix = prefix ?? "";
		}

		public string GetNamespaceUri() { return namespaceUri; }
		public string GetPrefix() { return prefix; }

	}

	/// <summary>An element of a stored XML document: name, text, attributes and child elements.</summary>
	internal partial class StoreNode
	{
		private readonly StoreNode parent;
		private readonly ResourceLocator name;
		private readonly ObjectList namespaces;
		private readonly System.Collections.Generic.List<StoreNode> children = new System.Collections.Generic.List<StoreNode>();
		private string text = "";
		private int index = -1;

		public ObjectList Attributes;

		public StoreNode(StoreNode parent, ResourceLocator name, ObjectList attributes, ObjectList namespaces, int line, int column)
		{
			this.parent = parent;
			this.name = name ?? new ResourceLocator();
			Attributes = attributes ?? new ObjectList();
			this.namespaces = namespaces ?? new ObjectList();
		}

		public StoreNode GetParent() { return parent; }

		public string GetQualifiedName() { return name.QualifiedName; }
		public string GetLocalName() { return name.LocalName; }
		public string GetNamespaceUri() { return name.BaseUri; }
		public string GetPrefix() { return name.Prefix; }

		public string GetText() { return text; }
		public void SetText(string value) { text = value ?? ""; }

		/// <summary>
		/// The child's index is recorded here; GetNextSibling depends on it. A node added some
		/// other way has index -1 and no next sibling.
		/// </summary>
		public void AddChild(StoreNode child)
		{
			child.index = children.Count;
			children.Add(child);
		}

		public int GetChildCount() { return children.Count; }

		public StoreNode GetChild(int i) { return children[i]; }

		public StoreNode GetFirstChild() { return children.Count > 0 ? children[0] : null; }

		public StoreNode GetNextSibling()
		{
			if (parent == null || index < 0 || index + 1 >= parent.children.Count) return null;
			return parent.children[index + 1];
		}

		/// <summary>True when the element's (qualified or local) name is the given one.</summary>
		public bool IsNamed(string value)
		{
			// Ordinal, case-sensitive comparison. Either the prefixed or the bare name matches.
			return value != null && (value.Equals(name.QualifiedName) || value.Equals(name.LocalName));
		}

		/// <summary>The first child element with the given name, or null.</summary>
		public StoreNode FindChild(string value)
		{
			foreach (StoreNode child in children)
			{
				if (child.IsNamed(value)) return child;
			}
			return null;
		}

	}

	/// <summary>
	/// A stored XML document: parses XML text (System.Xml) into StoreNode elements, or is filled
	/// by StoreFileReader.
	/// </summary>
	internal partial class StoreContext
	{
		private readonly object owner;
		private readonly object syncRoot;
		private bool loaded;
		private bool ignoreWhitespace;

		public StoreNode Root;

		public StoreContext(object owner, object syncRoot)
		{
			this.owner = owner;
			this.syncRoot = syncRoot ?? new object();
		}

		public void SetRoot(StoreNode root) { Root = root; }

		public void SetLoaded(bool value) { loaded = value; }

		public bool IsLoaded() { return loaded; }

		public void Clear()
		{
			Root = null;
			loaded = false;
		}

		/// <summary>Whitespace-only text is dropped when set.</summary>
		public void SetIgnoreWhitespace(bool value) { ignoreWhitespace = value; }

		/// <summary>Parses the XML text into the node tree.</summary>
		public void Parse(string xml)
		{
			// Cleared first, so a failed parse leaves the context unloaded with no root.
			Clear();
			XmlDocument document = new XmlDocument();
			document.PreserveWhitespace = !ignoreWhitespace;
			// A document with a DTD is rejected as an XmlException, and no external entity is
			// fetched.
			XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
			try
			{
				using (XmlReader reader = XmlReader.Create(new System.IO.StringReader(xml ?? ""), settings))
				{
					document.Load(reader);
				}
			}
			catch (XmlException ex)
			{
				throw new EngineException(271, "Invalid XML data: " + ex.Message);
			}
			// One namespace list is shared by every node of the tree.
			ObjectList namespaces = new ObjectList();
			if (document.DocumentElement != null)
			{
				Root = Convert(document.DocumentElement, null, namespaces);
			}
			// A document with no root element still counts as loaded, with Root null.
			loaded = true;
		}

		private StoreNode Convert(XmlElement element, StoreNode parent, ObjectList namespaces)
		{
			ObjectList attributes = new ObjectList();
			foreach (System.Xml.XmlAttribute attribute in element.Attributes)
			{
				attributes.Add(new XmlAttribute(attribute.LocalName, attribute.NamespaceURI, attribute.Prefix, attribute.Value));
			}
			ResourceLocator name = new ResourceLocator(element.Prefix, element.LocalName, element.NamespaceURI, element.Name);
			StoreNode node = new StoreNode(parent, name, attributes, namespaces, 0, 0);
			StringBuilder text = new StringBuilder();
			foreach (XmlNode child in element.ChildNodes)
			{
				if (child is XmlElement)
				{
					node.AddChild(Convert((XmlElement)child, node, namespaces));
				}
				else if (child is XmlText || child is XmlCDataSection || (!ignoreWhitespace && (child is XmlWhitespace || child is XmlSignificantWhitespace)))
				{
					text.Append(child.Value);
				}
			}
			// With whitespace ignored, the joined text is also trimmed at both ends.
			node.SetText(ignoreWhitespace ? text.ToString().Trim() : text.ToString());
			return node;
		}
	}
}

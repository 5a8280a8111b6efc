/*
 * Holds one attribute's local name, namespace URI, prefix and value, and provides name matching,
 * equality and a text form.
 */
using System;
using ScpIO;
namespace AeadCiphers
{
	internal class XmlAttribute : ArgumentBase
	{
		internal string LocalName;

		internal string NamespaceUri;

		internal string Prefix;

		internal string Value;

		public XmlAttribute(string localName, string namespaceUri, string prefix, string value)
		{
			LocalName = localName;
			NamespaceUri = namespaceUri;
			Prefix = prefix;
			Value = value;
		}

		public XmlAttribute()
		{
			LocalName = "";
			NamespaceUri = "";
			Prefix = "";
			Value = "";
		}

		public string GetLocalName()
		{
			return LocalName;
		}

		public void SetLocalName(string localName)
		{
			LocalName = localName;
		}

		public string GetNamespaceUri()
		{
			return NamespaceUri;
		}

		public void SetNamespaceUri(string namespaceUri)
		{
			NamespaceUri = namespaceUri;
		}

		public string GetPrefix()
		{
			return Prefix;
		}

		public string GetValue()
		{
			return Value;
		}

		public void SetValue(string value)
		{
			Value = value;
		}

		public bool MatchesName(string name)
		{
			// A name with a colon after its first character must equal Prefix:LocalName, or
			// LocalName itself when Prefix is empty. A name without a colon is compared with
			// LocalName only, whatever the prefix. With Prefix "x" and LocalName "id", both "x:id"
			// and "id" match but "y:id" does not.
			if (name.IndexOf(":", StringComparison.Ordinal) > 0)
			{
				if (!name.Equals(Prefix + ":" + LocalName))
				{
					if (Prefix.Length == 0)
					{
						return name.Equals(LocalName);
					}
					return false;
				}
				return true;
			}
			return name.Equals(LocalName);
		}

		public override bool Equals(object other)
		{
			// A string is compared as a name. Another attribute is compared by namespace URI and
			// local name, ignoring prefix and value.
			if (other is string)
			{
				return MatchesName((string)other);
			}
			if (other is XmlAttribute)
			{
				XmlAttribute attribute = (XmlAttribute)other;
				if (NamespaceUri.Equals(attribute.NamespaceUri))
				{
					return LocalName.Equals(attribute.LocalName);
				}
				return false;
			}
			return base.Equals(other);
		}

		public override int GetHashCode()
		{
			return base.GetHashCode();
		}

		public override string ToString()
		{
			HexDumpBuilder builder = new HexDumpBuilder();
			if (Prefix.Length > 0)
			{
				builder.Append(Prefix + ":");
			}
			// Single quotes are used when the value contains a double quote, and nothing is
			// escaped, so the value a"b gives id='a"b'.
			char quote = ((Value.IndexOf("\"", StringComparison.Ordinal) >= 0) ? '\'' : '"');
			builder.Append(LocalName + "=" + quote + Value + quote);
			return builder.Build();
		}

		public override object Clone()
		{
			// Shallow copy; every field is a string.
			return MemberwiseClone();
		}
	}
}

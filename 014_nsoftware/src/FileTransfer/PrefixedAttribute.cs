/*
 * Holds one namespaced attribute as local name, namespace URI, prefix and value, and supports
 * matching by qualified or local name, equality, and text output as prefix:name="value". The
 * parameterless constructor sets every field to an empty string, so calls to Length and Equals on
 * them work; Clone is a shallow member copy.
 */
using System;

namespace FileTransfer {
internal class PrefixedAttribute : CloneableNode {

	internal string LocalName;
	internal string NamespaceUri;
	internal string Prefix;
	internal string Value;

	public PrefixedAttribute(string localName, string namespaceUri, string prefix, string value) {
		LocalName = localName;
		NamespaceUri = namespaceUri;
		Prefix = prefix;
		Value = value;
	}
	
	public PrefixedAttribute() {
		LocalName = "";
		NamespaceUri = "";
		Prefix = "";
		Value = "";
	}

	public string GetLocalName() {
		return LocalName;
	}

	public void SetLocalName(string localName) {
		LocalName = localName;
	}

	public string GetNamespaceUri() {
		return NamespaceUri;
	}

	public void SetNamespaceUri(string namespaceUri) {
		NamespaceUri = namespaceUri;
	}

	public string GetPrefix() {
		return Prefix;
	}

	public string GetValue() {
		return Value;
	}

	public void SetValue(string value) {
		Value = value;
	}

	public bool MatchesName(string name) {
		// A name with a colon after its first character is compared as prefix:local, or to
		// LocalName directly when the prefix is empty; any other name is compared to LocalName
		// only. Example: Prefix "a" with LocalName "x" matches "a:x" and "x" but not "b:x".
		if(name.IndexOf(":", StringComparison.Ordinal) > 0){
			return name.Equals(Prefix + ":" + LocalName) || (Prefix.Length == 0 && name.Equals(LocalName));
		}
		return name.Equals(LocalName);
	}

	/// <summary>
	/// A string compares by name as above; another attribute is equal when namespace URI and local
	/// name match, whatever its prefix and value.
	/// </summary>
	public override bool Equals(object other) {
		if (other is string) {
			return MatchesName((string)other);
		}
		if(other is PrefixedAttribute) {
			PrefixedAttribute attribute = (PrefixedAttribute)other;
			return NamespaceUri.Equals(attribute.NamespaceUri) && LocalName.Equals(attribute.LocalName);
		}
		return base.Equals(other);
	}

	public override int GetHashCode() {
		return base.GetHashCode();
	}

	public override string ToString() {
		CertificateModel.StringAccumulator builder = new CertificateModel.StringAccumulator();
		if (Prefix.Length > 0) {
			builder.Append(Prefix + ":");
		}
		// The value is written without escaping, in single quotes when it contains a double quote
		// and in double quotes otherwise.
		char quote = Value.IndexOf("\"", StringComparison.Ordinal) >= 0 ? '\'' : '"';
		builder.Append(LocalName + "=" + quote + Value + quote);
		return builder.GetText();
	}

	public override object Clone() {
		return base.MemberwiseClone();
	}
} //PrefixedAttribute
} //FileTransfer

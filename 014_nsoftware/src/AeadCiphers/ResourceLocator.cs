/*
 * Stores a name split into prefix, local name and base URI, together with a qualified
 * "prefix:local" form, and compares itself with a path string. SetPrefix and SetLocalName
 * recompute QualifiedName from Prefix and LocalName. The four-string constructor and direct field
 * writes do not, so those callers must keep the fields consistent themselves.
 */
using System;

namespace AeadCiphers {

	internal class ResourceLocator {
		public String LocalName;
		public String Prefix;
		public String BaseUri;
		public String QualifiedName;

		//empty constructor
		public ResourceLocator() {
			this.LocalName = "";
			this.Prefix = "";
			this.BaseUri = "";
			this.QualifiedName = "";
		}
		/// <summary>
		/// The single string serves as both the local name and the qualified name, with an empty
		/// prefix and base URI.
		/// </summary>
		public ResourceLocator(String path) {
			this.LocalName = path;
			this.Prefix = "";
			this.BaseUri = "";
			this.QualifiedName = path;
		}
		/// <summary>
		/// SetPrefix derives QualifiedName, so this constructor needs a non-null prefix.
		/// </summary>
		public ResourceLocator(String prefix, String localName, String baseUri) {
			this.LocalName = localName;
			this.BaseUri = baseUri;
			this.SetPrefix(prefix);
		}
		public ResourceLocator(String prefix, String localName, String baseUri, String qualifiedName) {
			this.LocalName = localName;
			this.Prefix = prefix;
			this.BaseUri = baseUri;
			this.QualifiedName = qualifiedName;
		}
		public ResourceLocator(ResourceLocator file) {
			this.LocalName = file.LocalName;
			this.Prefix = file.Prefix;
			this.BaseUri = file.BaseUri;
			this.QualifiedName = file.QualifiedName;
		}

		//joins the base uri and the local name
		public String BuildUri() {
			// A "/" goes between the parts only when BaseUri is non-empty and does not already end
			// with one. For example, "a/b" + "c" gives "a/b/c", "a/" + "c" gives "a/c", and an
			// empty base gives "c".
			String uri = this.LocalName;
			if (this.BaseUri.Length > 0 && !this.BaseUri.EndsWith("/", StringComparison.Ordinal)) {
				uri = "/" + uri;
			}
			uri = this.BaseUri + uri;
			return uri;
		}

		public void SetPrefix(String prefix) {
			this.Prefix = prefix;
			// With prefix "p" and local name "n" the qualified name is "p:n"; with an empty prefix
			// it is just "n".
			if (this.Prefix.Length > 0) {
				this.QualifiedName = this.Prefix + ":" + this.LocalName;
			} else {
				this.QualifiedName = this.LocalName;
			}
		}

		public void SetLocalName(String path) {
			this.LocalName = path;
			// Calling SetPrefix again keeps QualifiedName in step with the new local name.
			this.SetPrefix(this.Prefix);
		}

		/// <summary>
		/// A match on the qualified name, the local name or the full URI counts. When matchCase is
		/// false the same three tests go through BufferHelper.EqualsIgnoreCase.
		/// </summary>
		public bool Matches(String path, bool matchCase) {
			if (matchCase) {
				return this.QualifiedName.Equals(path) || this.LocalName.Equals(path)
					|| path.Equals(this.BuildUri());
			}
			return BufferHelper.EqualsIgnoreCase(this.QualifiedName, path) || BufferHelper.EqualsIgnoreCase(this.LocalName, path)
				|| BufferHelper.EqualsIgnoreCase(path, this.BuildUri());
		}
	}
}

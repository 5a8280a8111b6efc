/*
 * Holds the settings of one certificate or key entry: text fields such as alias, password, names,
 * algorithms and usage, plus a salt, an iteration count, an encryption flag and an attribute list.
 * Every member is a plain get/set pair with no validation or cross-field logic.
 */
using System;

using ScpIO;

namespace AeadCiphers {
	internal partial class CertificateInfo {
		/// <summary>
		/// Defaults to 0 until SetIterations is called.
		/// </summary>
		private int iterations;
		private bool isEncrypted;

		/// <summary>
		/// The salt defaults to EmptyBytes.Empty until SetSalt is called.
		/// </summary>
		private byte[] salt = EmptyBytes.Empty;

		/// <summary>
		/// All string fields start as "" rather than null, so readers can use them before any
		/// setter runs.
		/// </summary>
		private String alias = "";
		private String password = "";
		private String certificateName = "";
		private String privateKeyName = "";
		private String description = "";
		private String subjectName = "";
		private String issuerName = "";
		private String serialNumber = "";
		private String algorithm = "";
		private String signatureAlgorithm = "";
		private String hashAlgorithm = "";
		private String comment = "";
		private String usage = "";
		private String label = "";
		private String tag = "";

		/// <summary>
		/// GetAttributes returns this same list object, so callers who change it change this
		/// instance's attributes. SetAttributes replaces the reference without copying.
		/// </summary>
		private ObjectList attributes = new ObjectList();

		internal CertificateInfo() {
		}

		public String GetLabel() {
			return this.label;
		}

		public void SetLabel(String value) {
			this.label = value;
		}

		public String GetTag() {
			return this.tag;
		}

		public void SetTag(String value) {
			this.tag = value;
		}

		/// <summary>
		/// Returns the stored array itself, so changes made by the caller reach this object.
		/// </summary>
		public byte[] GetSalt() {
			return this.salt;
		}

		public void SetSalt(byte[] value) {
			// Stores whatever BufferHelper.Copy returns for the given array.
			this.salt = BufferHelper.Copy(value);
		}

		public String GetAlias() {
			return this.alias;
		}

		public void SetAlias(String value) {
			this.alias = value;
		}

		public String GetPassword() {
			return this.password;
		}

		public void SetPassword(String value) {
			this.password = value;
		}

		public ObjectList GetAttributes() {
			return this.attributes;
		}

		/// <summary>
		/// Any value is accepted, including null, which GetAttributes then returns.
		/// </summary>
		public void SetAttributes(ObjectList value) {
			this.attributes = value;
		}

		public String GetCertificateName() {
			return this.certificateName;
		}

		public void SetCertificateName(String value) {
			this.certificateName = value;
		}

		public String GetPrivateKeyName() {
			return this.privateKeyName;
		}

		public void SetPrivateKeyName(String value) {
			this.privateKeyName = value;
		}

		public String GetDescription() {
			return this.description;
		}

		public void SetDescription(String value) {
			this.description = value;
		}

		public int GetIterations() {
			return this.iterations;
		}

		/// <summary>
		/// Stored unchanged; no range is enforced here.
		/// </summary>
		public void SetIterations(int value) {
			this.iterations = value;
		}

		public String GetSubjectName() {
			return this.subjectName;
		}

		public void SetSubjectName(String value) {
			this.subjectName = value;
		}

		public String GetIssuerName() {
			return this.issuerName;
		}

		public void SetIssuerName(String value) {
			this.issuerName = value;
		}

		public String GetSerialNumber() {
			return this.serialNumber;
		}

		public void SetSerialNumber(String value) {
			this.serialNumber = value;
		}

		public String GetAlgorithm() {
			return this.algorithm;
		}

		public void SetAlgorithm(String value) {
			this.algorithm = value;
		}

		public String GetSignatureAlgorithm() {
			return this.signatureAlgorithm;
		}

		public void SetSignatureAlgorithm(String value) {
			this.signatureAlgorithm = value;
		}

		public String GetHashAlgorithm() {
			return this.hashAlgorithm;
		}

		public void SetHashAlgorithm(String value) {
			this.hashAlgorithm = value;
		}

		public String GetUsage() {
			return this.usage;
		}

		public void SetUsage(String value) {
			this.usage = value;
		}

		public String GetComment() {
			return this.comment;
		}

		public void SetComment(String value) {
			this.comment = value;
		}

		public bool GetIsEncrypted() {
			return this.isEncrypted;
		}

		public void SetIsEncrypted(bool value) {
			this.isEncrypted = value;
		}
	}
}

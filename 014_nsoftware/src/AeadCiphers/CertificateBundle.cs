/*
 * Keeps a list of loaded store entries and a selection index, and answers questions about the
 * selected entry's certificate and key. Each entry may hold any of several kinds: archive, pair,
 * bundle, plain certificate, key, single entry or certificate set. Every Is*, Has* and Get* query
 * resolves the selection through GetCurrentEntry, which falls back to the first entry.
 * SelectBySubject either sets the index or, when the list holds one entry, changes the current
 * certificate inside that entry. LoadFromBytes fills the list through
 * PkcsCertificates.LoadStoreData and records the raw bytes, the PEM text and the status.
 * PairKeysWithCertificates merges private keys with matching certificates and moves the merged
 * entries to the front.
 */
using System;
using System.Security.Cryptography;

namespace AeadCiphers {
	internal partial class CertificateBundle {
		/// <summary>
		/// Returns the entry at selectedIndex when that index is in range, otherwise the first
		/// entry, so the cleared selection (-1) still resolves to entries[0]. It returns null only
		/// when the list is empty.
		/// </summary>
		private StoreEntry GetCurrentEntry() {
			if (selectedIndex >= 0 && selectedIndex < entries.Count) {
				return (StoreEntry) (entries[selectedIndex]);
			}
			if (entries.Count <= 0) {
				return null;
			}
			return (StoreEntry) (entries[0]);
		}

		/// <summary>
		/// No range check; callers pass indices from 0 to Count-1.
		/// </summary>
		private StoreEntry GetEntry(int index) {
			return (StoreEntry) (entries[index]);
		}

		/// <summary>
		/// Kinds are tested in the fixed order archive, pair, bundle, single entry, certificate
		/// set, then the plain Certificate field. An entry holding several kinds therefore reports
		/// the first one present, and a key-only entry returns its Certificate field.
		/// </summary>
		public CertificateEntry2 GetSelectedCertificate() {
			StoreEntry entry = GetCurrentEntry();
			if (entry == null) {
				return null;
			}
			if (entry.Archive != null) {
				return entry.Archive.Certificate;
			}
			if (entry.Pair != null) {
				return entry.Pair.Certificate;
			}
			if (entry.Bundle != null) {
				return entry.Bundle.Certificate;
			}
			if (entry.SingleEntry != null) {
				return entry.SingleEntry.Entry;
			}
			if (entry.CertSet != null) {
				return entry.CertSet.Certificate;
			}
			return entry.Certificate;
		}

		public void SelectBySubject(string subject) {
			// The selection is cleared before any check, so a null, empty or "*" subject, or an
			// empty list, leaves selectedIndex at -1 and GetCurrentEntry falls back to the first
			// entry. The subject is stored in every case.
			selectedIndex = -1;
			selectedSubject = subject;
			if (subject == null || subject.Length == 0 || subject.Equals("*") || entries.Count == 0) {
				return;
			}
			// With exactly one entry, selectedIndex stays -1. Instead, the matching certificate
			// inside that entry's archive, bundle or certificate set becomes its current
			// Certificate. Each kind present is searched. A miss throws for an archive or a bundle
			// but is ignored for a certificate set.
			if (entries.Count == 1) {
				if (((StoreEntry) (entries[0])).Archive != null) {
					Pkcs12Archive archive = ((StoreEntry) (entries[0])).Archive;
					int index = PkcsCertificates.FindCertificateIndex(archive.certificates, subject);
					if (index >= 0) {
						archive.Certificate = new CertificateEntry2((CertificateParser) (archive.certificates[index]));
						// The key is loaded into the archive's existing Key object only when the
						// matched certificate has a non-empty local key id.
						if (!BufferHelper.IsEmpty((string) (archive.localKeyIds[index]))) {
							PkcsCertificates.LoadPemKey(archive.Key, archive.GetPrivateKeyForSubject((string) (archive.localKeyIds[index])));
						}
					}
					else {
						throw new EngineException(271, "No certificate in the store matches the given subject.");
					}
				}
				if (((StoreEntry) (entries[0])).Bundle != null) {
					Pkcs7Store2 store = ((StoreEntry) (entries[0])).Bundle;
					int index = PkcsCertificates.FindCertificateIndex(store.Certificates, subject);
					if (index >= 0) {
						store.Certificate = new CertificateEntry2((CertificateParser) (store.Certificates[index]));
					}
					else {
						throw new EngineException(271, "No certificate in the store matches the given subject.");
					}
				}
				if (((StoreEntry) (entries[0])).CertSet != null) {
					BcfksKeyStore keyStore = ((StoreEntry) (entries[0])).CertSet;
					int index = PkcsCertificates.FindCertificateIndex(keyStore.CertificateChain, subject);
					if (index >= 0) {
						keyStore.Certificate = new CertificateEntry2((CertificateParser) (keyStore.CertificateChain[index]));
						// Relies on PrivateKeys sharing its index with CertificateChain.
						PkcsCertificates.LoadPemKey(keyStore.LoadedCertificate, (string) (keyStore.PrivateKeys[index]));
					}
				}
				return;
			}
			// With several entries, one candidate is added for each kind present, in loop order,
			// and a key entry adds a null placeholder. The candidate index found becomes
			// selectedIndex, so it equals the entry index only while each entry adds exactly one
			// candidate. Example: entries [key, cert] give candidates [null, cert]; a match on
			// cert returns 1, which selects entry 1.
			ScpIO.ObjectList candidates = new ScpIO.ObjectList();
			for (int i = 0; i < entries.Count; i++) {
				StoreEntry entry = (StoreEntry) (entries[i]);
				if (entry.Archive != null) {
					candidates.Add(entry.Archive.Certificate.Structure);
				}
				if (entry.Pair != null) {
					candidates.Add(entry.Pair.Certificate.Structure);
				}
				if (entry.Bundle != null) {
					candidates.Add(entry.Bundle.Certificate.Structure);
				}
				if (entry.Certificate != null) {
					candidates.Add(entry.Certificate.Structure);
				}
				if (entry.Key != null) {
					candidates.Add(null);
				}
				if (entry.SingleEntry != null) {
					candidates.Add(entry.SingleEntry.Entry.Structure);
				}
				if (entry.CertSet != null) {
					candidates.Add(entry.CertSet.Certificate.Structure);
				}
			}
			selectedIndex = PkcsCertificates.FindCertificateIndex(candidates, subject);
			if (selectedIndex < 0) {
				throw new EngineException(271, "No certificate in the store matches the given subject.");
			}
		}

		public byte[] GetArchiveBytes() {
			// Expects a non-empty list, because the result of GetCurrentEntry is dereferenced
			// directly.
			if (GetCurrentEntry().Archive != null) {
				return GetCurrentEntry().Archive.rawArchive;
			}
			return EmptyBytes.Empty;
		}

		public byte[] GetCertificateBytes() {
			// Returns an empty array rather than null when nothing is selected.
			if (GetSelectedCertificate() != null) {
				return GetSelectedCertificate().GetEncoded();
			}
			return EmptyBytes.Empty;
		}

		public byte[] GetRawData() {
			return rawData;
		}

		public string GetPemText() {
			return pemText;
		}

		public int GetLoadStatus() {
			return loadStatus;
		}

		public bool IsEmpty() {
			return entries.Count == 0;
		}

		/// <summary>
		/// The Is*Selected checks each test one field of the resolved entry. They can all be true
		/// at once, since an entry may hold several kinds.
		/// </summary>
		public bool IsPkcs12Selected() {
			if (GetCurrentEntry() != null) {
				return GetCurrentEntry().Archive != null;
			}
			return false;
		}

		/// <summary>
		/// Delegates to the selected archive's own flag and is false for any other kind.
		/// </summary>
		public bool HasLegacyEncryption() {
			if (IsPkcs12Selected()) {
				return GetCurrentEntry().Archive.HasLegacyEncryption();
			}
			return false;
		}

		public bool IsKeyCertificatePairSelected() {
			if (GetCurrentEntry() != null) {
				return GetCurrentEntry().Pair != null;
			}
			return false;
		}

		public bool IsCertificateBundleSelected() {
			if (GetCurrentEntry() != null) {
				return GetCurrentEntry().Bundle != null;
			}
			return false;
		}

		public bool IsPlainCertificateSelected() {
			if (GetCurrentEntry() != null) {
				return GetCurrentEntry().Certificate != null;
			}
			return false;
		}

		public bool IsKeySelected() {
			if (GetCurrentEntry() != null) {
				return GetCurrentEntry().Key != null;
			}
			return false;
		}

		public bool IsSingleCertificateEntrySelected() {
			if (GetCurrentEntry() != null) {
				return GetCurrentEntry().SingleEntry != null;
			}
			return false;
		}

		public bool IsCertificateSetSelected() {
			if (GetCurrentEntry() != null) {
				return GetCurrentEntry().CertSet != null;
			}
			return false;
		}

		/// <summary>
		/// Key-type checks go through GetSelectedKey, so an entry holding only a certificate
		/// answers from that certificate's key handle.
		/// </summary>
		public bool HasRsaKey() {
			if (GetSelectedKey() != null) {
				return GetSelectedKey().IsRsa();
			}
			return false;
		}

		public bool HasDsaKey() {
			if (GetSelectedKey() != null) {
				return GetSelectedKey().IsDsa();
			}
			return false;
		}

		public bool HasEcdsaKey() {
			if (GetSelectedKey() != null) {
				return GetSelectedKey().IsEc();
			}
			return false;
		}

		public bool HasEdDsaKey() {
			if (GetSelectedKey() != null) {
				return GetSelectedKey().IsEdwards();
			}
			return false;
		}

		public bool HasPrivateKey() {
			if (GetSelectedKey() != null) {
				return GetSelectedKey().HasPrivateKey();
			}
			return false;
		}

		/// <summary>
		/// Each export method first confirms the key type and throws code 288 otherwise, then
		/// delegates to the selected KeyHandle.
		/// </summary>
		public RSAParameters GetRsaPublicParameters() {
			if (!HasRsaKey()) {
				throw new EngineException(288, "Cannot export RSA key.");
			}
			return GetSelectedKey().GetRsaPublicParameters();
		}

		public RSAParameters GetRsaPrivateParameters() {
			if (!HasRsaKey()) {
				throw new EngineException(288, "Cannot export RSA key.");
			}
			return GetSelectedKey().GetRsaKey();
		}

		public DSAParameters GetDsaPublicParameters() {
			if (!HasDsaKey()) {
				throw new EngineException(288, "Cannot export DSA key.");
			}
			return GetSelectedKey().GetDsaPublicParameters();
		}

		public DSAParameters GetDsaPrivateParameters() {
			if (!HasDsaKey()) {
				throw new EngineException(288, "Cannot export DSA key.");
			}
			return GetSelectedKey().GetDsaKey();
		}

		public EcdsaKey GetEcdsaPublicKey() {
			if (!HasEcdsaKey()) {
				throw new EngineException(288, "Cannot export ECDSA key.");
			}
			return GetSelectedKey().GetEcPublicKey();
		}

		public EcdsaKey GetEcdsaPrivateKey() {
			if (!HasEcdsaKey()) {
				throw new EngineException(288, "Cannot export ECDSA key.");
			}
			return GetSelectedKey().GetEcKey();
		}

		public EcdsaKey GetEdDsaPublicKey() {
			if (!HasEdDsaKey()) {
				throw new EngineException(288, "Cannot export EdDSA key.");
			}
			return GetSelectedKey().GetEdwardsPublicKey();
		}

		public EcdsaKey GetEdDsaPrivateKey() {
			if (!HasEdDsaKey()) {
				throw new EngineException(288, "Cannot export EdDSA key.");
			}
			return GetSelectedKey().GetEdwardsKey();
		}

		/// <summary>
		/// Priority order: key entry, archive (its Key, else its certificate's handle), pair key,
		/// then the certificate handles of bundle, plain certificate, single entry and certificate
		/// set. The first kind present wins.
		/// </summary>
		public KeyHandle GetSelectedKey() {
			if (IsKeySelected()) {
				return GetCurrentEntry().Key;
			}
			if (IsPkcs12Selected()) {
				return GetCurrentEntry().Archive.GetKey();
			}
			if (IsKeyCertificatePairSelected()) {
				return GetCurrentEntry().Pair.Key;
			}
			if (IsCertificateBundleSelected()) {
				return GetCurrentEntry().Bundle.Certificate.Certificate;
			}
			if (IsPlainCertificateSelected()) {
				return GetCurrentEntry().Certificate.Certificate;
			}
			if (IsSingleCertificateEntrySelected()) {
				return GetCurrentEntry().SingleEntry.LoadedCertificate;
			}
			if (IsCertificateSetSelected()) {
				return GetCurrentEntry().CertSet.LoadedCertificate;
			}
			return null;
		}

		/// <summary>
		/// Restores the construction state except loadStatus, which keeps its last value.
		/// </summary>
		public void Reset() {
			entries.Clear();
			selectedSubject = "";
			rawData = EmptyBytes.Empty;
			pemText = "";
			storeInfo.Clear();
			selectedIndex = -1;
		}

		public void LoadFromBase64(string data) {
			// Passes the string's bytes with flag true and no password.
			LoadFromBytes(BufferHelper.GetBytes(data), true, "");
		}

		public void LoadFromBytes(byte[] data, bool flag, string password) {
			// One-element arrays act as out parameters for LoadStoreData's PEM flag and status.
			int[] status = new int[1];
			bool[] isPem = new bool[1];
			PkcsCertificates.LoadStoreData(this, data, flag, password, storeInfo, isPem, status);
			loadStatus = status[0];
			// For PEM input the text is kept and rawData holds its decoded form. Otherwise rawData
			// refers to the caller's array itself.
			if (isPem[0]) {
				pemText = BufferHelper.GetString(data);
				rawData = PkcsCertificates.DecodePem(pemText);
			}
			else {
				rawData = data;
			}
		}

		public void AddEntry(StoreEntry entry) {
			entries.Add(entry);
		}

		public void AddKey(KeyHandle key) {
			StoreEntry entry = new StoreEntry();
			entry.Key = key;
			entries.Add(entry);
		}

		/// <summary>
		/// Removes only the first key entry whose id matches. Breaking right after RemoveAt keeps
		/// the shifted indices from being walked.
		/// </summary>
		public void RemoveKey(string keyId) {
			for (int i = 0; i < entries.Count; i++) {
				StoreEntry entry = (StoreEntry) (entries[i]);
				if (entry.Key != null && entry.Key.GetKeyId().Equals(keyId)) {
					entries.RemoveAt(i);
					break;
				}
			}
		}

		/// <summary>
		/// Returns the first key entry with a matching id, or null.
		/// </summary>
		public KeyHandle FindKey(string keyId) {
			for (int i = 0; i < entries.Count; i++) {
				StoreEntry entry = (StoreEntry) (entries[i]);
				if (entry.Key != null && entry.Key.GetKeyId().Equals(keyId)) {
					return entry.Key;
				}
			}
			return null;
		}

		/// <summary>
		/// The else-if chain takes each entry's first present kind only. Archive, bundle and
		/// certificate-set entries add every certificate they hold, each wrapped in a new
		/// CertificateEntry2. Plain, pair and single entries add their existing CertificateEntry2.
		/// A key entry contributes only when its attributes hold a JWK-CertChain, and each string
		/// in it is parsed as a PEM CERTIFICATE block.
		/// </summary>
		public ScpIO.ObjectList GetAllCertificates() {
			ScpIO.ObjectList result = new ScpIO.ObjectList();
			for (int i = 0; i < entries.Count; i++) {
				StoreEntry entry = (StoreEntry) (entries[i]);
				if (entry.Archive != null) {
					for (int j = 0; j < entry.Archive.certificates.Count; j++) {
						result.Add(new CertificateEntry2((CertificateParser) (entry.Archive.certificates[j])));
					}
				}
				else if (entry.Bundle != null) {
					for (int k = 0; k < entry.Bundle.Certificates.Count; k++) {
						result.Add(new CertificateEntry2((CertificateParser) (entry.Bundle.Certificates[k])));
					}
				}
				else if (entry.Certificate != null) {
					result.Add(entry.Certificate);
				}
				else if (entry.Pair != null) {
					result.Add(entry.Pair.Certificate);
				}
				else if (entry.SingleEntry != null && entry.SingleEntry.Entry != null) {
					result.Add(entry.SingleEntry.Entry);
				}
				else if (entry.CertSet != null) {
					for (int k2 = 0; k2 < entry.CertSet.CertificateChain.Count; k2++) {
						result.Add(new CertificateEntry2((CertificateParser) (entry.CertSet.CertificateChain[k2])));
					}
				}
				else if (entry.Key != null && ThreadWaiter.ContainsKey(entry.Key.Attributes, "JWK-CertChain")) {
					string[] chain = (string[]) (ThreadWaiter.Get(entry.Key.Attributes, "JWK-CertChain"));
					for (int l = 0; l < chain.Length; l++) {
						result.Add(new CertificateEntry2(PkcsCertificates.ExtractPemBlock(chain[l], "CERTIFICATE")));
					}
				}
			}
			return result;
		}

		public string GetStoreName() {
			return storeInfo.ToText();
		}

		public void CreateMissingKey() {
			if (IsPkcs12Selected()) {
				GetCurrentEntry().Archive.CreateMissingKey();
			}
		}

		/// <summary>
		/// For each entry with a private key, every plain-certificate entry with the same public
		/// key is turned into a pair entry and its index is recorded. The key entry itself stays in
		/// the list. A converted entry's Certificate becomes null, so a later key cannot claim it
		/// again.
		/// </summary>
		public bool PairKeysWithCertificates() {
			IndexList paired = new IndexList();
			for (int i = 0; i < entries.Count; i++) {
				if (GetEntry(i).Key != null && GetEntry(i).Key.HasPrivateKey()) {
					KeyHandle publicKey = GetEntry(i).Key.GetPublicCopy();
					for (int j = 0; j < entries.Count; j++) {
						if (GetEntry(j).Certificate != null && GetEntry(j).Certificate.Certificate.HasSamePublicKey(publicKey)) {
							KeyCertificatePair pair = new KeyCertificatePair();
							pair.Key = GetEntry(i).Key;
							pair.Certificate = GetEntry(j).Certificate;
							GetEntry(j).Pair = pair;
							GetEntry(j).Certificate = null;
							paired.Add(j);
						}
					}
				}
			}
			// Each recorded index is shifted by the entries with a higher index that were already
			// moved in front of it. Each paired entry is moved to the front, so paired entries
			// come before the rest.
			for (int k = paired.GetCount() - 1; k >= 0; k--) {
				// Example: paired [1, 3] on [e0, e1, e2, e3]. Moving e3 first gives [e3, e0, e1,
				// e2]. Index 1 then shifts to 2, and moving e1 gives [e1, e3, e0, e2], keeping the
				// recorded order at the front.
				int index = paired.GetAt(k);
				for (int m = k + 1; m < paired.GetCount(); m++) {
					if (paired.GetAt(m) > paired.GetAt(k)) {
						index++;
					}
				}
				StoreEntry entry = GetEntry(index);
				entries.RemoveAt(index);
				entries.InsertAt(entry, 0);
			}
			// True when at least one certificate was paired.
			return paired.GetCount() > 0;
		}

		ScpIO.ObjectList entries = new ScpIO.ObjectList();

		/// <summary>
		/// Last subject passed to SelectBySubject; it is cleared by Reset.
		/// </summary>
		string selectedSubject = "";

		byte[] rawData = EmptyBytes.Empty;

		string pemText = "";

		/// <summary>
		/// Filled by LoadStoreData, rendered by GetStoreName and cleared by Reset.
		/// </summary>
		DnReader storeInfo = new DnReader();

		/// <summary>
		/// -1 means no explicit selection, and GetCurrentEntry then uses entry 0.
		/// </summary>
		int selectedIndex = -1;

		/// <summary>
		/// Stays -1 until the first LoadFromBytes call.
		/// </summary>
		int loadStatus = -1;
	}
}

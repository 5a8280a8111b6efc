/*
 * Reads a PKCS #7 certificate bundle from bytes or a file path, removes an optional PEM-style text
 * armor and decodes the signed-data structure. Each contained certificate is added as a record to
 * a list, which is then reordered into an issuer chain. A caller picks one record by subject name,
 * by wildcard or by raw certificate bytes, and its details are copied into a CertificateInfo
 * descriptor whose export is kept in ResultBytes. Static helpers build a certificates-only
 * signed-data structure and append certificates to it, and the top of the loaded chain can be
 * found by comparing issuer and subject names. Alongside, a lock-guarded Hashtable caches
 * per-certificate entries keyed by a Base64 form of the certificate bytes; stale entries are
 * cleared on lookup, and the oldest entry plus the stale ones are evicted once the capacity is
 * exceeded.
 */
namespace FileTransfer {
   using System;
   /// <summary>
   /// Holds one certificate's raw and encoded bytes with an optional ticket, session key, lifetime
   /// and alias, and timestamps itself on creation and on each update so that freshness and elapsed
   /// time are measured from the clock.
   /// </summary>
   internal class CertificateCacheEntry {
       public const long DefaultLifetime = 36000000L; private byte[] certificateData; private byte[] encodedData;
       /// <summary>
       /// lifetime stays 0, and ticket and sessionKey start as LicenseChecker._gtC until Update is
       /// called; elapsedOffset is added on top of the time measured since created.
       /// </summary>
       long created; string alias; long lifetime; long elapsedOffset; int kind; byte[] sessionKey = LicenseChecker._gtC; byte[] ticket = LicenseChecker._gtC;
       public CertificateCacheEntry(byte[] certificateData, byte[] encodedData) {
         // Only the two byte arrays and the creation time are set here; the alias stays null, so
         // MatchesAlias returns false until SetAlias or Update supplies one.
         this.certificateData=certificateData;this.encodedData=encodedData; this.created=CertificateModel.Clock.Now();
       }
       public void UpdateBasic(byte[] certificateData, byte[] encodedData, byte[] ticket, long lifetime, string alias) {
         // A basic update clears the resume state: elapsed offset 0, kind 0, and the session key
         // reset to LicenseChecker._gtC.
         this.Update(certificateData, encodedData, ticket, lifetime, 0, LicenseChecker._gtC, alias, 0);
       }
       public void Update(byte[] certificateData, byte[] encodedData, byte[] ticket, long lifetime, long elapsedOffset, byte[] sessionKey, string alias, int kind) {
         // Every field is overwritten and created is reset to now, so freshness and elapsed time
         // restart from this call.
         this.certificateData=certificateData;this.encodedData=encodedData; this.created=CertificateModel.Clock.Now(); this.alias=alias;this.lifetime=lifetime;this.elapsedOffset=elapsedOffset;this.sessionKey=sessionKey;this.ticket=ticket;this.kind=kind;
       }
       public byte[] GetCertificateData() {    return this.certificateData;
       }
       public byte[] GetEncodedData() {   return this.encodedData;
       }
       /// <summary>
       /// Resumable when either a positive elapsed offset was carried over or a non-empty session
       /// key is held.
       /// </summary>
       public bool CanResume() {   return (this.elapsedOffset> 0 || this.sessionKey.Length!=0);
       }
       public byte[] GetTicket() {    return this.ticket;
       }
       public byte[] GetSessionKey() {   return this.sessionKey;
       }
       /// <summary>
       /// Example: created at 1000, now 1500 and elapsedOffset 200 gives 700, so time carried over
       /// from an earlier entry is counted in.
       /// </summary>
       public long GetElapsedTicks() {    return CertificateModel.Clock.Now() - this.created + this.elapsedOffset;
       }
       public int GetKind() {    return kind; }
       public void SetAlias(string alias) {    this.alias=alias;
       }
       public bool MatchesAlias(string alias) { 
         // A null argument never matches, even when the stored alias is also null; the comparison
         // is case-sensitive.
         return alias!= null && alias.Equals(this.alias);
       }
       public string GetCacheKey() { 
        // The key depends only on certificateData, so two entries with the same certificate bytes
        // share one slot in SecurityOptions.
        return ComputeKey(this.certificateData);
       }
       public bool IsFresh() {
         // With a ticket present, the entry's own lifetime is used, scaled by 1000 into clock
         // units: lifetime 300 created at 0 stays fresh while the clock reads below 300000.
         if (this.ticket.Length>0) { return CertificateModel.Clock.Now() < this.created + this.lifetime * 1000;
         } else {  
           // Without a ticket, an entry with no certificate bytes is never fresh; otherwise the
           // fixed DefaultLifetime applies.
           if (this.certificateData==null || this.certificateData.Length==0) { 
             return false;
           }
         return CertificateModel.Clock.Now() < this.created + DefaultLifetime;}        
       }
       public bool IsOlderThan(CertificateCacheEntry other) { 
        // A null comparison target counts as newer, which lets the eviction scan adopt its first
        // entry as the oldest so far.
        if (other == null) {       return true;
        }
         // Strictly older only, so with equal creation times the entry scanned first stays the
         // oldest.
         return this.created<other.created;   
       }
       public static string ComputeKey(byte[] data) {
         return StringHelper.GetString(ArticleCodec.EncodeBase64(data, true));
       }
       /// <summary>
       /// Compares byte by byte; a length mismatch returns false before any byte is read.
       /// </summary>
       public bool MatchesCertificate(byte[] data) {
         if (data.Length!=this.certificateData.Length) { return false;
         }
         for (int index=0;index<data.Length; index++) { 
           if (data[index]!=this.certificateData[index]) {
             return false;
           }
         }
         return true;
       }
  }
}

namespace FileTransfer {
   using System;
   using System.Collections;
   using CertificateModel;
   /// <summary>
   /// Cache of CertificateCacheEntry objects keyed by ComputeKey, guarded by syncRoot and bounded
   /// by a capacity that defaults to 200.
   /// </summary>
   internal class SecurityOptions {
       private Hashtable entries = new Hashtable();
       object syncRoot = new object(); public const int DefaultCapacity = 200;
       int capacity = DefaultCapacity;
       public int GetCapacity() { return this.capacity;
       }
       /// <summary>
       /// A new capacity takes effect only on the next Store; entries above it are not removed
       /// here.
       /// </summary>
       public void SetCapacity(int capacity) {    this.capacity= capacity;
       }
       public void Store(CertificateCacheEntry entry) {
         lock (syncRoot) { 
           // An entry with the same key replaces the previous one, so storing the same certificate
           // bytes twice keeps one slot.
           CollectionHelper.Put(this.entries, entry.GetCacheKey(), entry);
           // Eviction runs only once the count goes past the capacity, e.g. on the 201st entry
           // with the default, and it runs inside the same lock.
           if (CollectionHelper.Count(this.entries) > this.capacity) {
             this.EvictEntries();
           }
      }
       }
       public CertificateCacheEntry Lookup(byte[] data) {
         lock (syncRoot) {
           string key = CertificateCacheEntry.ComputeKey(data);
           CertificateCacheEntry entry = (CertificateCacheEntry) CollectionHelper.Get(this.entries, key);
           // Stale entries are cleared on read and reported as absent, so callers receive only
           // fresh entries.
           if (entry != null && !entry.IsFresh()) {
             CollectionHelper.Put(this.entries, key, null); 
             entry = null;
           }
           return entry; } }
       /// <summary>
       /// Called only from Store while syncRoot is held. One pass finds the single oldest non-null
       /// entry and every stale one; both are cleared afterwards, so a full cache loses its oldest
       /// entry even when none has expired.
       /// </summary>
       private void EvictEntries() {
         CertificateCacheEntry oldest = null;
         IEnumerator keys=CollectionHelper.Keys(this.entries);
         // Stale keys are collected here and cleared after the walk, so the table is not changed
         // while its keys are being enumerated.
         AlgorithmList expired=new AlgorithmList();
         while (keys.MoveNext()) {
           string key=(string)keys.Current;
           CertificateCacheEntry entry = (CertificateCacheEntry) CollectionHelper.Get(this.entries, key);
           if (entry != null) {   
             if (!entry.IsFresh()) {
               expired.Add(key);  
             }
             if (entry.IsOlderThan(oldest)) {
                 oldest= entry; 
             }
           }
         }
         // The oldest entry may also be in the expired list; both writes store null for the same
         // key.
         if (oldest!=null) {             CollectionHelper.Put(this.entries, oldest.GetCacheKey(), null);  }
         for (int index = 0; index < expired.Count; index++) {   
           CollectionHelper.Put(this.entries, (string) expired[index], null); 
         }  }
 }
}
namespace FileTransfer {
   using System;
   using System.Globalization;
   using CertificateModel;
   /// <summary>
   /// Loads certificates from a PKCS #7 bundle into the inherited Certificates list and serves them
   /// through the CertificateBase descriptor interface.
   /// </summary>
   internal class Pkcs7CertificateProvider : CertificateBase, ISshChannelSession, System.IDisposable {
       protected internal Pkcs7CertificateProvider() {
       }
       /// <summary>
       /// Turns the input into DER bytes before ParseBlob. A path is read first. Then either a
       /// "BEGIN PKCS7" header at offset 0, or a "PKCS #7 SIGNED DATA" block inside Base64-looking
       /// text, is stripped and decoded; anything else is parsed as given.
       /// </summary>
       public override void SetChannelInfo(int dataType, byte[] data, string option) {
         byte[] beginMarker;
         byte[] endMarker;   
         // With dataType 11, the bytes are a file path. The file must exist (else ErrorOpenFile),
         // and any loading failure is reported as ErrorReadFile; both messages show only the file
         // name.
         if (dataType == 11) {
           string path = StringHelper.GetString(data);
           FilePath file = new FilePath(path);
           if (!CollectionHelper.FileExists(path)) {
             throw new SshException(ErrorOpenFile, "Could not open file (" + file.GetName() + ").");
           }
           try {
             data = CertificateBuilder.LoadStoreData(path);
           }catch (System.Exception) {
             throw new SshException(ErrorReadFile, "Could not read file (" + file.GetName() + ").");
           }
         }
         beginMarker = StringHelper.ToBytes("-----BEGIN PKCS7-----");
         endMarker = StringHelper.ToBytes("-----END PKCS7-----");
         // This armor is recognized only when the header starts at the very first byte; leading
         // whitespace sends the data to the other branch.
         if (ByteAccumulator.RegionEquals(beginMarker, 0, data, 0, beginMarker.Length)) {
           int start;
           int end;
   start = beginMarker.Length;
           // Skips carriage returns and line feeds after the header. Example: the 21-byte header,
           // "\r\n", four Base64 characters, "\r\n", then the footer gives start 23.
           while (start < data.Length && (data[start] == 13 || data[start] == 10))
           { 
   start++;
           }
   end = ByteAccumulator.IndexOf(data, endMarker);
           if (end < 0) {
             throw new SshException(0, "Cannot find '" + "-----END PKCS7-----" + "' in the P7B file.");
           }
           // Steps back from the footer over CR/LF: in that example the footer at 29 moves end
           // through 28 and 27 to 26, so bytes 23..26 are decoded.
           end--;
           while (end >= 0 && (data[end] == 13 || data[end] == 10)) {
             end--;
           }
           // Line breaks inside the body reach DecodeBase64 unchanged; only those around the body
           // are trimmed.
           data = StringHelper.DecodeBase64(StringHelper.SubArray(data, start, end - start + 1));
         }else {
 // The second armor form is searched case-insensitively anywhere in the text, and its footer must
 // come after its header.
 if (StringHelper.IsBase64(data)) {
             string text = StringHelper.GetString(data);
             int begin= text.IndexOf("-----BEGIN PKCS #7 SIGNED DATA-----", StringComparison.OrdinalIgnoreCase);
             if (begin >= 0) {
               int finish=text.IndexOf("-----END PKCS #7 SIGNED DATA-----", begin, StringComparison.OrdinalIgnoreCase);
               if (finish > begin) {
                 begin+="-----BEGIN PKCS #7 SIGNED DATA-----".Length;
                 text=StringHelper.SubstringRange(text, begin, finish);
                 // All whitespace is removed so that wrapped Base64 lines join into one string.
                 text=text.Replace("\r", "").Replace("\n", "").Replace("\t", "").Replace(" ", "");
                 // If decoding fails, the exception is swallowed and the original bytes go on to
                 // ParseBlob unchanged.
                 try {
                   data= StringHelper.FromBase64(text);
                 }catch (System.Exception) {
                 }
               }
             }
 }
}
         this.ParseBlob(data);
       }
       /// <summary>
       /// Decodes the blob as a ContentInfo and requires signed data inside it (error 271
       /// otherwise); each embedded certificate becomes a CertificateRecord with its subject name
       /// cached.
       /// </summary>
       private void ParseBlob(byte[] blob) {
         ContentInfo info;
         SignedData signedData;
         int index;
         CertificateInfo2 certificate;     
         CertificateRecord record;
   info = new ContentInfo();
   info.Decode(blob);
         if (!(info.Content.Inner is SignedData)) {
           throw new SshException(271, "Blob is not a correct PKCS7 structure.");
         }
         signedData = (SignedData) info.Content.Inner;
         index = 0;
         while (index < signedData.Certificates.GetCount()) {
           record = new CertificateRecord();
   certificate = (CertificateInfo2) signedData.Certificates.GetAt(index);
           record.Certificate = certificate;
           record.Subject = GetSubjectName(record.Certificate);
           // Records are appended, so certificates already in the list from earlier loads stay and
           // take part in the chain sort.
           this.Certificates.Add(record);   
   index++;
         }
         this.SortChain(this.Certificates);
       }
       /// <summary>
       /// Builds one chain from the first certificate: issuers found in the pool are put in front
       /// of it, then certificates issued by the last record are appended. A certificate
       /// linked to none of these is kept after the chain, in its original order.
       /// </summary>
       private void SortChain(AlgorithmList chain) {
         AlgorithmList ordered;
         CertificateRecord current;
         if (chain.Count <= 1) {
           return;
         }
   ordered = new AlgorithmList();
   // The first record is the anchor; removing it from the pool keeps FindLink from matching it
   // with itself, e.g. a self-signed certificate.
   current = (CertificateRecord) chain[0];
         chain.RemoveAt(0);
         ordered.Add(current);
         // Each round removes the found issuer from the pool, so the loop ends. Example: pool
         // order leaf, root, intermediate first yields intermediate, leaf and then root,
         // intermediate, leaf.
         while (true) {
           CertificateRecord issuer = this.FindLink(current, chain, true);
           if ( issuer== null) {        break;
           }
   current= issuer;
           ordered.InsertAt(current, 0);
         }
   // Forward linking restarts from the last record, which is still the original first certificate
   // because issuers were inserted in front.
   current = (CertificateRecord) ordered[ordered.Count - 1];
         while (true) {
           CertificateRecord subject= this.FindLink(current, chain, false);
           if (subject== null) { 
             break;
           }
   current= subject;
           ordered.Add(current);
         }
         // The caller's list is refilled in place, so other references to it see the new order.
         for (int index = 0; index < chain.Count; index++) { ordered.Add(chain[index]); }
         chain.Clear();   
         for (int index = 0; index < ordered.Count; index++) {               chain.Add(ordered[index]); }
       }
       /// <summary>
       /// Returns the first candidate whose subject equals the record's issuer (findIssuer true),
       /// or whose issuer equals the record's subject, and removes it from the pool; names are
       /// compared with case-sensitive Equals.
       /// </summary>
       private CertificateRecord FindLink(CertificateRecord record, AlgorithmList pool, bool findIssuer) {
         string subjectName=GetSubjectName(record.Certificate);
         string issuerName=GetIssuerName(record.Certificate);
         if (findIssuer) {
           for (int index = 0; index < pool.Count; index++) {
             CertificateRecord candidate=(CertificateRecord)pool[index];
             string candidateSubject=GetSubjectName(candidate.Certificate);
             if (issuerName.Equals(candidateSubject)) {
               pool.RemoveAt(index);
               return candidate;
             }
           }
         } else {
           for (int index = 0; index < pool.Count; index++) {
             CertificateRecord candidate=(CertificateRecord)pool[index];
             string candidateIssuer=GetIssuerName(candidate.Certificate);
             if (subjectName.Equals(candidateIssuer)) {
               pool.RemoveAt(index);
               return candidate;
             }
           }       
         }
         return null;
       }
       /// <summary>
       /// Examines every record. Exact name matches and byte matches override earlier choices, so
       /// the last such record wins. A byte-identical certificate overrides any name match on the
       /// same record.
       /// </summary>
       public override CertificateInfo CreateDescriptor(string name, byte[] certificate) {       
         CertificateRecord match = null;
         CertificateInfo result;
         for (int index = 0; index < this.Certificates.Count; index++) {
           CertificateRecord record=(CertificateRecord) this.Certificates[index];
           string subject=GetSubjectName(record.Certificate);
           // With "*", each record is assigned in turn, so the last record in the list is chosen.
           if (name.Equals("*")) {
             match= record;
           }else if (StringHelper.EqualsIgnoreCase(subject, name ) || StringHelper.EqualsIgnoreCase(CertificateBuilder.NormalizeDistinguishedName( subject), CertificateBuilder.NormalizeDistinguishedName(name))) {
             match=record;
           } else if (match==null) {    		   
             // Substring search is a fallback used only while nothing has matched, so the first
             // record containing the name (raw or normalized, case-insensitive) is kept unless a
             // later exact or byte match replaces it.
             if (subject.ToLower(CultureInfo.InvariantCulture).IndexOf(name.ToLower(CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase) > -1 || CertificateBuilder.NormalizeDistinguishedName(subject).ToLower(CultureInfo.InvariantCulture).IndexOf(CertificateBuilder.NormalizeDistinguishedName(name.ToLower(CultureInfo.InvariantCulture)), StringComparison.OrdinalIgnoreCase) > -1) {
               match= record;
             }
           } 
           // Runs for each record regardless of the name checks, comparing the PEM-unwrapped input
           // bytes with the record's raw certificate.
           if (StringHelper.BytesEqual(CertificateBuilder.UnwrapPemContent(certificate), GetRawCertificate( record.Certificate))) {  
             match = record;  
           }
         }
    		 result = new CertificateInfo();
         // With no match, error 272 is thrown before ResultBytes is assigned; on success,
         // ResultBytes receives result.ExportKey().
         if (match != null) {
           // The inherited Alias property is also set to the chosen subject and copied into the
           // descriptor.
           Alias=GetSubjectName(match.Certificate);
           byte[] raw= GetRawCertificate(match.Certificate);       
           result.SetEncoded(raw);
           result.SetEffectiveDate(GetNotBeforeText(match.Certificate));
           result.SetExpirationDate(GetNotAfterText(match.Certificate));
           result.SetExtensions(GetKeyUsages(match.Certificate));
           result.SetIssuer(GetIssuerName(match.Certificate));
           result.SetIssuerX500(GetIssuerDisplayName(match.Certificate));
   result.SetSubject(match.Subject);
           result.SetKeyAlgorithm(GetPublicKeyAlgorithm(match.Certificate));
           result.SetKeySize(GetPublicKeySize(match.Certificate));
           result.SetSerialNumber(GetSerialNumber(match.Certificate));
           result.SetSignatureAlgorithm(GetSignatureAlgorithm(match.Certificate));
           result.SetAlias(Alias);   
           result.SetSubjectX500(GetSubjectDisplayName( match.Certificate));
           // The three thumbprints are computed over the same raw bytes stored through SetEncoded.
           result.SetMd5Thumbprint(CertificateBuilder.ComputeSignatureText("MD5", raw));
           result.SetSha1Thumbprint(CertificateBuilder.ComputeSignatureText("SHA1", raw));
           result.SetSha256Thumbprint(CertificateBuilder.ComputeSignatureText("SHA256", raw));
           result.SetVersion(GetVersion(match.Certificate));
           result.SetSource(match.Provider);
         }else{    throw new SshException( 272, "Cannot find specified certificate.");
         }   this.ResultBytes =result.ExportKey();
         return result;
       }
       /// <summary>
       /// Builds an empty certificates-only signed-data container: the outer ContentInfo is typed
       /// as signed data, and the encapsulated content type and content are both marked as not
       /// present.
       /// </summary>
       public static ContentInfo CreateSignedData() {
             ContentInfo info=new ContentInfo();
   info.Content = new TaggedElement();
         SignedData signedData = new SignedData();
         info.Content.Inner = signedData;
         signedData.EncapsulatedContent.ContentType.Oid = "1.2.840.113549.1.7.1";
         signedData.EncapsulatedContent.ContentType.SetPresent(false);
         signedData.EncapsulatedContent.Content.SetPresent(false);
         info.ContentType.Oid="1.2.840.113549.1.7.2";   return info;
       }
       /// <summary>
       /// Appends one certificate, decoded from its encoded bytes, to the signed data of info. When
       /// the tagged content or the SignedData is missing, it is created with the same settings as
       /// in CreateSignedData.
       /// </summary>
       public static void AddCertificate(ContentInfo info, byte[] certificate) {
         CertificateInfo2 entry;
         CertificateRequest request;
         if (info.Content == null) {
           info.Content = new TaggedElement();
         } 
         SignedData signedData=(SignedData) info.Content.Inner;
         if (signedData== null) {
           signedData= new SignedData();
           info.Content.Inner= signedData;
           signedData.EncapsulatedContent.ContentType.Oid = "1.2.840.113549.1.7.1";
           signedData.EncapsulatedContent.ContentType.SetPresent(false);
           signedData.EncapsulatedContent.Content.SetPresent(false);   
         }
   entry = new CertificateInfo2();
   request = new CertificateRequest();
         // The entry is appended only after Decode returns.
         request.Decode(certificate);
         entry.Structure=request;
         signedData.Certificates.Append(entry); 
       }
       /// <summary>
       /// Returns the certificate whose issuer is not the subject of another entry and which issues
       /// at least one of the others, i.e. the top of the chain. A single certificate never
       /// qualifies, because an entry is not compared with itself. Any failure while reading names
       /// yields null.
       /// </summary>
       public byte[] GetRootCertificate() {
           // An empty list gives null without scanning.
           if (this.Certificates.Count==0) {
               return null;
           }
           try {
               // Issuer and subject names are read once up front, so the pairwise scan below only
               // compares strings.
               String[] parentDNs = new String[this.Certificates.Count];
               String[] dns = new String[this.Certificates.Count];
    
               for (int i = 0; i < this.Certificates.Count; i++) {
                   parentDNs[i] = GetIssuerName(((CertificateRecord) this.Certificates[i]).Certificate);
                   dns[i] = GetSubjectName(((CertificateRecord) this.Certificates[i]).Certificate);
               }
               // find item that has no issuer among the others and signs at least one of them
               for (int i = 0; i < this.Certificates.Count; i++) {
                   bool isSigner = false;
                   bool hasParent = false;
                   for (int j = 0; j < this.Certificates.Count; j++) {
                       if (i != j) {
                           if (!isSigner && parentDNs[i].Equals(dns[j])) {
                               isSigner = true;
                           }
                           if (!hasParent && dns[i].Equals(parentDNs[j])) {
                               hasParent = true;
                           }
                       }
                   }
                   // Returns the first qualifying record in list order as raw bytes. Example: with
                   // a leaf, an intermediate and a self-signed root, the root's issuer is its own
                   // subject, so no other subject equals it, and the root issues the intermediate,
                   // so the root is returned.
                   if (!isSigner && hasParent) {
                       return GetRawCertificate(((CertificateRecord) this.Certificates[i]).Certificate);
                   }
               }
               // Reached when no record qualifies, e.g. two certificates with unrelated names.
               return null;
           }catch (System.Exception) {   return null; }
       }
   
}
}

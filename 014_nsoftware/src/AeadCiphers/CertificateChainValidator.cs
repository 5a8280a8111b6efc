/*
 * Validates an X.509 certificate chain and checks it for revocation by CRL, OCSP or both. The
 * setters store file names, store settings and modes. The root, intermediate and store certificate
 * lists are loaded lazily, and a cached list is dropped whenever a setter changes its source or
 * the excluded subjects. ValidateChain builds a chain with BuildChainFrom and scores it with
 * EvaluateChain; when the result reports only an untrusted or incomplete chain, it retries without
 * the root just used. EvaluateChain ends in CheckRevocation, which dispatches to QueryCrl and
 * QueryOcsp. Both download through Fetch, which uses a caller-set IPacketWriter when present and
 * plain HTTP otherwise.
 */
using AeadCiphers;
using ScpIO;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Net.Security;
using System.Net.NetworkInformation;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.IO;

namespace AeadCiphers
{
  internal class CertificateChainValidator
  {
    public const string CrlKeyword = "CRL";
    public const string OcspIssuerKeyword = "OCSP_ISSUER";
    public const string OcspKeyword = "OCSP";
    /// <summary>
    /// Bits of the chain-level flags word built by EvaluateChain: 1 marks a validity-period
    /// failure, 16 a usage or key-usage failure, 32 an untrusted last certificate, 1024 a non-CA
    /// issuer, and 1048576 that CheckRevocation threw; 65536 is only compared against in
    /// ValidateChain's retry loop.
    /// </summary>
    public const int ValidityErrorFlag = 1;
    public const int UsageErrorFlag = 16;
    public const int UntrustedRootFlag = 32;
    public const int PolicyErrorFlag = 1024;
    public const int IncompleteChainFlag = 65536;
    public const int ExceptionErrorFlag = 1048576;
    public const int ValidityOption = 1;
    public const int UsageOption = 16;
    /// <summary>
    /// Values of revocationMode dispatched by CheckRevocation, where 0 turns revocation checking
    /// off; 1 to 3 are also passed as QueryCrl's mode, where 3 makes any URL failure fatal and 1
    /// stops after the first CRL that loads.
    /// </summary>
    public const int RevocationNone = 0;
    public const int RevocationCrl = 1;
    public const int RevocationOcsp = 2;
    public const int RevocationCrlAndOcsp = 3;
    public const int RevocationCrlEndEntity = 4;
    public const int RevocationOcspEndEntity = 5;
    public const int RevocationCrlThenOcsp = 6;
    public const int RevocationOcspThenCrl = 7;
    /// <summary>
    /// Bits that may be combined into revocationMode for CheckRevocation's last branches: 256
    /// checks a CRL when the certificate has one and 512 demands it; 1024 checks OCSP when present
    /// and 2048 demands it.
    /// </summary>
    public const int CrlAvailableFlag = 256;
    public const int CrlMandatoryFlag = 512;
    public const int OcspAvailableFlag = 1024;
    public const int OcspMandatoryFlag = 2048;
    /// <summary>
    /// Used as bit masks in EvaluateChain's option handling: 2 clears the per-certificate validity
    /// bit, 4 the per-certificate untrusted bit, and 32 the chain-level untrusted bit.
    /// </summary>
    public const int SkipValidityFlag = 1;
    public const int SkipSignatureFlag = 2;
    public const int SkipRootFlag = 4;
    public const int SkipPolicyFlag = 8;
    public const int SkipUsageFlag = 16;
    public const int SkipRevocationFlag = 32;
    private string rootFile = "";
    private string intermediateFile = "";
    private string excludedSubjects = "";
    private string storeName = "";
    private bool useStore = true;
    /// <summary>
    /// Date string used for validity and revocation checks; it is read and written through
    /// GetExpectedName and SetExpectedName, and EvaluateChain consults platform trust only while it
    /// is empty.
    /// </summary>
    private string validationDate = "";
    private bool nativeVerify = true;
    private bool includeStore = true;
    private string allowedUsages = "";
    private string proxyAddress = "";
    private int validationOptions;
    private int revocationMode;
    private bool checkPolicy;
    private bool stopAtRoot;
    /// <summary>
    /// Bits tested against validationOptions; ChainModeStandard also serves as the mask that clears
    /// the validity bit. RevokedErrorCode tags an EngineException as a real revocation so that
    /// fallback paths rethrow it instead of trying another source.
    /// </summary>
    private const int ChainModeStandard = 1;
    private const int ChainModeRevocation = 2;
    private const int ChainModeBoth = 3;
    private const int RevokedErrorCode = 900;

    /// <summary>
    /// Lazy caches; null means not loaded yet, or nothing to load because the matching file setting
    /// is empty.
    /// </summary>
    private List<NativeCertificate> rootCertificates;
    private List<NativeCertificate> intermediateCertificates;
    private List<NativeCertificate> storeCertificates;

    /// <summary>
    /// When set, every CRL, OCSP and issuer download goes through its WritePacket instead of HTTP.
    /// </summary>
    private IPacketWriter fetcher;
    public IPacketWriter GetFetcher() {
      return fetcher;
    }
    public void SetFetcher(IPacketWriter value) {
      fetcher = value;
    }
    /// <summary>
    /// Loads once: certificates from rootFile, then the trusted root CA list, then excluded
    /// subjects removed. While rootFile is empty this returns null, which callers treat as having
    /// no roots.
    /// </summary>
    private List<NativeCertificate> GetRootCertificates() {
      if ((rootCertificates == null) && (!BufferHelper.IsEmpty(rootFile))) {
        rootCertificates = PkcsCertificates.LoadCertificatesFromFiles(rootFile);
        rootCertificates.AddRange(PkcsCertificates.GetTrustedRootCaList(useStore));
        RemoveExcluded(rootCertificates, excludedSubjects);
      }
      return rootCertificates;
    }
    /// <summary>
    /// Dropping the cache makes the next GetRootCertificates reload from the new file.
    /// </summary>
    public void SetRootFile(string value) {
      rootFile = value;
      rootCertificates = null;
    }
    /// <summary>
    /// Returns null while intermediateFile is empty; IsTrusted and BuildChainFrom both allow for
    /// that.
    /// </summary>
    private List<NativeCertificate> GetIntermediateCertificates() {
      if ((intermediateCertificates == null) && (!BufferHelper.IsEmpty(intermediateFile))) {
        intermediateCertificates = PkcsCertificates.LoadCertificatesFromFiles(intermediateFile);
        RemoveExcluded(intermediateCertificates, excludedSubjects);
      }
      return intermediateCertificates;
    }
    public void SetIntermediateFile(string value) {
      intermediateFile = value;
      intermediateCertificates = null;
    }
    /// <summary>
    /// All three caches are filtered by the excluded subjects, so each is dropped to be reloaded
    /// and filtered again.
    /// </summary>
    public void SetExcludedSubjects(string value) {
      excludedSubjects = value;
      intermediateCertificates = null;
      rootCertificates = null;
      storeCertificates = null;
    }
    /// <summary>
    /// Unlike the root and intermediate lists, this always loads, using storeName and useStore, and
    /// caches the filtered result.
    /// </summary>
    public List<NativeCertificate> GetStoreCertificates() {
      if (storeCertificates == null) {
        storeCertificates = PkcsCertificates.GetSystemStoreCertificates(storeName, useStore);
        RemoveExcluded(storeCertificates, excludedSubjects);
      }
      return storeCertificates;
    }
    public string GetStoreName() {
      return storeName;
    }
    public void SetStoreName(string value) {
      storeName = value;
      storeCertificates = null;
    }
    public bool GetUseStore() {
      return useStore;
    }
    public void SetUseStore(bool value) {
      useStore = value;
      storeCertificates = null;
    }
    public int GetValidationOptions() {
      return validationOptions;
    }
    public void SetValidationOptions(int value) {
      validationOptions = value;
    }
    public string GetExpectedName() {
      return validationDate;
    }
    public void SetExpectedName(string value) {
      validationDate = value;
   }
    public int GetRevocationMode(int value) {
      return revocationMode;
    }
    public void SetRevocationMode(int value) {
      revocationMode = value;
    }
    public bool GetNativeVerify() {
      return nativeVerify;
   }
    public void SetNativeVerify(bool value) {
      nativeVerify = value;
    }
    public bool GetIncludeStore() {
      return includeStore;
    }
    public void SetIncludeStore(bool value) {
      includeStore = value;
    }
    public void SetCheckPolicy(bool value) {
      checkPolicy = value;
    }
    public bool GetCheckPolicy() {
      return checkPolicy;
      }
    public void SetAllowedUsages(string value) {
      allowedUsages = value;
    }
    public string GetAllowedUsages() {
      return allowedUsages;
    }
    public string GetProxyAddress() {
      return proxyAddress;
    }
    public void SetProxyAddress(string value) {
      proxyAddress = value;
    }
    public void SetStopAtRoot(bool value) {
      stopAtRoot = value;
    }
    public bool GetStopAtRoot() {
      return stopAtRoot;
    }
    /// <summary>
    /// Returns a ChainStatus code and writes statusText[0]; on an exception it writes error[0] and
    /// returns 275. The one-element flags array lets EvaluateChain report its bits back to this
    /// method.
    /// </summary>
    public uint ValidateChain(NativeCertificate certificate, string[] error, string[] statusText) {
      uint status = ChainStatus.ChainValid;
      try {
        int[] flags = new int[1];
        List<NativeCertificate> configuredRoots = GetRootCertificates();
        // A copy is made so that the retry loop can remove roots without changing the cached root
        // list.
        List<NativeCertificate> roots = (configuredRoots != null) ? new List<NativeCertificate>(configuredRoots) : new List<NativeCertificate>();
        List<NativeCertificate> chain = BuildChainFrom(certificate, roots);
        status = EvaluateChain(chain, flags, statusText, null);
        // Retries only while the flags word equals exactly 32 or 65536 and the chain ends in a
        // configured root. Example: with roots A and B and a chain ending in an untrusted A, A is
        // removed and the chain is rebuilt against B. Trimming the original chain in step makes
        // the next pass test its new last certificate.
        while (((flags[0] == 32) || (flags[0] == 65536)) && (roots.Count > 0) && (chain.Count > 1) && roots.Contains(chain[chain.Count - 1])) {
          roots.Remove(chain[chain.Count - 1]);
          chain.RemoveAt(chain.Count - 1);
          List<NativeCertificate> retryChain = BuildChainFrom(certificate, roots);
          String[] retryText = new string[] { "" };
          flags[0] = 0;
          uint retryStatus = EvaluateChain(retryChain, flags, retryText, null);
          // Only a zero status from a retry replaces the first result; otherwise the first status
          // and text are returned.
          if (retryStatus == 0u) {
            status = retryStatus;
            statusText[0] = retryText[0];
            break;
          }
        }
      } catch (Exception ex) {
        // Any exception, including one from EvaluateChain itself, turns into this fixed status
        // with the message attached.
        error[0] = "Error verifying certificate chain: " + EngineException.MessageOf(ex);
        status = 275u;
      }
      return status;
    }
    //This method returns the certificate chain of the given certificate.
    public List<NativeCertificate> BuildChain(NativeCertificate certificate) {
      return BuildChainFrom(certificate, GetRootCertificates());
      }
    /// <summary>
    /// Starts from the certificate's embedded chain, re-created from encoded bytes into a new list
    /// and filtered by excluded subjects. The chain is then completed from the given roots, then
    /// from the intermediate file, then from the system store. The roots pass result is not kept,
    /// so the store is consulted unless the intermediate pass reported completion.
    /// </summary>
    private List<NativeCertificate> BuildChainFrom(NativeCertificate certificate, List<NativeCertificate> roots) {
      List<NativeCertificate> chain = new List<NativeCertificate>();
      NativeCertificate[] embedded = certificate.GetChainWithSelf();
      for (int i = 0; i < embedded.Length; i++) {
        chain.Add(new NativeCertificate(embedded[i].GetEncoded()));
      }
      RemoveExcluded(chain, excludedSubjects);
      bool completed = false;
      //Building the certificate chain from local storage
      if ((roots != null) && (roots.Count > 0)) {
        PkcsCertificates.CompleteChain(chain, roots);
        }  
      if (!BufferHelper.IsEmpty(intermediateFile)) {
        completed = PkcsCertificates.CompleteChain(chain, GetIntermediateCertificates());
      }
      if (includeStore && !completed) {
        PkcsCertificates.CompleteChain(chain, GetStoreCertificates());
      }
      return chain;
    }
    /// <summary>
    /// Writes chain-level bits into flags[0]. When certFlags is non-null, it also ORs
    /// per-certificate bits into it, indexed like the chain: 2 for validity, 4 for untrusted, 8 for
    /// policy or usage, and, from CheckRevocation, 1 for revoked and 16 for other revocation
    /// failures. Returns a ChainStatus code and writes statusText[0].
    /// </summary>
    public uint EvaluateChain(List<NativeCertificate> chain, int[] flags, string[] statusText, int[] certFlags) {
      uint status = ChainStatus.ChainValid;
      // Unless stopAtRoot is set, the chain is cut right after the first certificate that
      // IsTrusted matches; a four-certificate chain whose second entry is in the intermediate list
      // is checked as two certificates.
      if (!stopAtRoot) {
        List<NativeCertificate> trimmed = new List<NativeCertificate>();
        for (int i = 0; i < chain.Count; i++) {
          trimmed.Add(chain[i]);
          if (IsTrusted(chain[i])) {
            break;
          }
        }
        chain = trimmed;
        }
      for (int i = 0; i < chain.Count; i++) {
        // Any nonzero result from CheckValidity counts as outside the validity period.
        if (chain[i].CheckValidity(validationDate) != 0) {
          flags[0] |= 1;
          if (certFlags != null) {
            certFlags[i] |= 2;
          }
        }
      }
      // Every certificate after the leaf must be a CA (else bit 1024) and have a "Certificate
      // Signing" key usage (else bit 16).
      if (checkPolicy) {
        for (int i = 1; i < chain.Count; i++) {
          NativeCertificate issuer = chain[i];
          if (!issuer.GetBasicConstraints().IsCertificateAuthority) {
            flags[0] |= 1024;
            if (certFlags != null) {
              certFlags[i] |= 8;
            }
          }
          if (!issuer.GetKeyUsage().Contains("Certificate Signing")) {
            flags[0] |= 16;
            if (certFlags != null) {
              certFlags[i] |= 8;
            }
          }
        }
      }
      // allowedUsages is a comma-separated list; each name must appear, compared
      // case-insensitively, in the leaf's extended key usage list, or bit 16 is set.
      if (!BufferHelper.IsEmpty(allowedUsages)) {
        string[] required = BufferHelper.Split(allowedUsages, ",");
        string[] present = BufferHelper.Split(chain[0].GetExtendedKeyUsage(), ",");
        for (int i = 0; i < required.Length; i++) {
          if (!BufferHelper.ContainsIgnoreCase(present, required[i])) {
            flags[0] |= 16;
            if (certFlags != null) {
              certFlags[i] |= 8;
            }
          }
        }
      }
      // IsTrusted matches only the intermediate and store lists, so a certificate that is only in
      // the configured roots leaves bit 32 set here.
      bool trusted = IsTrusted(chain[chain.Count - 1]);
      if (!trusted) {
        flags[0] |= 32;
        if (certFlags != null) {
          certFlags[chain.Count - 1] |= 4;
        }
      }
      // Platform trust is asked only when the store is included, the last certificate is untrusted
      // and no fixed date is set. On Windows with nativeVerify, the platform's flags replace the
      // whole word, dropping the bits set above. Elsewhere, results 1 and 4 clear every bit and
      // any other result becomes the word.
      if (includeStore && !trusted && BufferHelper.IsEmpty(validationDate)) {
        //Standard trust
        if (EmptyBytes.IsWindows() && nativeVerify) {
          int nativeFlags = 0;
          int nativeStatus = 0;
          PkcsCertificates.CheckPlatformChain(chain[chain.Count - 1].GetEncoded(), ref nativeFlags, ref nativeStatus);
          flags[0] = nativeFlags;
        } else if (!EmptyBytes.IsWindows() && PkcsCertificates.IsCfAvailable()) {
          byte[][] encoded = new byte[chain.Count][];
          for (int i = 0; i < chain.Count; i++) {
            encoded[i] = chain[i].GetEncoded();
          }
          int result = PkcsCertificates.EvaluateClientTrust(encoded);
          flags[0] = ((result == 1) || (result == 4)) ? 0 : result;
        }
      }
      // Option bit 1 clears the validity bit at chain and certificate level, so expired
      // certificates no longer fail the chain.
      if ((validationOptions & ChainModeStandard) != 0) {
        flags[0] &= ~ChainModeStandard;
        if (certFlags != null) {
          for (int i = 0; i < certFlags.Length; i++) {
            certFlags[i] &= ~SkipSignatureFlag;
          }
        }
      }
      // Option bit 16 forgives an untrusted last certificate, but only when that certificate is
      // self-issued.
      if (((validationOptions & 16) != 0) && chain[chain.Count - 1].IsSelfIssued()) {
        flags[0] &= ~SkipRevocationFlag;
        if (certFlags != null) {
          for (int i = 0; i < certFlags.Length; i++) {
            certFlags[i] &= ~SkipRootFlag;
          }
        }
      }
      // A revocation failure sets the exception bit and takes its status code and text from the
      // exception.
      try {
        CheckRevocation(chain, certFlags);
      } catch (EngineException ex) {
        flags[0] |= ExceptionErrorFlag;
        status = (uint)ex.GetErrorCode();
        statusText[0] = ex.GetMessageText();
      }
      // A validity failure wins over everything, including a revocation error. When no exception
      // bit is set, any remaining nonzero word gives ChainNotTrusted with the untrusted-root text,
      // and a zero word gives ChainValid and "OK".
      if ((flags[0] & 1) != 0) {
        status = ChainStatus.ChainNotTimeValid;
        statusText[0] = "A required certificate is not within its validity period.";
      } else if ((flags[0] & ExceptionErrorFlag) == 0) {
        if (flags[0] != 0) {
          status = ChainStatus.ChainNotTrusted;
          statusText[0] = "A certification chain processed correctly but terminated in a root certificate not trusted by the trust provider.";
        } else if ((flags[0] & 1024) != 0) {
          status = ChainStatus.ChainNotTrusted;
          statusText[0] = "The certificate or one of the certificates in the certificate chain has a policy constraints extension, and one of the issued certificates has a disallowed policy mapping extension or does not have a required issuance policies extension.";
        } else if ((flags[0] & 16) != 0) {
          status = ChainStatus.ChainNotTrusted;
          statusText[0] = "The certificate or certificate chain is not valid for its proposed usage.";
        } else {
          status = ChainStatus.ChainValid;
          statusText[0] = "OK";
        }
      }
      return status;
    }
    /// <summary>
    /// Each comma-separated excluded entry is compared case-insensitively with the whole of
    /// GetSubjectAndAltNames. The list is walked backward so that RemoveAt does not shift entries
    /// still to be visited. An empty exclusion string or a null list returns at once.
    /// </summary>
    private void RemoveExcluded(List<NativeCertificate> certificates, string excluded) {
      if (BufferHelper.IsEmpty(excluded)) {
        return;
      }
      if (certificates == null) {
        return;
      }
      string[] subjects = BufferHelper.SplitList(excluded, ",", true, false);
      for (int i = certificates.Count - 1; i >= 0; i--) {
        for (int j = 0; j < subjects.Length; j++) {
          if (BufferHelper.EqualsIgnoreCase(subjects[j], certificates[i].GetSubjectAndAltNames())) {
            certificates.RemoveAt(i);
            break;
          }
        }
      }
    }
    /// <summary>
    /// Matches the certificate against the intermediate list and, when includeStore is set, the
    /// store list; the root list is not consulted.
    /// </summary>
    private Boolean IsTrusted(NativeCertificate certificate) {
      List<NativeCertificate> candidates = GetIntermediateCertificates();
      if (candidates != null) {
        for (int i = 0; i < candidates.Count; i++) {
          if (PkcsCertificates.IsSameCertificate(certificate, candidates[i])) {
            return true;
          }
        }
      }
      if (includeStore) {
        candidates = GetStoreCertificates();
        if (candidates != null) {
          for (int i = 0; i < candidates.Count; i++) {
            if (PkcsCertificates.IsSameCertificate(certificate, candidates[i])) {
              return true;
            }
          }
        }
      }
      return false;
    }
    /// <summary>
    /// Checks only chain[0]. It returns false for a key-only certificate or one without an OCSP
    /// URL, throwing instead when required is true. Errors are rewrapped with code 280, so a
    /// revocation surfaces with the same code as any other failure.
    /// </summary>
    public bool CheckOcsp(List<NativeCertificate> chain, bool required, string date) {
      NativeCertificate certificate = chain[0];
      if (certificate.IsKeyOnly()) {
        return false;
      }
      if (certificate.GetOcspUrl().Length == 0) {
        if (required) {
          throw new EngineException(280, "OCSP check failed: OCSP is not supported by the certificate.");
        }
        return false;
      }
      NativeCertificate issuer = (chain.Count > 1) ? chain[1] : null;
      try {
        QueryOcsp(certificate, issuer, date);
      } catch (EngineException ex) {
        throw new EngineException(280, ex.GetMessageText());
      }
      return true;
    }
    //This method checks an OCSP responder.
    public void QueryOcsp(NativeCertificate certificate, NativeCertificate issuer, string date) {
      if (certificate.IsKeyOnly()) {
        return;
      }
      string url = certificate.GetOcspUrl();
      if (url.Length == 0) {
        throw new EngineException(280, "OCSP check failed: OCSP is not supported by the certificate.");
          }
      string issuerName = PkcsCertificates.NormalizeDistinguishedName(certificate.GetIssuer());
      string issuerUrl = certificate.GetCaIssuersUrl();
      // When no issuer is given, the certificate's CA issuers URL is fetched as a bundle, and the
      // first entry whose normalized subject equals the certificate's normalized issuer is used.
      if ((issuer == null) && (issuerUrl.Length > 0)) {
        byte[] issuerData = Fetch(certificate, issuer, OcspIssuerKeyword, issuerUrl, null, null);
        if ((issuerData == null) || (issuerData.Length == 0)) {
          throw new EngineException(280, "Failed to get the issuer from the URL: " + issuerUrl);
        }
        CertificateBundle bundle = new CertificateBundle();
        try {
          PkcsCertificates.LoadBundle(bundle, issuerData, "");
      } catch (Exception) {
          throw new EngineException(280, "Failed to decode the issuer certificate");
        }
        ObjectList entries = bundle.GetAllCertificates();
        for (int i = 0; i < entries.Count; i++) {
          NativeCertificate candidate = new NativeCertificate(((CertificateEntry2)entries[i]).GetEncoded());
          string subjectName = PkcsCertificates.NormalizeDistinguishedName(candidate.GetSubject());
          if (issuerName.Equals(subjectName)) {
            issuer = candidate;
            break;
          }
        }
      }
      if (issuer == null) {
        throw new EngineException(280, "Failed to find the issuer of the certificate: " + certificate.GetSubject());
      }
      OcspRequest request = new OcspRequest();
      request.SetIssuer(issuer.GetEncoded());
      request.SetCertificate(certificate.GetEncoded());
      if (!BufferHelper.IsEmpty(proxyAddress)) {
        request.SetProxy(proxyAddress);
      }
      byte[] requestData = request.EncodeRequest();
      // Entries alternate header name and value; HttpFetch reads them in pairs.
      List<string> headers = new List<string>
        {
          "Content-Type",
          "application/ocsp-request"
      };
      byte[] responseData = Fetch(certificate, issuer, OcspKeyword, url, headers, requestData);
      if ((responseData == null) || (responseData.Length == 0)) {
        throw new EngineException(280, "Failed to get a valid response from the OCSP endpoint: " + url);
      }
      request.ParseResponse(responseData);
      List<OcspSingleResponse> responses = request.GetResponses();
      // The response must hold exactly one single response, matching the one certificate asked
      // about.
      if (responses.Count != 1) {
        throw new EngineException(280, "OCSP response doesn't match request");
      }
      OcspSingleResponse single = responses[0];
      // Status 0 is accepted and 1 means revoked; 2 throws "Unknown certificate", and any other
      // value returns without error.
      if (single.CertStatus == RevocationNone) {
        return;
      }
      if (single.CertStatus == RevocationCrl) {
        // With a validation date set, a certificate revoked after that date still passes; without
        // a date, any revocation throws.
        if (!BufferHelper.IsEmpty(date)) {
          DateTime validationTime = DateFormatter.Parse(date);
          DateTime revocationTime = DateFormatter.ParseExact(single.Revocation.RevocationTime, new string[] { "yyyyMMddHHmmss" }, true);
          if (revocationTime.CompareTo(validationTime) > 0) {
            return;
          }
        }
        throw new EngineException(RevokedErrorCode, "The certificate was revoked. The revocation date is: " + single.Revocation.RevocationTime + ". Reason: " + (single.Revocation.RevocationReason).ToString());
      }
      if (single.CertStatus == RevocationOcsp) {
        throw new EngineException(280, "Unknown certificate");
      }
    }
    /// <summary>
    /// The self-issued last certificate of a longer chain is skipped. A certificate without
    /// distribution points either throws, when required, or ends the whole loop, leaving later
    /// certificates unchecked. Errors are rewrapped with code 280.
    /// </summary>
    public void CheckCrl(List<NativeCertificate> chain, bool required, string date) {
      int count = chain.Count;
      if ((count > 1) && chain[count - 1].IsSelfIssued()) {
        count--;
      }
      for (int i = 0; i < count; i++) {
        NativeCertificate current = chain[i];
        NativeCertificate issuer = ((i + 1) < chain.Count) ? chain[i + 1] : null;
        if (current.GetCrlDistributionPoints().Count == 0) {
          if (required) {
            throw new EngineException(280, "CRL check failed: CRL is not supported by the certificate.");
          }
          return;
        }
        try {
          QueryCrl(current, issuer, date, RevocationCrl);
        } catch (EngineException ex) {
          throw new EngineException(280, ex.GetMessageText());
        }
      }
    }
    /// <summary>
    /// Tries each distribution point URL in turn and keeps a comma-joined list of the URLs tried
    /// for the final error. Per-URL failures are swallowed so the next URL is tried, except under
    /// mode 3, which makes any failure fatal. A revocation (900) or code 301 is always rethrown. If
    /// no URL succeeded, the method throws with the list of URLs tried.
    /// </summary>
    private void QueryCrl(NativeCertificate certificate, NativeCertificate issuer, string date, int mode) {
      List<string> urls = certificate.GetCrlDistributionPoints();
      byte[] crlData = null;
      string triedUrls = "";
      int checkedCount = 0;
      for (int i = 0; i < urls.Count; i++) {
        try {
          string url = urls[i];
          triedUrls += ((i > 0) ? ", " : "") + url;
          crlData = Fetch(certificate, issuer, CrlKeyword, url, null, null);
          if ((crlData == null) || (crlData.Length == 0)) {
            throw new EngineException(280,
              "Failed to get a valid response from the CRL endpoint: " + url);
          }
          CertificateRevocationList crl = new CertificateRevocationList();
          crl.Load(crlData);
          // The CRL signature is checked only when the issuer is known; an exception during
          // verification counts as an invalid signature.
          if (issuer != null) {
            bool validSignature = false;
            try {
              validSignature = PkcsCertificates.VerifyHashSignature(issuer, crl.SignatureValue, crl.SignedBody, crl.SignatureAlgorithm);
            } catch (Exception) {
            }
            if (!validSignature) {
              throw new EngineException(280,
                "Invalid signature over the CRL.");
            }
          }
          // Serial numbers are compared as integers, so differing leading bytes in the encodings
          // do not prevent a match.
          byte[] serial = BufferHelper.FromHex(certificate.GetSerialNumber());
          for (int j = 0; j < crl.RevokedSerialNumbers.Count; j++) {
            if (PkcsCertificates.AreEqualIntegers((byte[])crl.RevokedSerialNumbers[j], serial)) {
              // A revocation dated after the validation date ends the scan of this CRL, and the
              // CRL still counts as checked.
              if (!BufferHelper.IsEmpty(date)) {
                DateTime validationTime = DateFormatter.Parse(date);
                DateTime revocationTime = DateFormatter.ParseExact((string)crl.RevocationDates[j], new string[] { "yyyyMMddHHmmss" }, true);
                if (revocationTime.CompareTo(validationTime) > 0) {
                  break;
                }
              }
              throw new EngineException(RevokedErrorCode, "The certificate was revoked. The revocation date is: " + crl.RevocationDates[j]?.ToString());
            }
          }
          checkedCount++;
          // Mode 1 stops after the first CRL that loads; other modes go on to check every listed
          // URL.
          if (mode == ValidityOption) {
            break;
          }
        } catch (EngineException ex) {
          if (mode == RevocationCrlAndOcsp) {
            throw ex;
          }
          if (ex.GetErrorCode() == RevokedErrorCode) {
            throw ex;
          }
          if (ex.GetErrorCode() == 301) {
            throw ex;
          }
        } catch (Exception ex) {
          if (mode == RevocationCrlAndOcsp) {
            throw new EngineException(280, EngineException.MessageOf(ex));
          }
        }
      }
      if (checkedCount == 0) {
        throw new EngineException(280, "Failed to get a valid response from the CRL endpoint: " + triedUrls);
      }
}
    private void CheckRevocation(List<NativeCertificate> chain, int[] certFlags) {

      // Mode 0 or an empty chain means no revocation checks at all.
      if ((revocationMode == 0) || (chain.Count == 0)) {
        return;
      }
      // root CA is always revocation free
      int count = chain.Count;
      NativeCertificate last = chain[count - 1];
      // For leaf, intermediate and self-signed root, only the first two are checked; a last
      // certificate that IsTrusted matches is skipped as well.
      if ((((count > 1) && last.IsSelfIssued())) || IsTrusted(last)) {
        count--;
      }


      EngineException firstError = null;
      for (int i = 0; i < count; i++) {
        try {
          NativeCertificate current = chain[i];
          NativeCertificate issuer = ((i + 1) < chain.Count) ? chain[i + 1] : null;
          bool hasOcsp = !BufferHelper.IsEmpty(current.GetOcspUrl());
          bool hasCrl = current.GetCrlDistributionPoints().Count > 0;
          // CRL-only mode passes mode 3, so any failing distribution point fails this certificate;
          // certificates without a CRL are skipped.
          if (revocationMode == RevocationCrl) {
            if (!hasCrl) {
              continue;
            }
            QueryCrl(current, issuer, validationDate, RevocationCrlAndOcsp);
          } else if (revocationMode == RevocationOcsp) {
            if (!hasOcsp) {
              continue;
            }
            QueryOcsp(current, issuer, validationDate);
          } else if (revocationMode == RevocationCrlAndOcsp) {
            if (hasCrl) {
              QueryCrl(current, issuer, validationDate, RevocationCrlAndOcsp);
            }
            if (hasOcsp) {
              QueryOcsp(current, issuer, validationDate);
            }
          } else if (revocationMode == RevocationCrlEndEntity) {
            if (hasCrl) {
              QueryCrl(current, issuer, validationDate, RevocationOcsp);
            }
          } else if (revocationMode == RevocationOcspEndEntity) {
            if (hasOcsp) {
              QueryOcsp(current, issuer, validationDate);
            }
          } else if (revocationMode == RevocationCrlThenOcsp) {
            if (!hasCrl && !hasOcsp) {
              continue;
            }
            if (hasCrl) {
              try {
                QueryCrl(current, issuer, validationDate,RevocationOcsp);
                continue;
              } catch (EngineException ex) {
                if (ex.GetErrorCode() == RevokedErrorCode) {
                  throw ex;
                }
                if (ex.GetErrorCode() == 301) {
                  throw ex;
                }
              }
            }
            if (hasOcsp) {
              try {
                QueryOcsp(current, issuer, validationDate);
                continue;
              } catch (EngineException ex) {
                if (ex.GetErrorCode() == RevokedErrorCode) {
                  throw ex;
                }
                if (ex.GetErrorCode() == 301) {
                  throw ex;
                }
              }
            }
            throw new EngineException(280,
              "CRL/OCSP check failed for the certificate [" + current.GetSubject() + "]");
          } else if (revocationMode == RevocationOcspThenCrl) {
            if (!hasCrl && !hasOcsp) {
              continue;
            }
            if (hasOcsp) {
              try {
                QueryOcsp(current, issuer, validationDate);
                continue;
              } catch (EngineException ex) {
                if (ex.GetErrorCode() == RevokedErrorCode) {
                  throw ex;
                }
                if (ex.GetErrorCode() == 301) {
                  throw ex;
                }
              }
            }
            if (hasCrl) {
              try {
                QueryCrl(current, issuer, validationDate, RevocationOcsp);
                continue;
              } catch (EngineException ex) {
                if (ex.GetErrorCode() == RevokedErrorCode) {
                  throw ex;
                }
                if (ex.GetErrorCode() == 301) {
                  throw ex;
                }
              }
            }
            throw new EngineException(280,
              "CRL/OCSP check failed for the certificate [" + current.GetSubject() + "]");
          } else if (((revocationMode & 256) != 0) || 
            ((revocationMode & 512) != 0)) {
            if (!hasCrl) {
              if ((revocationMode & 512) != 0) {
                throw new EngineException(280, 
                  "CRL is not available for the certificate [" + current.GetSubject() + "]");
              }
            } else {
              QueryCrl(current, issuer, validationDate, RevocationCrl);
            }
          }
          // The OCSP bits are tested independently, so a mode combining CRL and OCSP bits runs
          // both checks on each certificate.
          if (((revocationMode & 1024) != 0) || 
            ((revocationMode & 2048) != 0)) {
            if (!hasOcsp) {
              if ((revocationMode & 2048) != 0) {
                throw new EngineException(280,
                  "OCSP is not available for the certificate [" + current.GetSubject() + "]");
              }
            } else {
              QueryOcsp(current, issuer, validationDate);
            }
          }
        } catch (EngineException ex) {
          bool revoked = ex.GetErrorCode() == RevokedErrorCode;
          if (revoked) {
            ex = new EngineException(280, ex.GetMessageText());
          }
          if (certFlags == null) {
            throw ex;
          }
          if (firstError == null) {
            firstError = ex;
          }
          certFlags[i] |= revoked ? 1 : 16;
        }
      }
      if (firstError != null) {
        throw firstError;
      }
    }
    /// <summary>
    /// With a fetcher set, the result is read from results[0], so the fetcher must add at least one
    /// entry; otherwise a direct HTTP request is made.
    /// </summary>
    private byte[] Fetch(NativeCertificate
   certificate, NativeCertificate issuer, string kind, string url, 
      List<string> headers, byte[] body) { 
      if (fetcher != null) { 
        List<byte[]> results = new List<byte[]>();   
        FetchViaFetcher(certificate, issuer, kind, url, headers, body, results); 

        return results[0];  
      } 
      return HttpFetch(url, headers, body); 
    }

    /// <summary>
    /// Uses GET without a body and POST with one; a Content-Type pair sets ContentType, while other
    /// pairs become headers. Any exception is swallowed and a non-200 status reads nothing, so
    /// failures return an empty array, which callers treat as no response.
    /// </summary>
    private static byte[] HttpFetch(string url, List<string> headers, byte[] body) {   
      HttpWebRequest request = null;
      HttpWebResponse response = null;
      MemoryStream output = new MemoryStream();
      try {
        request = (HttpWebRequest)WebRequest.Create(url);    
        request.Method = (body == null) ? "GET" : "POST";    
        request.AllowAutoRedirect = true;     
        if (headers != null) {                            
          for (int i = 0; i < headers.Count; i += 2) {
            if (BufferHelper.EqualsIgnoreCase(headers[i], "Content-Type")) {
              request.ContentType = headers[i + 1];
            } else {
              request.Headers.Add(headers[i], headers[i + 1]);
            }
          }
        }
        if (body != null) {                        
          request.GetRequestStream().Write(body, 0, body.Length);     
        }
        response = (HttpWebResponse)request.GetResponse();
        if (response.StatusCode == HttpStatusCode.OK) {     
          Stream stream = response.GetResponseStream();
          byte[] buffer = new byte[4096];
          int read = stream.Read(buffer, 0, buffer.Length);
          while (read > 0) {               
            output.Write(buffer, 0, read);
            read = stream.Read(buffer, 0, buffer.Length);
          }
        }
      }
      catch { }
      finally {
        if (response != null) {
          response.Close();
        }
      }
      return output.ToArray();
    }  
    /// <summary>
    /// Does nothing when no fetcher is set; otherwise the fetcher is expected to append the
    /// downloaded bytes to results.
    /// </summary>
    public void FetchViaFetcher(NativeCertificate certificate, NativeCertificate issuer, string kind, string url, 
      List<string> headers, byte[] body, List<byte[]> results) { 
        if (fetcher != null) {   
        fetcher.WritePacket(certificate, issuer, kind, url, headers, body, results);  
      }
    }
  }
}

/*
 * Decides whether a certificate chain is acceptable. It builds a chain from a certificate and the
 * configured candidate lists, then checks validity periods, CA constraints, key usages and trust.
 * It then checks revocation through CRL downloads and OCSP queries. Candidate lists are loaded
 * lazily from the configured sources and cached in fields; the matching setters drop the cache, so
 * a change takes effect at the next build. VerifyChainAsync drives BuildChainFrom and
 * ValidateChainAsync, which calls CheckRevocationAsync; that dispatches to CheckCrlAsync and
 * CheckOcspAsync, and both fetch bytes through FetchBytesAsync. Failures travel as SshException
 * codes and end up as a numeric result plus a message written into one-element arrays supplied by
 * the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using CertificateModel;

namespace FileTransfer
{
  /// <summary>
  /// Configuration and caches live in plain fields that are read lazily, so reconfiguring during a
  /// verification changes what the later steps of that verification see.
  /// </summary>
  internal class RevocationChecker
  {
    public RevocationChecker()
    {
    }

    /// <summary>
    /// File source read by CertificateBuilder.LoadNativeCertificatesFromFiles for the candidate
    /// list used to extend chains; while it is empty GetCrlCertificates returns null.
    /// </summary>
    private string crlSource = "";

    /// <summary>
    /// File source for certificates that both extend chains and count as trusted in IsTrusted; an
    /// empty value disables both uses.
    /// </summary>
    private string ocspSource = "";

    /// <summary>
    /// Comma-separated subject/alt-name strings; matching certificates are removed from every
    /// loaded candidate list and from each chain BuildChainFrom starts with.
    /// </summary>
    private string excludedSubjects = "";

    /// <summary>
    /// Store source passed to CertificateBuilder.GetStoreCertificates, which is read even when this
    /// is empty.
    /// </summary>
    private string extraSource = "";

    /// <summary>
    /// Passed both to GetStoreCertificates and to GetWindowsIntermediateCas when the lists load.
    /// </summary>
    private bool extraIncluded = true;

    /// <summary>
    /// Point in time used by CheckValidity and as the cutoff for revocation dates; when non-empty
    /// it also skips the platform trust evaluation in ValidateChainAsync.
    /// </summary>
    private string revocationTimeText = "";

    /// <summary>
    /// Source of the cancellation token handed to the service; set directly or picked up by
    /// SetService.
    /// </summary>
    internal ICancellationProvider Context;

    /// <summary>
    /// Consulted only when choosing the platform trust evaluation in ValidateChainAsync.
    /// </summary>
    private bool ocspEnabled = true;

    /// <summary>
    /// Bits that waive findings after validation: NotTimeValidFlag drops time errors, and
    /// ReportDetailFlag drops missing-revocation-data errors when the chain ends in a self-issued
    /// certificate.
    /// </summary>
    private int chainFlags;

    /// <summary>
    /// Either one of the exclusive modes 0 to 7 or a combination of the Required/Available bit
    /// flags, as dispatched in CheckRevocationAsync.
    /// </summary>
    private int revocationMode;

    /// <summary>
    /// Enables the store list for chain extension and for trust, and gates the platform trust
    /// evaluation.
    /// </summary>
    private bool useExtraCertificates = true;

    private bool policyCheck;

    /// <summary>
    /// Comma-separated extended key usages that the leaf must all carry.
    /// </summary>
    private string allowedUsages = "";

    /// <summary>
    /// When false, validation truncates the chain after the first trusted certificate.
    /// </summary>
    private bool skipFilter;

    /// <summary>
    /// Handed to OcspRequestBuilder.SetProxy when non-empty.
    /// </summary>
    private string ocspNonce = "";

    /// <summary>
    /// Cached lists; null means not loaded yet, and for the CRL and OCSP lists also that their
    /// source is empty.
    /// </summary>
    private List<CertificateHandle> crlCertificates;

    private List<CertificateHandle> ocspCertificates;

    private List<CertificateHandle> extraCertificates;

    /// <summary>
    /// Optional fetcher; when set, every CRL, issuer and OCSP download goes through it instead of
    /// HttpGetAsync.
    /// </summary>
    private IFileOperationRequest service;

    /// <summary>
    /// Purpose strings passed to the fetcher so a service can tell CRL, issuer and OCSP downloads
    /// apart.
    /// </summary>
    public const string CrlPurpose = "CRL";

    public const string OcspIssuerPurpose = "OCSP_ISSUER";

    public const string OcspPurpose = "OCSP";

    /// <summary>
    /// Bits accumulated in flags[0] by ValidateChainAsync. ChainRetryFlag is never set by this
    /// class itself; it can only arrive through the platform status that overwrites flags[0].
    /// </summary>
    public const int NotTimeValidFlag = 1;

    public const int NotValidForUsageFlag = 16;

    public const int NoRevocationDataFlag = 32;

    public const int PolicyConstraintFlag = 1024;

    public const int ChainRetryFlag = 65536;

    public const int ChainErrorFlag = 1048576;

    /// <summary>
    /// Bits for chainFlags; ValidateChainAsync tests value 1 (through NotTimeValidFlag) and
    /// ReportDetailFlag.
    /// </summary>
    public const int ReportOnlyFlag = 1;

    public const int ReportDetailFlag = 16;

    /// <summary>
    /// Exclusive revocation modes, compared by equality in CheckRevocationAsync.
    /// </summary>
    public const int RevocationNone = 0;

    public const int CrlOnlyMode = 1;

    public const int OcspOnlyMode = 2;

    public const int CrlThenOcspMode = 3;

    public const int CrlWithFallbackMode = 4;

    public const int OcspWithFallbackMode = 5;

    public const int BothCrlFirstMode = 6;

    public const int BothOcspFirstMode = 7;

    /// <summary>
    /// Bit flags for revocationMode, consulted only when it equals none of the modes 0 to 7.
    /// Required checks a method when the certificate supports it; Available also fails when the
    /// certificate does not support it.
    /// </summary>
    public const int CrlRequiredFlag = 256;

    public const int CrlAvailableFlag = 512;

    public const int OcspRequiredFlag = 1024;

    public const int OcspAvailableFlag = 2048;

    /// <summary>
    /// Per-certificate bits for itemFlags; CheckRevocationAsync sets ItemFlagOne for a revocation
    /// and ItemPolicyBit for any other revocation-check failure, and policy and usage findings set
    /// ItemUsageBit.
    /// </summary>
    public const int ItemFlagOne = 1;

    public const int ItemRevokedBit = 2;

    public const int ItemNoRevocationBit = 4;

    public const int ItemUsageBit = 8;

    public const int ItemPolicyBit = 16;

    public const int ItemSignatureBit = 32;

    /// <summary>
    /// Marks an itemFlags entry whose certificate fails the validity check; cleared again when
    /// chainFlags holds NotTimeValidFlag.
    /// </summary>
    private const int ItemTimeBit = 2;

    /// <summary>
    /// SshException code for a confirmed revocation; lenient paths rethrow it, and code 301,
    /// instead of moving on to another URL or method.
    /// </summary>
    private const int RevokedErrorCode = 900;

    public void SetContext(ICancellationProvider value)
    {
      this.Context = value;
    }

    /// <summary>
    /// Falls back to CancellationToken.None when no context is set, so service calls always receive
    /// a token.
    /// </summary>
    public CancellationToken GetCancellationToken()
    {
      ICancellationProvider provider = this.Context;
      return provider == null ? CancellationToken.None : provider.GetCancellationToken();
    }

    public IFileOperationRequest GetService()
    {
      return this.service;
    }

    /// <summary>
    /// A service that also implements ICancellationProvider becomes the context; otherwise the
    /// previous context is kept.
    /// </summary>
    public void SetService(IFileOperationRequest value)
    {
      this.service = value;
      ICancellationProvider provider = value as ICancellationProvider;
      bool flag = provider != null;
      if (flag)
      {
        this.SetContext(provider);
      }
    }

    /// <summary>
    /// Loads once and caches the certificates from the crlSource files plus the intermediate CAs,
    /// minus the excluded subjects. Returns null while crlSource is empty, which callers must allow
    /// for.
    /// </summary>
    private List<CertificateHandle> GetCrlCertificates()
    {
      bool flag = this.crlCertificates == null && !StringHelper.IsEmpty(this.crlSource);
      if (flag)
      {
        this.crlCertificates = CertificateBuilder.LoadNativeCertificatesFromFiles(this.crlSource);
        this.crlCertificates.AddRange(CertificateBuilder.GetWindowsIntermediateCas(this.extraIncluded));
        this.RemoveExcluded(this.crlCertificates, this.excludedSubjects);
      }
      return this.crlCertificates;
    }

    public void SetCrlSource(string value)
    {
      this.crlSource = value;
      this.crlCertificates = null;
    }

    private List<CertificateHandle> GetOcspCertificates()
    {
      bool flag = this.ocspCertificates == null && !StringHelper.IsEmpty(this.ocspSource);
      if (flag)
      {
        this.ocspCertificates = CertificateBuilder.LoadNativeCertificatesFromFiles(this.ocspSource);
        this.RemoveExcluded(this.ocspCertificates, this.excludedSubjects);
      }
      return this.ocspCertificates;
    }

    public void SetOcspSource(string value)
    {
      this.ocspSource = value;
      this.ocspCertificates = null;
    }

    /// <summary>
    /// Exclusions are applied at load time, so all three cached lists are dropped and reloaded with
    /// the new filter.
    /// </summary>
    public void SetExcludedSubjects(string value)
    {
      this.excludedSubjects = value;
      this.ocspCertificates = null;
      this.crlCertificates = null;
      this.extraCertificates = null;
    }

    /// <summary>
    /// Unlike the other two lists, this one loads whether or not extraSource is empty.
    /// </summary>
    public List<CertificateHandle> GetExtraCertificates()
    {
      bool flag = this.extraCertificates == null;
      if (flag)
      {
        this.extraCertificates = CertificateBuilder.GetStoreCertificates(this.extraSource, this.extraIncluded);
        this.RemoveExcluded(this.extraCertificates, this.excludedSubjects);
      }
      return this.extraCertificates;
    }

    public string GetExtraSource()
    {
      return this.extraSource;
    }

    public void SetExtraSource(string value)
    {
      this.extraSource = value;
      this.extraCertificates = null;
    }

    public bool IsExtraIncluded()
    {
      return this.extraIncluded;
    }

    public void SetExtraIncluded(bool value)
    {
      this.extraIncluded = value;
      this.extraCertificates = null;
    }

    public int GetChainFlags()
    {
      return this.chainFlags;
    }

    public void SetChainFlags(int value)
    {
      this.chainFlags = value;
    }

    public string GetRevocationTimeText()
    {
      return this.revocationTimeText;
    }

    public void SetRevocationTimeText(string value)
    {
      this.revocationTimeText = value;
    }

    public int GetRevocationMode(int value)
    {
      return this.revocationMode;
    }

    public void SetRevocationMode(int value)
    {
      this.revocationMode = value;
    }

    public bool IsOcspEnabled()
    {
      return this.ocspEnabled;
    }

    public void SetOcspEnabled(bool value)
    {
      this.ocspEnabled = value;
    }

    public bool IsUseExtraCertificates()
    {
      return this.useExtraCertificates;
    }

    public void SetUseExtraCertificates(bool value)
    {
      this.useExtraCertificates = value;
    }

    public void SetPolicyCheck(bool value)
    {
      this.policyCheck = value;
    }

    public bool IsPolicyCheck()
    {
      return this.policyCheck;
    }

    public void SetAllowedUsages(string value)
    {
      this.allowedUsages = value;
    }

    public string GetAllowedUsages()
    {
      return this.allowedUsages;
    }

    public string GetOcspNonce()
    {
      return this.ocspNonce;
    }

    public void SetOcspNonce(string value)
    {
      this.ocspNonce = value;
    }

    public void SetSkipFilter(bool value)
    {
      this.skipFilter = value;
    }

    public bool IsSkipFilter()
    {
      return this.skipFilter;
    }

    /// <summary>
    /// Returns the validation result for certificate. messages[0] receives the outcome text, while
    /// errors[0] is written only when an exception escapes, in which case the result is 275. Both
    /// arrays need at least one element.
    /// </summary>
    public async Task<uint> VerifyChainAsync(CertificateHandle certificate, string[] errors, string[] messages)
    {
      uint result = TlsKeyConstants.ChainValid;
      try
      {
        List<CertificateHandle> configuredCandidates = this.GetCrlCertificates();
        // Works on a copy, so the retry loop can drop candidates without altering the cached list.
        List<CertificateHandle> candidates = (configuredCandidates != null) ? new List<CertificateHandle>(configuredCandidates) : new List<CertificateHandle>();
        List<CertificateHandle> chain = this.BuildChainFrom(certificate, candidates);
        // flags[0] collects the bit findings of ValidateChainAsync. No itemFlags array is passed,
        // so the first revocation failure throws inside validation instead of being recorded per
        // item.
        int[] flags = new int[1];
        Task<uint> task2 = this.ValidateChainAsync(chain, flags, messages, null);
        bool flag = task2 != null;
        if (flag)
        {
          result = await task2.ConfigureAwait(false);
        }
        // Retries while the findings are exactly missing revocation data or the retry bit. Each
        // pass removes the current top of the first chain from the candidates and rebuilds.
        // Example: for [leaf, inter, rootA] with rootA a candidate, the retry runs without rootA;
        // if it still fails and inter is a candidate, inter goes next.
        while (flags[0] == NoRevocationDataFlag || flags[0] == ChainRetryFlag)
        {
          // Stops when no candidates remain, the first chain is down to one certificate, or its
          // top did not come from the candidates, because removing it would change nothing.
          bool flag2 = candidates.Count <= 0 || chain.Count <= 1 || !candidates.Contains(chain[chain.Count - 1]);
          if (flag2)
          {
            break;
          }
          candidates.Remove(chain[chain.Count - 1]);
          chain.RemoveAt(chain.Count - 1);
          List<CertificateHandle> retryChain = this.BuildChainFrom(certificate, candidates);
          // Retry messages go to a separate array and are copied out only on success, so otherwise
          // the first attempt's message stands.
          string[] retryMessages = new string[]
          {
                        ""
          };
          // Reset so that the loop condition reflects only the findings of this retry.
          flags[0] = 0;
          Task<uint> task3 = this.ValidateChainAsync(retryChain, flags, retryMessages, null);
          bool flag3 = task3 != null;
          if (flag3)
          {
            uint retryResult = await task3.ConfigureAwait(false);
            // Only a zero result is adopted; a failed retry leaves the first attempt's result in
            // place.
            bool flag4 = retryResult == 0U;
            if (flag4)
            {
              result = retryResult;
              messages[0] = retryMessages[0];
              break;
            }
          }
        }
      }
      catch (Exception ex)
      {
        errors[0] = "Error verifying certificate chain: " + SshException.GetMessage(ex);
        result = 275U;
      }
      return result;
    }

    /// <summary>
    /// Builds a chain without retries, using the cached CRL list directly, which may be null.
    /// </summary>
    public List<CertificateHandle> BuildChain(CertificateHandle certificate)
    {
      return this.BuildChainFrom(certificate, this.GetCrlCertificates());
    }

    /// <summary>
    /// Starts from the certificate's own chain, removes excluded subjects, then tries to extend it
    /// in turn with the candidates, the OCSP list and the store list.
    /// </summary>
    private List<CertificateHandle> BuildChainFrom(CertificateHandle certificate, List<CertificateHandle> candidates)
    {
      List<CertificateHandle> chain = new List<CertificateHandle>();
      CertificateHandle[] included = certificate.GetChainWithSelf();
      for (int j = 0; j < included.Length; j++)
      {
        // Fresh handles built from the encoded bytes keep later edits to this list apart from the
        // handles that certificate returned.
        chain.Add(new CertificateHandle(included[j].GetEncoded()));
      }
      this.RemoveExcluded(chain, this.excludedSubjects);
      bool extended = false;
      bool flag = candidates != null && candidates.Count > 0;
      if (flag)
      {
        CertificateBuilder.TryExtendChain(chain, candidates);
      }
      bool flag2 = !StringHelper.IsEmpty(this.ocspSource);
      if (flag2)
      {
        extended = CertificateBuilder.TryExtendChain(chain, this.GetOcspCertificates());
      }
      // The store list is consulted only when the OCSP list did not extend the chain; an extension
      // from the candidates does not suppress it.
      bool flag3 = this.useExtraCertificates && !extended;
      if (flag3)
      {
        CertificateBuilder.TryExtendChain(chain, this.GetExtraCertificates());
      }
      return chain;
    }

    /// <summary>
    /// Requires a non-empty chain (its first and last entries are read), and flags and messages
    /// with at least one element. When itemFlags is given, it must be at least as long as the
    /// filtered chain. Precedence of the result: time invalid, then a revocation error code, then
    /// CA constraint, then usage, then any other flag bit, else ChainValid with "OK".
    /// </summary>
    public async Task<uint> ValidateChainAsync(List<CertificateHandle> chain, int[] flags, string[] messages, int[] itemFlags)
    {
      uint result = TlsKeyConstants.ChainValid;
      // Keeps certificates up to and including the first trusted one. Example: [leaf, inter, root]
      // with inter in the OCSP list becomes [leaf, inter], so root is neither time-checked nor
      // revocation-checked.
      bool flag = !this.skipFilter;
      if (flag)
      {
        List<CertificateHandle> filtered = new List<CertificateHandle>();
        for (int k = 0; k < chain.Count; k++)
        {
          filtered.Add(chain[k]);
          bool flag2 = this.IsTrusted(chain[k]);
          if (flag2)
          {
            break;
          }
        }
        chain = filtered;
      }
      for (int index = 0; index < chain.Count; index++)
      {
        // The check runs at revocationTimeText, and any non-zero return counts as outside the
        // validity period.
        bool flag3 = chain[index].CheckValidity(this.revocationTimeText) != 0;
        if (flag3)
        {
          flags[0] |= NotTimeValidFlag;
          bool flag4 = itemFlags != null;
          if (flag4)
          {
            itemFlags[index] |= ItemTimeBit;
          }
        }
      }
      bool flag5 = this.policyCheck;
      if (flag5)
      {
        // Starts at 1 because the leaf need not be a CA; every issuer must carry the CA basic
        // constraint and the Certificate Signing key usage.
        for (int position = 1; position < chain.Count; position++)
        {
          CertificateHandle current = chain[position];
          bool flag6 = !current.GetBasicConstraints().IsCertificateAuthority;
          if (flag6)
          {
            flags[0] |= PolicyConstraintFlag;
            bool flag7 = itemFlags != null;
            if (flag7)
            {
              itemFlags[position] |= ItemUsageBit;
            }
          }
          bool flag8 = !current.GetKeyUsage().Contains("Certificate Signing");
          if (flag8)
          {
            flags[0] |= NotValidForUsageFlag;
            bool flag9 = itemFlags != null;
            if (flag9)
            {
              itemFlags[position] |= ItemUsageBit;
            }
          }
        }
      }
      bool flag10 = !StringHelper.IsEmpty(this.allowedUsages);
      if (flag10)
      {
        // Every listed usage must appear among the leaf's extended key usages; a single missing
        // one sets the usage flag.
        string[] required = StringHelper.Split(this.allowedUsages, ",");
        string[] present = StringHelper.Split(chain[0].GetExtendedKeyUsage(), ",");
        for (int usage = 0; usage < required.Length; usage++)
        {
          bool flag11 = !StringHelper.ContainsItem(present, required[usage]);
          if (flag11)
          {
            flags[0] |= NotValidForUsageFlag;
            bool flag12 = itemFlags != null;
            if (flag12)
            {
              itemFlags[0] |= ItemUsageBit;
            }
          }
        }
      }
      // Trust means matching the OCSP list or the store list; an untrusted top is marked as
      // lacking revocation data.
      bool lastTrusted = this.IsTrusted(chain[chain.Count - 1]);
      bool flag13 = !lastTrusted;
      if (flag13)
      {
        flags[0] |= NoRevocationDataFlag;
        bool flag14 = itemFlags != null;
        if (flag14)
        {
          itemFlags[chain.Count - 1] |= ItemNoRevocationBit;
        }
      }
      // Platform evaluation runs only when the store list is enabled, the top is untrusted and no
      // revocationTimeText fixes the evaluation time.
      bool flag15 = this.useExtraCertificates && !lastTrusted;
      if (flag15)
      {
        bool flag16 = StringHelper.IsEmpty(this.revocationTimeText);
        if (flag16)
        {
          bool flag17 = LicenseChecker._gLc() && this.ocspEnabled;
          if (flag17)
          {
            int status = 0;
            int info = 0;
            CertificateBuilder.CheckPlatformChain(chain[chain.Count - 1].GetEncoded(), ref status, ref info);
            // The platform status replaces flags[0] outright, discarding every bit set above,
            // including time and usage findings.
            flags[0] = status;
          }
          else
          {
            // When _gLc holds but ocspEnabled is false, neither branch runs and flags[0] keeps its
            // bits.
            bool flag18 = !LicenseChecker._gLc() && CertificateBuilder.IsCfAvailable();
            if (flag18)
            {
              byte[][] encoded = new byte[chain.Count][];
              for (int item = 0; item < chain.Count; item++)
              {
                encoded[item] = chain[item].GetEncoded();
              }
              int trust = CertificateBuilder.EvaluateClientTrust(encoded);
              // Trust values 1 and 4 clear the flags; any other value replaces them as it is.
              flags[0] = ((trust == 1 || trust == 4) ? 0 : trust);
            }
          }
        }
      }
      // chainFlags bit 1 waives validity-period findings, both in flags[0] and in every itemFlags
      // entry.
      bool flag19 = (this.chainFlags & NotTimeValidFlag) != 0;
      if (flag19)
      {
        flags[0] = (flags[0] & ~NotTimeValidFlag);
        bool flag20 = itemFlags != null;
        if (flag20)
        {
          for (int i = 0; i < itemFlags.Length; i++)
          {
            itemFlags[i] = (itemFlags[i] & ~ItemTimeBit);
          }
        }
      }
      // ReportDetailFlag waives the missing-revocation-data finding, but only when the chain ends
      // in a self-issued certificate.
      bool flag21 = (this.chainFlags & ReportDetailFlag) != 0 && chain[chain.Count - 1].IsSelfIssued();
      if (flag21)
      {
        flags[0] = (flags[0] & ~NoRevocationDataFlag);
        bool flag22 = itemFlags != null;
        if (flag22)
        {
          for (int i = 0; i < itemFlags.Length; i++)
          {
            itemFlags[i] = (itemFlags[i] & ~ItemNoRevocationBit);
          }
        }
      }
      try
      {
        // Revocation checking runs on the filtered chain. With itemFlags null it throws on the
        // first failure; otherwise it marks every failing entry and throws the first error after
        // the loop.
        Task task = this.CheckRevocationAsync(chain, itemFlags);
        bool flag23 = task != null;
        if (flag23)
        {
          await task.ConfigureAwait(false);
        }
      }
      catch (SshException ex)
      {
        // ChainErrorFlag keeps the exception's code as the result and bypasses the policy and
        // usage branches below; only a time finding overrides it.
        flags[0] |= ChainErrorFlag;
        result = (uint)ex.GetCode();
        messages[0] = ex.GetMessage();
      }
      bool flag24 = (flags[0] & NotTimeValidFlag) != 0;
      if (flag24)
      {
        result = TlsKeyConstants.ChainNotTimeValid;
        messages[0] = "A required certificate is not within its validity period.";
      }
      else
      {
        bool flag25 = (flags[0] & ChainErrorFlag) == 0;
        if (flag25)
        {
          bool flag27 = (flags[0] & PolicyConstraintFlag) != 0;
          if (flag27)
          {
            result = TlsKeyConstants.ChainNotTrusted;
            messages[0] = "The certificate or one of the certificates in the certificate chain has a policy constraints extension, and one of the issued certificates has a disallowed policy mapping extension or does not have a required issuance policies extension.";
          }
          else
          {
            bool flag28 = (flags[0] & NotValidForUsageFlag) != 0;
            if (flag28)
            {
              result = TlsKeyConstants.ChainNotTrusted;
              messages[0] = "The certificate or certificate chain is not valid for its proposed usage.";
            }
            else
            {
              // Reached for missing revocation data, platform status bits or any other leftover
              // bit.
              bool flag26 = flags[0] != 0;
              if (flag26)
              {
                result = TlsKeyConstants.ChainNotTrusted;
                messages[0] = "A certification chain processed correctly but terminated in a root certificate not trusted by the trust provider.";
              }
              else
              {
                result = TlsKeyConstants.ChainValid;
                messages[0] = "OK";
              }
            }
          }
        }
      }
      return result;
    }

    /// <summary>
    /// Walks backwards so that RemoveAt does not shift items not yet visited. A certificate is
    /// removed when any excluded entry equals its subject-and-alt-names string, ignoring case.
    /// Empty exclusions or a null list leave the input as it is.
    /// </summary>
    private void RemoveExcluded(List<CertificateHandle> certificates, string excluded)
    {
      bool flag = StringHelper.IsEmpty(excluded);
      if (!flag)
      {
        bool flag2 = certificates == null;
        if (!flag2)
        {
          string[] array = StringHelper.SplitList(excluded, ",", true, false);
          for (int i = certificates.Count - 1; i >= 0; i--)
          {
            for (int j = 0; j < array.Length; j++)
            {
              bool flag3 = StringHelper.EqualsIgnoreCase(array[j], certificates[i].GetSubjectAndAltNames());
              if (flag3)
              {
                certificates.RemoveAt(i);
                break;
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// Matches through CertificateBuilder.IsSameNode against the OCSP list first, then against the
    /// store list when enabled; with neither list present, nothing is trusted.
    /// </summary>
    private bool IsTrusted(CertificateHandle certificate)
    {
      bool flag = this.GetOcspCertificates() != null;
      if (flag)
      {
        for (int i = 0; i < this.GetOcspCertificates().Count; i++)
        {
          bool flag2 = CertificateBuilder.IsSameNode(certificate, this.GetOcspCertificates()[i]);
          if (flag2)
          {
            return true;
          }
        }
      }
      bool flag3 = this.useExtraCertificates;
      if (flag3)
      {
        List<CertificateHandle> list = this.GetExtraCertificates();
        bool flag4 = list != null;
        if (flag4)
        {
          for (int j = 0; j < list.Count; j++)
          {
            bool flag5 = CertificateBuilder.IsSameNode(certificate, list[j]);
            if (flag5)
            {
              return true;
            }
          }
        }
      }
      return false;
    }

    /// <summary>
    /// Checks only chain[0]. Returns false when nothing was checked (a key-only certificate, or no
    /// OCSP URL with throwIfNoOcsp false) and true when OCSP reported no revocation. Every failure,
    /// a revocation included, is rethrown as code 280 with the original message.
    /// </summary>
    public async Task<bool> CheckOcspChainAsync(List<CertificateHandle> chain, bool throwIfNoOcsp, string revocationTime)
    {
      CertificateHandle certificate = chain[0];
      bool flag = certificate.IsKeyOnly();
      if (flag)
      {
        return false;
      }
      bool flag2 = certificate.GetOcspUrl().Length == 0;
      if (flag2)
      {
        bool flag3 = throwIfNoOcsp;
        if (flag3)
        {
          throw new SshException(280, "OCSP check failed: OCSP is not supported by the certificate.");
        }
        return false;
      }
      CertificateHandle issuer = (chain.Count > 1) ? chain[1] : null;
      try
      {
        Task task = this.CheckOcspAsync(certificate, issuer, revocationTime);
        bool flag4 = task != null;
        if (flag4)
        {
          await task.ConfigureAwait(false);
        }
      }
      catch (SshException ex)
      {
        throw new SshException(280, ex.GetMessage());
      }
      return true;
    }

    /// <summary>
    /// Returns silently for a key-only certificate. Otherwise it throws RevokedErrorCode for a
    /// revoked certificate and code 280 for any other failure. With a null issuer, it tries to
    /// fetch the issuer from the certificate's CA issuers URL.
    /// </summary>
    public async Task CheckOcspAsync(CertificateHandle certificate, CertificateHandle issuer, string revocationTime)
    {
      bool flag = certificate.IsKeyOnly();
      if (flag)
      {
        return;
      }
      else
      {
        string ocspUrl = certificate.GetOcspUrl();
        bool flag2 = ocspUrl.Length == 0;
        if (flag2)
        {
          throw new SshException(280, "OCSP check failed: OCSP is not supported by the certificate.");
        }
        // Both names are normalized so that formatting differences in the distinguished name do
        // not block the match.
        string issuerName = CertificateBuilder.NormalizeDistinguishedName(certificate.GetIssuer());
        string issuerUrl = certificate.GetCaIssuersUrl();
        bool flag3 = issuer == null && issuerUrl.Length > 0;
        if (flag3)
        {
          byte[] issuerData = await this.FetchBytesAsync(certificate, issuer, OcspIssuerPurpose, issuerUrl, null, null).ConfigureAwait(false);
          bool flag4 = issuerData == null || issuerData.Length == 0;
          if (flag4)
          {
            throw new SshException(280, "Failed to get the issuer from the URL: " + issuerUrl);
          }
          CertificateFileReader reader = new CertificateFileReader();
          try
          {
            // Any decoding failure becomes code 280 with a fixed message.
            CertificateBuilder.StoreCertificate(reader, issuerData, "");
          }
          catch (Exception)
          {
            throw new SshException(280, "Failed to decode the issuer certificate");
          }
          // The download may hold several certificates; the first whose normalized subject equals
          // the certificate's issuer becomes the issuer.
          AlgorithmList list = reader.ListAllCertificates();
          for (int i = 0; i < list.Count; i++)
          {
            CertificateHandle candidate = new CertificateHandle(((CertificateHolder)list[i]).GetEncoded());
            string candidateName = CertificateBuilder.NormalizeDistinguishedName(candidate.GetSubject());
            bool flag5 = issuerName.Equals(candidateName);
            if (flag5)
            {
              issuer = candidate;
              break;
            }
          }
        }
        bool flag6 = issuer == null;
        if (flag6)
        {
          throw new SshException(280, "Failed to find the issuer of the certificate: " + certificate.GetSubject());
        }
        OcspRequestBuilder builder = new OcspRequestBuilder();
        builder.SetIssuer(issuer.GetEncoded());
        builder.SetCertificate(certificate.GetEncoded());
        bool flag7 = !StringHelper.IsEmpty(this.ocspNonce);
        if (flag7)
        {
          builder.SetProxy(this.ocspNonce);
        }
        byte[] request = builder.EncodeRequest();
        // Headers travel as a flat list of name, value pairs, which HttpGetAsync reads two at a
        // time.
        List<string> headers = new List<string>();
        headers.Add("Content-Type");
        headers.Add("application/ocsp-request");
        // A non-null body makes the HTTP path send a POST.
        byte[] response = await this.FetchBytesAsync(certificate, issuer, OcspPurpose, ocspUrl, headers, request).ConfigureAwait(false);
        bool flag8 = response == null || response.Length == 0;
        if (flag8)
        {
          throw new SshException(280, "Failed to get a valid response from the OCSP endpoint: " + ocspUrl);
        }
        builder.ParseResponse(response);
        List<OcspResponseItem> list2 = builder.GetResponses();
        // Exactly one response item is required, since the request covers one certificate.
        bool flag9 = list2.Count != 1;
        if (flag9)
        {
          throw new SshException(280, "OCSP response doesn't match request");
        }
        OcspResponseItem item = list2[0];
        // Status 0 passes, 1 means revoked, and 2 throws as unknown.
        bool flag10 = item.CertStatus != 0;
        if (flag10)
        {
          bool flag11 = item.CertStatus == 1;
          if (flag11)
          {
            // A revocation dated after revocationTime means the certificate was still good at that
            // point, so the check returns. When the reported time is later, CompareTo is positive
            // and the method returns; an equal or earlier time throws.
            bool flag12 = !StringHelper.IsEmpty(revocationTime);
            if (flag12)
            {
              DateTime revocationDate = ChunkInfo.Parse(revocationTime);
              bool flag13 = ChunkInfo.ParseExact(item.Revocation.RevocationTime, new string[]
              {
                            "yyyyMMddHHmmss"
              }, true).CompareTo(revocationDate) > 0;
              if (flag13)
              {
                return;
              }
            }
            throw new SshException(RevokedErrorCode, "The certificate was revoked. The revocation date is: " + item.Revocation.RevocationTime + ". Reason: " + item.Revocation.RevocationReason.ToString());
          }
          else
          {
            bool flag14 = item.CertStatus == 2;
            if (flag14)
            {
              throw new SshException(280, "Unknown certificate");
            }
          }
        }
      }
    }

    /// <summary>
    /// Checks each certificate against its CRLs, skipping a self-issued top when the chain has more
    /// than one entry. The issuer of each certificate is the next entry, or null for the last.
    /// </summary>
    public async Task CheckCrlChainAsync(List<CertificateHandle> chain, bool throwIfNoCrl, string revocationTime)
    {
      int count = chain.Count;
      bool flag = count > 1 && chain[count - 1].IsSelfIssued();
      if (flag)
      {
        count--;
      }
      for (int index = 0; index < count; index++)
      {
        CertificateHandle certificate = chain[index];
        bool flag3 = index + 1 < chain.Count;
        CertificateHandle issuer = flag3 ? chain[index + 1] : null;
        bool flag4 = certificate.GetCrlDistributionPoints().Count == 0;
        if (flag4)
        {
          bool flag5 = throwIfNoCrl;
          if (flag5)
          {
            throw new SshException(280, "CRL check failed: CRL is not supported by the certificate.");
          }
          // Without throwIfNoCrl, the first certificate lacking distribution points also ends the
          // walk for every certificate after it.
          return;
        }
        try
        {
          // CrlOnlyMode stops after the first distribution point that yields a usable CRL.
          Task task = this.CheckCrlAsync(certificate, issuer, revocationTime, CrlOnlyMode);
          bool flag6 = task != null;
          if (flag6)
          {
            await task.ConfigureAwait(false);
          }
        }
        catch (SshException ex)
        {
          // A revocation and every other failure are reported under code 280.
          throw new SshException(280, ex.GetMessage());
        }
      }
    }

    /// <summary>
    /// Downloads each distribution point in turn, and mode sets how failures are handled.
    /// CrlThenOcspMode rethrows any failure at once; other modes skip a failing URL unless it
    /// reports a revocation or code 301. CrlOnlyMode stops after the first good URL, while other
    /// modes check them all. If no URL succeeds, an empty list included, it throws code 280 naming
    /// the tried URLs.
    /// </summary>
    private async Task CheckCrlAsync(CertificateHandle certificate, CertificateHandle issuer, string revocationTime, int mode)
    {
      List<string> urls = certificate.GetCrlDistributionPoints();
      string triedUrls = "";
      int succeeded = 0;
      for (int index = 0; index < urls.Count; index++)
      {
        try
        {
          string url = urls[index];
          // Builds a comma-separated list for the final error; for example, URLs A and B both
          // failing give "A, B".
          triedUrls = triedUrls + ((index > 0) ? ", " : "") + url;
          byte[] response = await this.FetchBytesAsync(certificate, issuer, CrlPurpose, url, null, null).ConfigureAwait(false);
          bool flag = response == null || response.Length == 0;
          if (flag)
          {
            throw new SshException(280, "Failed to get a valid response from the CRL endpoint: " + url);
          }
          AuthenticatedSafe crl = new AuthenticatedSafe();
          crl.Parse(response);
          // Without an issuer the CRL signature is not verified; with one, an exception during
          // verification counts as a bad signature.
          bool flag2 = issuer != null;
          if (flag2)
          {
            bool flag3 = false;
            try
            {
              flag3 = CertificateBuilder.VerifySignature(issuer, crl.SignatureValue, crl.SignedBody, crl.SignatureAlgorithm);
            }
            catch (Exception)
            {
            }
            bool flag5 = !flag3;
            if (flag5)
            {
              throw new SshException(280, "Invalid signature over the CRL.");
            }
          }
          // The serial arrives as a hex string and is converted to bytes to compare with each
          // revoked serial.
          byte[] serial = StringHelper.FromHex(certificate.GetSerialNumber());
          for (int entry = 0; entry < crl.RevokedSerialNumbers.Count; entry++)
          {
            bool flag6 = CertificateBuilder.BytesEqual((byte[])crl.RevokedSerialNumbers[entry], serial);
            if (flag6)
            {
              bool flag7 = !StringHelper.IsEmpty(revocationTime);
              if (flag7)
              {
                DateTime limit = ChunkInfo.Parse(revocationTime);
                // A revocation dated after revocationTime ends the entry scan without error, so
                // this CRL still counts as a success.
                bool flag8 = ChunkInfo.ParseExact((string)crl.RevocationDates[entry], new string[]
                {
                                    "yyyyMMddHHmmss"
                }, true).CompareTo(limit) > 0;
                if (flag8)
                {
                  break;
                }
              }
              throw new SshException(RevokedErrorCode, "The certificate was revoked. The revocation date is: " + crl.RevocationDates[entry]);
            }
          }
          // Example: URLs [A, B] with mode OcspOnlyMode; A's download fails and is skipped, B
          // succeeds, succeeded ends at 1, and the method returns normally.
          succeeded++;
          bool flag9 = mode == CrlOnlyMode;
          if (flag9)
          {
            break;
          }
        }
        catch (SshException ex)
        {
          bool flag10 = mode == CrlThenOcspMode;
          if (flag10)
          {
            throw ex;
          }
          bool flag11 = ex.GetCode() == RevokedErrorCode;
          if (flag11)
          {
            throw ex;
          }
          bool flag12 = ex.GetCode() == 301;
          if (flag12)
          {
            throw ex;
          }
        }
        catch (Exception ex)
        {
          // In CrlThenOcspMode, exceptions other than SshException are wrapped as code 280; in
          // other modes they are skipped like any other URL failure.
          bool flag13 = mode == CrlThenOcspMode;
          if (flag13)
          {
            throw new SshException(280, SshException.GetMessage(ex));
          }
        }
      }
      bool flag14 = succeeded == 0;
      if (flag14)
      {
        throw new SshException(280, "Failed to get a valid response from the CRL endpoint: " + triedUrls);
      }
    }

    /// <summary>
    /// Returns at once for revocation mode 0 or an empty chain. The top is skipped when it is
    /// trusted, or self-issued in a chain of two or more. Failures are thrown at once when results
    /// is null; otherwise they are recorded per index, and the first is thrown after every
    /// certificate has been tried.
    /// </summary>
    private async Task CheckRevocationAsync(List<CertificateHandle> chain, int[] results)
    {
      bool flag = this.revocationMode == RevocationNone || chain.Count == 0;
      if (flag)
      {
        return;
      }
      int count = chain.Count;
      CertificateHandle last = chain[count - 1];
      bool flag2 = (count > 1 && last.IsSelfIssued()) || this.IsTrusted(last);
      if (flag2)
      {
        count--;
      }
      SshException firstError = null;
      for (int index = 0; index < count; index++)
      {
        try
        {
          CertificateHandle certificate = chain[index];
          CertificateHandle issuer = (index + 1 < chain.Count) ? chain[index + 1] : null;
          // A certificate offering neither method passes every exclusive mode without error.
          bool hasOcsp = !StringHelper.IsEmpty(certificate.GetOcspUrl());
          bool hasCrl = certificate.GetCrlDistributionPoints().Count > 0;
          if (this.revocationMode == CrlOnlyMode)
          {
            if (hasCrl)
            {
              // CrlThenOcspMode is passed as the CRL mode here, so any failing distribution point
              // fails the certificate.
              await this.CheckCrlAsync(certificate, issuer, this.revocationTimeText, CrlThenOcspMode).ConfigureAwait(false);
            }
          }
          else if (this.revocationMode == OcspOnlyMode)
          {
            if (hasOcsp)
            {
              await this.CheckOcspAsync(certificate, issuer, this.revocationTimeText).ConfigureAwait(false);
            }
          }
          else if (this.revocationMode == CrlThenOcspMode)
          {
            if (hasCrl)
            {
              await this.CheckCrlAsync(certificate, issuer, this.revocationTimeText, CrlThenOcspMode).ConfigureAwait(false);
            }
            if (hasOcsp)
            {
              await this.CheckOcspAsync(certificate, issuer, this.revocationTimeText).ConfigureAwait(false);
            }
          }
          else if (this.revocationMode == CrlWithFallbackMode)
          {
            // The lenient CRL handling (OcspOnlyMode argument) tries every distribution point and
            // fails only if none works or one reports a revocation.
            if (hasCrl)
            {
              await this.CheckCrlAsync(certificate, issuer, this.revocationTimeText, OcspOnlyMode).ConfigureAwait(false);
            }
          }
          else if (this.revocationMode == OcspWithFallbackMode)
          {
            if (hasOcsp)
            {
              await this.CheckOcspAsync(certificate, issuer, this.revocationTimeText).ConfigureAwait(false);
            }
          }
          else if (this.revocationMode == BothCrlFirstMode)
          {
            // When a method fails for any reason other than a revocation or code 301, the other
            // method takes over. A success ends the work on this certificate, and failure of every
            // method offered throws code 280.
            if (!hasCrl && !hasOcsp)
            {
              continue;
            }
            if (hasCrl)
            {
              try
              {
                await this.CheckCrlAsync(certificate, issuer, this.revocationTimeText, OcspOnlyMode).ConfigureAwait(false);
                continue;
              }
              catch (SshException ex)
              {
                if (ex.GetCode() == RevokedErrorCode || ex.GetCode() == 301)
                {
                  throw;
                }
              }
            }
            if (hasOcsp)
            {
              try
              {
                await this.CheckOcspAsync(certificate, issuer, this.revocationTimeText).ConfigureAwait(false);
                continue;
              }
              catch (SshException ex)
              {
                if (ex.GetCode() == RevokedErrorCode || ex.GetCode() == 301)
                {
                  throw;
                }
              }
            }
            throw new SshException(280, "CRL/OCSP check failed for the certificate [" + certificate.GetSubject() + "]");
          }
          else if (this.revocationMode == BothOcspFirstMode)
          {
            if (!hasCrl && !hasOcsp)
            {
              continue;
            }
            if (hasOcsp)
            {
              try
              {
                await this.CheckOcspAsync(certificate, issuer, this.revocationTimeText).ConfigureAwait(false);
                continue;
              }
              catch (SshException ex)
              {
                if (ex.GetCode() == RevokedErrorCode || ex.GetCode() == 301)
                {
                  throw;
                }
              }
            }
            if (hasCrl)
            {
              try
              {
                await this.CheckCrlAsync(certificate, issuer, this.revocationTimeText, OcspOnlyMode).ConfigureAwait(false);
                continue;
              }
              catch (SshException ex)
              {
                if (ex.GetCode() == RevokedErrorCode || ex.GetCode() == 301)
                {
                  throw;
                }
              }
            }
            throw new SshException(280, "CRL/OCSP check failed for the certificate [" + certificate.GetSubject() + "]");
          }
          else
          {
            // Bit-flag combination. Example: 1536 (CrlAvailableFlag | OcspRequiredFlag) throws for
            // a certificate without distribution points; for one with them, it checks the CRL,
            // then OCSP only if an OCSP URL is present.
            if ((this.revocationMode & CrlRequiredFlag) != 0 || (this.revocationMode & CrlAvailableFlag) != 0)
            {
              if (hasCrl)
              {
                // Here the CRL uses CrlOnlyMode, so the first good distribution point suffices.
                await this.CheckCrlAsync(certificate, issuer, this.revocationTimeText, CrlOnlyMode).ConfigureAwait(false);
              }
              else if ((this.revocationMode & CrlAvailableFlag) != 0)
              {
                throw new SshException(280, "CRL is not available for the certificate [" + certificate.GetSubject() + "]");
              }
            }
            if ((this.revocationMode & OcspRequiredFlag) != 0 || (this.revocationMode & OcspAvailableFlag) != 0)
            {
              if (hasOcsp)
              {
                await this.CheckOcspAsync(certificate, issuer, this.revocationTimeText).ConfigureAwait(false);
              }
              else if ((this.revocationMode & OcspAvailableFlag) != 0)
              {
                throw new SshException(280, "OCSP is not available for the certificate [" + certificate.GetSubject() + "]");
              }
            }
          }
        }
        catch (SshException ex)
        {
          bool revoked = ex.GetCode() == RevokedErrorCode;
          // A revocation is rethrown as code 280 with the same message, so the distinction
          // survives in the message and the item bit.
          SshException error = revoked ? new SshException(280, ex.GetMessage()) : ex;
          if (results == null)
          {
            throw error;
          }
          if (firstError == null)
          {
            firstError = error;
          }
          // Example: under OcspOnlyMode, take chain [leaf, inter] with inter neither self-issued
          // nor trusted, a revoked leaf, and an unreachable OCSP endpoint for inter. This sets
          // results[0] |= 1 and results[1] |= 16, and the leaf's error is thrown.
          results[index] |= revoked ? ItemFlagOne : ItemPolicyBit;
        }
      }
      if (firstError != null)
      {
        throw firstError;
      }
    }

    /// <summary>
    /// With a service, the result is the first item the service puts in output, so the service must
    /// add at least one; otherwise a direct HTTP request is made. Callers treat null or empty bytes
    /// as failure.
    /// </summary>
    private async Task<byte[]> FetchBytesAsync(CertificateHandle certificate, CertificateHandle issuer, string purpose, string url, List<string> headers, byte[] body)
    {
      byte[] result;
      bool flag = this.service != null;
      if (flag)
      {
        List<byte[]> output = new List<byte[]>();
        Task task = this.FetchFromServiceAsync(certificate, issuer, purpose, url, headers, body, output);
        bool flag2 = task != null;
        if (flag2)
        {
          await task.ConfigureAwait(false);
        }
        result = output[0];
      }
      else
      {
        Task<byte[]> download = RevocationChecker.HttpGetAsync(url, headers, body);
        result = ((download != null) ? await download.ConfigureAwait(false) : null);
      }
      return result;
    }

    /// <summary>
    /// Sends GET without a body and POST with one, following redirects. Exceptions and non-200
    /// statuses are swallowed and yield whatever was buffered, normally an empty array. The
    /// response is closed in every case.
    /// </summary>
    private static async Task<byte[]> HttpGetAsync(string url, List<string> headers, byte[] body)
    {
      HttpWebResponse response = null;
      MemoryStream buffer = new MemoryStream();
      try
      {
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
        request.Method = (body == null) ? "GET" : "POST";
        request.AllowAutoRedirect = true;
        bool flag = headers != null;
        if (flag)
        {
          for (int index = 0; index < headers.Count; index += 2)
          {
            // Content-Type has to go through the ContentType property, because HttpWebRequest
            // rejects that header in Headers.Add.
            bool flag2 = StringHelper.EqualsIgnoreCase(headers[index], "Content-Type");
            if (flag2)
            {
              request.ContentType = headers[index + 1];
            }
            else
            {
              request.Headers.Add(headers[index], headers[index + 1]);
            }
          }
        }
        bool flag3 = body != null;
        if (flag3)
        {
          request.GetRequestStream().Write(body, 0, body.Length);
        }
        Task<WebResponse> task = request.GetResponseAsync();
        bool flag4 = task != null;
        if (flag4)
        {
          WebResponse webResponse = await task;
          response = (HttpWebResponse)webResponse;
        }
        // Only a 200 status is read; any other leaves the buffer empty.
        bool flag5 = (int)response.StatusCode == 200;
        if (flag5)
        {
          Stream stream = response.GetResponseStream();
          byte[] chunk = new byte[4096];
          int read;
          while ((read = await stream.ReadAsync(chunk, 0, chunk.Length)) > 0)
          {
            buffer.Write(chunk, 0, read);
          }
        }
      }
      catch
      {
      }
      finally
      {
        if (response != null)
        {
          response.Close();
        }
      }
      return buffer.ToArray();
    }

    /// <summary>
    /// Passes the request and the context's cancellation token to the service, which fills output;
    /// with no service it does nothing and output stays empty.
    /// </summary>
    public async Task FetchFromServiceAsync(CertificateHandle certificate, CertificateHandle issuer, string purpose, string url, List<string> headers, byte[] body, List<byte[]> output)
    {
      bool flag = this.service != null;
      if (flag)
      {
        Task task = this.service.SendFileRequestAsync(certificate, issuer, purpose, url, headers, body, output, this.GetCancellationToken());
        bool flag2 = task != null;
        if (flag2)
        {
          await task.ConfigureAwait(false);
        }
      }
    }
  }
}

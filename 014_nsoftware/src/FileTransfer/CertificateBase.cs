/*
 * Loads a certificate store or key from bytes or, for some store types, from a file path, and
 * exposes its certificates and key through lookup, export and chain-building methods.
 * SetChannelInfo drives LoadStore, which fills the shared Certificates list, Key, Attributes and
 * PublicKey. When a key comes without any certificate, a self-signed certificate is generated so
 * that lookups still find a record. FindCertificate matches records by thumbprint, issuer and
 * serial, subject or encoded bytes, builds a CertificateInfo and may reselect the key through the
 * reader's alias. SetFilter must run before SetChannelInfo because loading reads Filter. Several
 * interface members simply throw a not-supported error.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Text;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace FileTransfer
{
    internal partial class CertificateBase : LicenseChecker, ISshChannelSession, IDisposable
    {
        /// <summary>
        /// Store type passed to SetChannelInfo. It decides whether the data is read as a file path,
        /// and the values 20 and 23 block private key export in ResolveHostName.
        /// </summary>
        protected internal int StoreType;
        /// <summary>
        /// Key built from the reader's current key. FindCertificate replaces it when it selects a
        /// record through the reader alias. When it is null, CreateChannelHandle and
        /// EncodeChannelData fall back to the certificates' own public keys.
        /// </summary>
        protected internal KeyParametersBase Key;
        /// <summary>
        /// Reader kept after loading so that FindCertificate can later switch to the key stored
        /// under a chosen alias.
        /// </summary>
        private CertificateFileReader Reader;
        /// <summary>
        /// Passed to CreateKeyParameters each time Key is built, so it must be set before
        /// SetChannelInfo or FindCertificate run.
        /// </summary>
        protected internal string Filter = "";
        /// <summary>
        /// Records gathered by LoadStore. It is not cleared on reload, so repeated SetChannelInfo
        /// calls append to it.
        /// </summary>
        protected internal CertificateModel.AlgorithmList Certificates = new CertificateModel.AlgorithmList();
        protected internal string Alias = "";
        protected internal byte[] CertificateData = LicenseChecker.EmptyBytes;
        protected internal string Password = "";
        /// <summary>
        /// Filled only when the loaded key has no certificate and the reader reports a public key.
        /// A non-empty value makes FindCertificate describe the bare key instead of any record.
        /// </summary>
        protected internal byte[] PublicKey = LicenseChecker.EmptyBytes;
        /// <summary>
        /// Serialized form of the last CertificateInfo returned by FindCertificate.
        /// </summary>
        protected internal byte[] ResultBytes = LicenseChecker.EmptyBytes;
        /// <summary>
        /// Attributes of the reader's current key. They are read for the JWK validity dates and the
        /// PKCS#11 handle.
        /// </summary>
        protected internal Hashtable Attributes = new Hashtable();

        protected internal CertificateBase() : base(new Object()) { }

        public void SetFilter(string filter)
        {
            // The value is trimmed first, so " * " also becomes the empty filter.
            Filter = StringHelper.TrimValue(filter);
            if (Filter.Equals("*"))
            {
                Filter = "";
            }
        }

        public virtual byte[] GetCertificateData()
        {
            return CertificateData;
        }

        public virtual void SetChannelInfo(int storeType, byte[] data, String password)
        {
            Password = password;
            StoreType = storeType;
            // Keeps a copy of the caller's data as given. For file-based store types that is the
            // path bytes, not the file contents. Password is assigned before LoadStore because the
            // reader's Load call uses it.
            CertificateData = StringHelper.CopyBytes(data);
            LoadStore(storeType, data);
        }

        public virtual void ResetChannel()
        {
        }

        private void LoadStore(int storeType, byte[] data)
        {
            // For these store types the data holds a path string, and the bytes to parse are read
            // from that file.
            switch (storeType)
            {
                case 6:
                case 8:
                case 13:
                case 14:
                case 16:
                case 18:
                case 21:
                    data = CertificateBuilder.ReadFileBytes(StringHelper.GetString(data));
                    break;
            }
            // Empty or missing input leaves the store empty without error, and no self-signed
            // record is created.
            if (data == null || data.Length == 0) return;
            String readerError = "";
            try
            {
                Reader = new CertificateFileReader();
                Reader.Load(data, CertificateBuilder.IsCharacterStringTag(storeType), Password);
                // A load with no key is treated as failure. The reader's error text is kept so the
                // catch block can tell password problems apart from other errors.
                if (Reader.GetKey() == null)
                {
                    readerError = Reader.GetLastError();
                    throw new SshException("Invalid certificate data");
                }

                CertificateModel.AlgorithmList holders = Reader.GetCertificates();
                for (int index = 0; index < holders.Count; index++)
                {
                    CertificateHolder holder = (CertificateHolder) holders[index];
                    CertificateRecord record = new CertificateRecord();
                    record.Certificate = holder.Structure;
                    record.Subject = GetSubjectName(holder.Structure);
                    Certificates.Add(record);
                }

                if (Reader.GetKey() != null)
                {
                    Key = CertificateBuilder.CreateKeyParameters(Reader.GetKey(), Filter);
                    Attributes = Reader.GetKey().Attributes;
                    // A key with no certificate exposes its public key bytes directly. If the key
                    // yields none, its exported PEM has the header and footer lines removed and
                    // the Base64 body is decoded instead.
                    if (!Reader.GetKey().HasCertificate() && Reader.HasPublicKey())
                    {
                        PublicKey = Reader.GetKey().GetPublicKeyBytes();
                        if (PublicKey.Length == 0)
                        {
                            String pem = CertificateBuilder.ExportPublicKeyPem(Reader.GetKey());
                            pem = pem.Replace("-----BEGIN PUBLIC KEY-----\r\n", "").Replace("-----END PUBLIC KEY-----\r\n", "");
                            PublicKey = StringHelper.FromBase64(pem);
                        }
                    }
                }
            }
            catch (SshException error)
            {
                // Password messages from the reader map to code 280 when a password is missing and
                // to CertificateStoreErrorCode when it is wrong. Other store errors are rethrown
                // unchanged, and everything else is rewrapped with code 271.
                if (readerError.Contains(CertificateBuilder.PasswordRequiredMessage))
                    throw new SshException(280, CertificateBuilder.PasswordRequiredMessage);
                if (readerError.Contains(CertificateBuilder.BadPasswordMessage))
                    throw new SshException(CertificateStoreErrorCode, CertificateBuilder.BadPasswordMessage);
                if (error.GetCode() == CertificateStoreErrorCode)
                    throw error;
                String message = "The certificate store could not be opened: " + SshException.GetMessage(error);
                throw new SshException(271, message);
            }

            // A key without certificates gets a generated self-signed record marked IsDefault.
            // FindCertificate then selects it for any subject lookup, and GetRawCertificate is
            // checked to be non-empty first.
            if (Certificates.Count == 0 && Key != null && Key.GetParameters() != null)
            {
                CertificateRecord record = new CertificateRecord();
                record.Certificate = CreateSelfSignedCertificate(Key);
                StringHelper.EnsureNotEmpty(GetRawCertificate(record.Certificate));
                record.Subject = GetSubjectName(record.Certificate);
                record.IsDefault = true;
                Certificates.Add(record);
            }
        }

        /// <summary>
        /// Builds a certificate whose subject is "CN=pem_key_" plus a unique id, signed with SHA1
        /// or SHA256 according to PreferSha1. Cryptographic failures surface as SshException.
        /// </summary>
        private static CertificateInfo2 CreateSelfSignedCertificate(KeyParametersBase keyParameters)
        {
            CertificateInfo2 result = new CertificateInfo2();
            KeyHandle keyHandle = new KeyHandle();
            CertificateBuilder.SetKeyParameters(keyHandle, keyParameters);
            try
            {
                result.Structure = CertificateBuilder.BuildCertificate(keyHandle, "CN=pem_key_" + StringHelper.NewUniqueId(), 1, 0, 365, null, null, CipherTransform.PreferSha1() ? "SHA1" : "SHA256");
            }
            catch (CryptographicException error)
            {
                throw new SshException(error);
            }
            return result;
        }

        public Hashtable GetChannelProperties()
        {
            return Attributes;
        }

        public CertificateModel.AlgorithmList GetCertificateList()
        {
            return Certificates;
        }

        /// <summary>
        /// Looks a record up by a hex thumbprint. An empty thumbprint falls through to subject
        /// matching with an empty subject, which selects the first record through the substring
        /// rule.
        /// </summary>
        public virtual CertificateInfo GetChannelDescriptor(String thumbprint)
        {
            return FindCertificate("", "", "", null, thumbprint);
        }

        /// <summary>
        /// Matches on issuer and serial only when both are non-empty. Otherwise the empty subject
        /// makes the first record match by substring.
        /// </summary>
        public virtual CertificateInfo FindDescriptor(String issuer, String serialNumber)
        {
            return FindCertificate(issuer, serialNumber, "", null, null);
        }

        public virtual CertificateInfo CreateDescriptor(String subject, byte[] encoded)
        {
            return FindCertificate("", "", subject, encoded, null);
        }

        /// <summary>
        /// Scans every record and keeps the last one accepted by the rules below, except where a
        /// rule breaks out of the loop. The found record, or the bare public key, is then turned
        /// into a CertificateInfo.
        /// </summary>
        protected internal virtual CertificateInfo FindCertificate(String issuer, String serialNumber, String subject, byte[] encoded, String thumbprint)
        {
            CertificateRecord found = null;
            if (thumbprint != null)
            {
                // Thumbprints are compared in lower case, so the computed hashes must be
                // lower-case hex for an upper-case input to match.
                thumbprint = thumbprint.ToLower(CultureInfo.InvariantCulture);
            }
            for (int index = 0; index < Certificates.Count; index++)
            {
                CertificateRecord record = (CertificateRecord) Certificates[index];
                if (thumbprint != null && thumbprint.Length > 0)
                {
                    String hash = "";
                    // The hex length chooses the hash: 32 characters for MD5, 40 for SHA1 and 64
                    // for SHA256. Any other length throws code 272, but only when at least one
                    // record exists, because the check sits inside the loop.
                    if (thumbprint.Length == 32)
                    {
                        hash = record.GetMd5Thumbprint();
                    }
                    else if (thumbprint.Length == 40)
                    {
                        hash = record.GetSha1Thumbprint();
                    }
                    else if (thumbprint.Length == 64)
                    {
                        hash = record.GetSha256Thumbprint();
                    }
                    else
                    {
                        throw new SshException(272, "Unsupported thumbprint hash algorithm.");
                    }
                    if (!hash.Equals(thumbprint))
                    {
                        continue;
                    }
                    found = record;
                    break;
                }
                // An issuer and serial lookup skips all the subject rules. The serial is compared
                // case-insensitively, the issuer exactly, and the last match wins.
                if (issuer.Length > 0 && serialNumber.Length > 0)
                {
                    String recordIssuer = GetIssuerName(record.Certificate);
                    String recordSerial = GetSerialNumber(record.Certificate);
                    if (recordIssuer.Equals(issuer) && recordSerial.ToUpper(CultureInfo.InvariantCulture).Equals(serialNumber.ToUpper(CultureInfo.InvariantCulture)))
                    {
                        found = record;
                    }
                    continue;
                }
                String recordSubject = GetSubjectName(record.Certificate);
                // A "*" subject or a default record ends the search at once.
                if (subject.Equals("*") || record.IsDefault)
                {
                    found = record;
                    break;
                }
                if (StringHelper.EqualsIgnoreCase(recordSubject, subject) || StringHelper.EqualsIgnoreCase(CertificateBuilder.NormalizeDistinguishedName(recordSubject), CertificateBuilder.NormalizeDistinguishedName(subject)))
                {
                    found = record;
                    break;
                }
                if (found == null)
                {
                    // A substring match counts only if nothing has matched yet, and it does not
                    // stop the scan. For example, with subject "Test", records "CN=Test A" and
                    // "CN=Test B" give "CN=Test A", unless a later record matches exactly.
                    if (recordSubject.ToLower(CultureInfo.InvariantCulture).IndexOf(subject.ToLower(CultureInfo.InvariantCulture), StringComparison.Ordinal) > -1 || CertificateBuilder.NormalizeDistinguishedName(recordSubject).ToLower(CultureInfo.InvariantCulture).IndexOf(CertificateBuilder.NormalizeDistinguishedName(subject.ToLower(CultureInfo.InvariantCulture)), StringComparison.Ordinal) > -1)
                        found = record;
                }
                // A match on the certificate's encoded bytes overrides any earlier substring
                // choice for this record.
                if (StringHelper.BytesEqual(CertificateBuilder.UnwrapPemContent(encoded), GetRawCertificate(record.Certificate)))
                {
                    found = record;
                }
            }

            CertificateInfo info = new CertificateInfo();
            // When a bare public key was loaded, the result describes that key and any found
            // record is ignored.
            if (PublicKey != null && PublicKey.Length > 0)
            {
                info.SetEncoded(PublicKey);
                // The key's block size stands for its algorithm here, and the same value is
                // returned by GetChannelCount.
                if (Key.GetBlockSize() == 1)
                {
                    info.SetPublicKeyAlgorithm("RSA_RSA");
                }
                else if (Key.GetBlockSize() == 2)
                {
                    info.SetPublicKeyAlgorithm("X957_DSA");
                }
                else if (Key.GetBlockSize() == 3)
                {
                    info.SetPublicKeyAlgorithm("IdEcPublicKey");
                }
                else if (Key.GetBlockSize() == 4)
                {
                    info.SetPublicKeyAlgorithm("EdDSA");
                }
                // Thumbprints are computed over the public key bytes after EnsureLeadingZeroByte,
                // not over a certificate.
                byte[] keyBytes = CertificateBuilder.EnsureLeadingZeroByte(PublicKey);
                info.SetThumbprintMd5(CertificateBuilder.ComputeSignatureText("MD5", keyBytes));
                info.SetThumbprintSha1(CertificateBuilder.ComputeSignatureText("SHA1", keyBytes));
                info.SetThumbprintSha256(CertificateBuilder.ComputeSignatureText("SHA256", keyBytes));
                if (Key != null) info.SetKeySize(Key.GetOutputSize());

                if (CollectionHelper.ContainsKey(Attributes, "JWK-NotBefore"))
                    info.SetEffectiveDate((String)CollectionHelper.GetValue(Attributes, "JWK-NotBefore"));

                if (CollectionHelper.ContainsKey(Attributes, "JWK-NotAfter"))
                    info.SetExpirationDate((String)CollectionHelper.GetValue(Attributes, "JWK-NotAfter"));
            }
            else if (found != null)
            {
                // Selecting the alias in the reader replaces Key and Attributes with those stored
                // under this subject. Later export calls then use the matching private key.
                Alias = GetSubjectName(found.Certificate);
                if (Reader != null)
                {
                    Reader.SelectAlias(Alias);
                    Key = CertificateBuilder.CreateKeyParameters(Reader.GetKey(), Filter);
                    Attributes = Reader.GetKey().Attributes;
                }

                byte[] raw = GetRawCertificate(found.Certificate);
                info.SetEncoded(raw);
                info.SetEffectiveDate(GetNotBeforeText(found.Certificate));
                info.SetExpirationDate(GetNotAfterText(found.Certificate));
                info.SetKeyUsages(GetKeyUsages(found.Certificate));
                info.SetIssuer(GetIssuerName(found.Certificate));
                info.SetIssuerDisplay(GetIssuerDisplayName(found.Certificate));
                info.SetSubject(found.Subject);
                info.SetPublicKeyAlgorithm(GetPublicKeyAlgorithm(found.Certificate));
                info.SetKeySize(GetPublicKeySize(found.Certificate));
                info.SetSerialNumber(GetSerialNumber(found.Certificate));
                info.SetSignatureAlgorithm(GetSignatureAlgorithm(found.Certificate));
                info.SetAlias(Alias);
                info.SetSubjectDisplay(GetSubjectDisplayName(found.Certificate));
                info.SetThumbprintMd5(CertificateBuilder.ComputeSignatureText("MD5", raw));
                info.SetThumbprintSha1(CertificateBuilder.ComputeSignatureText("SHA1", raw));
                info.SetThumbprintSha256(CertificateBuilder.ComputeSignatureText("SHA256", raw));
                info.SetVersion(GetVersion(found.Certificate));
                info.SetProvider(found.Provider);
                info.SetIsDefault(found.IsDefault);
            }
            else
            {
                // No record matched and there is no bare public key. This also happens when the
                // store is empty.
                throw new SshException(272, "Cannot find specified certificate.");
            }

            ResultBytes = info.ToBytes();
            return info;
        }

        public virtual void CloseChannel(string name)
        {
            throw new SshException(NotSupportedErrorCode, "Not implemented.");
        }

        protected internal byte[] GetRawCertificate(CertificateInfo2 certificate)
        {
            // Returns a copy, so callers can change the bytes without touching the stored
            // certificate.
            return StringHelper.CopyBytes(certificate.GetEncoded());
        }

        protected internal String GetNotBeforeText(CertificateInfo2 certificate)
        {
            // The time field is decoded according to its ASN.1 tag and formatted as "dd-MMM-yyyy
            // HH:mm:ss".
            return CertificateBuilder.EncodeAsn1String(certificate.Structure.TbsCertificate.Validity.NotBefore.Tag, certificate.Structure.TbsCertificate.Validity.NotBefore.Text).Format("dd-MMM-yyyy HH:mm:ss");
        }

        protected internal String GetNotAfterText(CertificateInfo2 certificate)
        {
            return CertificateBuilder.EncodeAsn1String(certificate.Structure.TbsCertificate.Validity.NotAfter.Tag, certificate.Structure.TbsCertificate.Validity.NotAfter.Text).Format("dd-MMM-yyyy HH:mm:ss");
        }

        protected internal CertificateModel.AlgorithmList GetKeyUsages(CertificateInfo2 certificate)
        {
            // Returns an empty list when the certificate has no key usage extension.
            if (certificate.Structure.TbsCertificate.KeyUsage.IsPresent)
            {
                ExtensionReader reader = new ExtensionReader();
                reader.Decode(certificate.Structure.TbsCertificate.KeyUsage.Bytes);
                return CertificateBuilder.ReadKeyUsages(reader);
            }
            return new CertificateModel.AlgorithmList();
        }

        protected internal String GetIssuerName(CertificateInfo2 certificate)
        {
            return CertificateBuilder.EncodeBlockText(certificate.Structure.TbsCertificate.Issuer.Name);
        }

        protected internal String GetIssuerDisplayName(CertificateInfo2 certificate)
        {
            return CertificateBuilder.EncodeBlockWithFlag(certificate.Structure.TbsCertificate.Issuer.Name, true);
        }

        protected internal static String GetPublicKeyOid(CertificateInfo2 certificate)
        {
            return CertificateBuilder.GetKeyOid(certificate.Structure.TbsCertificate.SubjectPublicKeyInfo);
        }

        protected internal String GetPublicKeyAlgorithm(CertificateInfo2 certificate)
        {
            return CertificateBuilder.GetKeyAlgorithmName(certificate.Structure.TbsCertificate.SubjectPublicKeyInfo);
        }

        protected internal int GetPublicKeySize(CertificateInfo2 certificate)
        {
            return CertificateBuilder.GetKeySize(certificate.Structure.TbsCertificate.SubjectPublicKeyInfo);
        }

        protected internal String GetSerialNumber(CertificateInfo2 certificate)
        {
            byte[] serialBytes = certificate.Structure.TbsCertificate.SerialNumber.Bytes;
            // The serial is read as a positive big integer, written as upper-case hex and
            // left-padded to two digits per byte. For example, bytes 00 0A give "A", which is
            // padded to "000A".
            String serial = new BigNumber(1, serialBytes).ToString(16).ToUpper(CultureInfo.InvariantCulture);
            for (int length = serial.Length; length < (serialBytes.Length * 2); length++)
            {
                serial = "0" + serial;
            }

            return serial;
        }

        protected internal String GetSignatureAlgorithm(CertificateInfo2 certificate)
        {
            return CertificateBuilder.GetSignatureAlgorithmName(certificate.Structure.SignatureAlgorithm.Algorithm.Oid);
        }

        protected internal static String GetSubjectName(CertificateInfo2 certificate)
        {
            return CertificateBuilder.EncodeBlockText(certificate.Structure.TbsCertificate.Subject.Name);
        }

        protected internal static String GetSubjectDisplayName(CertificateInfo2 certificate)
        {
            return CertificateBuilder.EncodeBlockWithFlag(certificate.Structure.TbsCertificate.Subject.Name, true);
        }

        protected internal String GetVersion(CertificateInfo2 certificate)
        {
            // The stored version number is one less than the displayed version. An unknown value
            // gives "".
            switch (((VersionInteger) certificate.Structure.TbsCertificate.Version.Number).Number)
            {
                case 0:
                    return "V1";
                case 1:
                    return "V2";
                case 2:
                    return "V3";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Returns the private key parameters, or null when no key was loaded.
        /// </summary>
        public virtual PrivateKeyBlob GetChannelProvider(String name)
        {
            if (Key != null)
            {
                return Key.GetParameters();
            }

            return null;
        }

        /// <summary>
        /// A loaded key always wins, whatever the arguments. Otherwise a record is chosen by
        /// subject or encoded bytes and its public key is returned, or null when nothing matches.
        /// </summary>
        public virtual KeyMaterial CreateChannelHandle(String subject, byte[] encoded)
        {
            if (Key != null)
            {
                return Key.GetContext();
            }

            CertificateRecord selected = null;
            for (int index = 0; index < Certificates.Count; index++)
            {
                CertificateRecord record = (CertificateRecord) Certificates[index];
                // With "*" every record is selected in turn, so the last one wins. An exact
                // subject match also replaces an earlier pick, while a substring match applies
                // only when none is selected yet.
                if (subject.Equals("*"))
                    selected = record;
                else if (GetSubjectName(record.Certificate).Equals(subject))
                    selected = record;
                else if (selected == null && GetSubjectName(record.Certificate).IndexOf(subject, StringComparison.Ordinal) > -1)
                    selected = record;
                if (StringHelper.BytesEqual(CertificateBuilder.UnwrapPemContent(encoded), GetRawCertificate(record.Certificate)))
                {
                    selected = record;
                }
            }

            return GetCertificateKey(selected == null ? null : selected.Certificate);
        }

        protected internal KeyMaterial GetCertificateKey(CertificateInfo2 certificate)
        {
            return (certificate == null) ? null : CertificateBuilder.CreateKeyMaterial(certificate.Structure.TbsCertificate.SubjectPublicKeyInfo);
        }

        /// <summary>
        /// Picks a record with the same rules as CreateChannelHandle, but prefers the certificate's
        /// key over the loaded Key. It returns an empty "PUBLIC KEY" PEM block when neither exists.
        /// </summary>
        public virtual String EncodeChannelData(String subject, byte[] encoded)
        {
            CertificateRecord selected = null;
            for (int index = 0; index < Certificates.Count; index++)
            {
                CertificateRecord record = (CertificateRecord) Certificates[index];
                if (subject.Equals("*"))
                    selected = record;
                else if (GetSubjectName(record.Certificate).Equals(subject))
                    selected = record;
                else if (selected == null && GetSubjectName(record.Certificate).IndexOf(subject, StringComparison.Ordinal) > -1)
                    selected = record;
                if (StringHelper.BytesEqual(CertificateBuilder.UnwrapPemContent(encoded), GetRawCertificate(record.Certificate)))
                {
                    selected = record;
                }
            }

            byte[] keyBytes = LicenseChecker.EmptyBytes;
            KeyMaterial keyMaterial = null;
            if (selected != null && selected.Certificate != null)
            {
                keyMaterial = GetCertificateKey(selected.Certificate);
            }
            else if (Key != null)
            {
                keyMaterial = Key.GetContext();
            }

            if (keyMaterial != null)
            {
                keyBytes = keyMaterial.GetEncoded();
            }

            return StringHelper.FormatPem(StringHelper.ToPem(keyBytes, "PUBLIC KEY"));
        }

        public virtual String ResolveHostName(String name)
        {
            // This check runs before the try block, so the code 288 error reaches the caller
            // instead of being turned into null.
            if (StoreType == 20 || StoreType == 23)
                throw new SshException(288, "PKCS#11 private key cannot be exported");
            try
            {
                if (Key == null)
                {
                    return null;
                }

                PrivateKeyBlob privateKey = Key.GetParameters();
                byte[] keyBytes = LicenseChecker.EmptyBytes;
                if (privateKey != null)
                {
                    keyBytes = privateKey.GetEncoded();
                }

                // If Key has no parameters, the PEM wraps empty bytes. Any exception while
                // encoding makes the method return null.
                return StringHelper.FormatPem(StringHelper.ToPem(keyBytes, "PRIVATE KEY"));
            }
            catch (Exception ex)
            {
            }

            return null;
        }

        public virtual bool HasChannel(string name)
        {
            try
            {
                if (StoreType == 20 || StoreType == 23)
                {
                    // For these store types the answer rests on the handle stored in Attributes.
                    // Any exception, including one from the cast, yields false.
                    return ((UInt64)CollectionHelper.GetValue(Attributes, "PKCS11_PRIVATE_KEY_HANDLE")) > 0;
                }
                if (Key == null)
                {
                    return false;
                }

                return Key.GetParameters() != null;
            }
            catch (Exception ex)
            {
            }

            return false;
        }

        public virtual String GetChannelName(String name)
        {
            return "";
        }

        /// <summary>
        /// Returns 0 for an empty store and -1 when only certificates are loaded. Otherwise it
        /// returns the key's block size.
        /// </summary>
        public virtual int GetChannelCount()
        {
            if (Key == null)
            {
                if (Certificates.Count > 0)
                {
                    return -1;
                }
                else
                {
                    return 0;
                }
            }

            return Key.GetBlockSize();
        }

        public virtual CertificateHandle[] ListFiles(String subject)
        {
            CertificateModel.AlgorithmList chain = new CertificateModel.AlgorithmList();
            CertificateInfo2 certificate = null;
            for (int index = 0; index < Certificates.Count; index++)
            {
                CertificateRecord record = (CertificateRecord) Certificates[index];
                // Exact subject match, with the last matching record winning. When there is no
                // match, the first record is used. An empty store gives an empty array.
                if (record.Subject.Equals(subject))
                {
                    certificate = record.Certificate;
                }
            }

            if (certificate == null && Certificates.Count > 0)
            {
                certificate = ((CertificateRecord)Certificates[0]).Certificate;
            }

            if (certificate != null)
            {
                // The leaf certificate comes first, followed by each verified issuer in order up
                // the chain.
                chain.Add(new CertificateHandle(StringHelper.ToPem(GetRawCertificate(certificate), "CERTIFICATE")));
                AddIssuerChain(certificate, chain);
            }

            return CertificateBuilder.ToHandleArray(chain);
        }

        /// <summary>
        /// Stops at a self-issued certificate. Otherwise it adds the first record whose subject
        /// equals the issuer name and whose key verifies the signature, then recurses from that
        /// issuer.
        /// </summary>
        private void AddIssuerChain(CertificateInfo2 certificate, CertificateModel.AlgorithmList chain)
        {
            String subjectName = GetSubjectName(certificate);
            String issuerName = GetIssuerName(certificate);
            if (subjectName.Equals(issuerName))
            {
                return;
            }

            for (int index = 0; index < Certificates.Count; index++)
            {
                CertificateRecord record = (CertificateRecord) Certificates[index];
                String recordSubject = GetSubjectName(record.Certificate);
                if (issuerName.Equals(recordSubject))
                {
                    CertificateHandle issuerHandle = new CertificateHandle(StringHelper.ToPem(GetRawCertificate(record.Certificate), "CERTIFICATE"));
                    try
                    {
                        if (CertificateBuilder.VerifySignedCertificate(certificate.Structure, issuerHandle))
                        {
                            chain.Add(issuerHandle);
                            AddIssuerChain(record.Certificate, chain);
                            break;
                        }

                    }
                    catch (CryptographicException)
                    {

                    }
                }
            }
        }

        /// <summary>
        /// Writes every record to the sink in list order, one awaited call at a time, as PEM with
        /// its subject, issuer and serial.
        /// </summary>
        public virtual async Task SendRequestAsync(CertificateSink sink, CancellationToken cancellationToken)
        {
            for (int index = 0; index < Certificates.Count; index++)
            {
                CertificateRecord record = (CertificateRecord) Certificates[index];
                CertificateInfo2 certificate = record.Certificate;
                await sink.WriteCertificateAsync(StringHelper.ToPem(GetRawCertificate(certificate), "CERTIFICATE"), GetSubjectName(certificate), GetIssuerName(certificate), GetSerialNumber(certificate), false, cancellationToken).ConfigureAwait(false);
            }
        }

        public virtual void OpenChannel(string host, int port, int timeout, int flags, CertificateHandle certificate, CertificateInfo certificateInfo, CertificateModel.AlgorithmList list, string text, int mode, string value1, string value2, string value3, string value4)
        {
            throw new SshException(NotSupportedErrorCode, "Functionality not available");
        }

        public virtual byte[] GetChannelData(string name)
        {
            throw new SshException(NotSupportedErrorCode, "Functionality not available");
        }

        public virtual void SendChannelData(byte[] data, string name, string text, int mode)
        {
            throw new SshException(NotSupportedErrorCode, "Functionality not available");
        }

        public virtual void ConfigureChannel(string host, int port, int timeout, int flags, CertificateHandle certificate, CertificateInfo certificateInfo, CertificateModel.AlgorithmList list, string text, int mode, string value1, string value2, string value3)
        {
            throw new SshException(NotSupportedErrorCode, "Functionality not available");
        }

        public virtual string DecodeChannelData(byte[] data, int offset, int length, int mode, string name)
        {
            throw new SshException(NotSupportedErrorCode, "Functionality not available");
        }

        /// <summary>
        /// Returns a null handle, since this class holds no native handle.
        /// </summary>
        public virtual IntPtr GetNativeHandle()
        {
            return IntPtr.Zero;
        }

        public virtual void SetNativeHandle(IntPtr handle)
        {
            throw new SshException(NotSupportedErrorCode, "Functionality not available");
        }

    }

    internal partial class CertificateRecord
    {
        internal CertificateInfo2 Certificate;
        internal string Subject = "";
        internal string Provider = "";
        internal bool IsDefault = false;
        internal String Md5Cache = "";
        internal String Sha1Cache = "";
        internal String Sha256Cache = "";

        /// <summary>
        /// Each thumbprint is computed on first use from the encoded certificate and cached. An
        /// empty cache means not yet computed, and a null certificate gives "".
        /// </summary>
        public String GetMd5Thumbprint()
        {
            if (Md5Cache.Length == 0 && Certificate != null)
            {
                Md5Cache = CertificateBuilder.ComputeSignatureText("MD5", Certificate.GetEncoded());
            }

            return Md5Cache;
        }

        public String GetSha1Thumbprint()
        {
            if (Sha1Cache.Length == 0 && Certificate != null)
            {
                Sha1Cache = CertificateBuilder.ComputeSignatureText("SHA1", Certificate.GetEncoded());
            }

            return Sha1Cache;
        }

        public String GetSha256Thumbprint()
        {
            if (Sha256Cache.Length == 0 && Certificate != null)
            {
                Sha256Cache = CertificateBuilder.ComputeSignatureText("SHA256", Certificate.GetEncoded());
            }

            return Sha256Cache;
        }
    }
}

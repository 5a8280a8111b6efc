/*
 * Builds password-protected PKCS#12 containers, X.509 v3 certificates and PKCS#10 requests, signs
 * requests into PEM certificates, and checks certificate signatures. CreatePkcs12 optionally
 * encrypts the private key into one content and always encrypts the certificate plus any chain
 * into a second content, then joins both and, unless EmptyBytes.SkipMac is set, adds an HMAC keyed
 * from the password. CreateCertificate is shared by self-signing, direct creation and CSR signing;
 * it picks the signature OID and hash name through the OID lookup helpers. The distinguished-name
 * helpers all tokenize with ReadDnToken on a DnReader, and NormalizeDistinguishedName is what the
 * equality and containment checks compare.
 */
using System;
using System.Globalization;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using ScpIO;

namespace AeadCiphers {
    internal partial class PkcsCertificates {
        /// <summary>
        /// Returns the DER of the whole container, with the key content first when a key is given
        /// and the certificate content second. The same password feeds the key encryption, the
        /// certificate encryption and the MAC, and each draws its own random salt. keyAlgorithm is
        /// read only when key is non-null, while certAlgorithm is always checked.
        /// </summary>
        public static byte[] CreatePkcs12(CertificateWrapper certificate, string password, KeyHandle key, NativeCertificate chain, string keyAlgorithm, string certAlgorithm) {
            ContentInfo keyContentInfo = null;
            Asn1Attribute localKeyIdAttribute = null;
            // One salt buffer is refilled at random for the key and again for the certificates.
            // The MAC later gets a separate array from RandomBytes.
            byte[] salt = new byte[AesBlockSize];

            if ((object)key != null) {
                PrivateKeyInfo privateKeyInfo = null;

                // Only RSA, DSA, EC and Edwards keys are encoded here, and EC and Edwards keys
                // share one encoder.
                if (key.IsRsa()) {
                    privateKeyInfo = EncodeRsaKey(key.GetRsaKey());
                } else if (key.IsDsa()) {
                    privateKeyInfo = EncodeDsaKey(key.GetDsaKey());
                } else if (key.IsEc() || key.IsEdwards()) {
                    privateKeyInfo = EncodeEcKey(key.IsEc() ? key.GetEcKey() : key.GetEdwardsKey());
                }

                bool usePkcs12Pbe;

                // The six PKCS#12 password-based OIDs are the ones EncryptPkcs12Pbe maps to a
                // cipher. The three OIDs in the next branch are the ones sized below and encrypted
                // by EncryptPbes2. Any other OID is rejected before anything is encrypted.
                if (keyAlgorithm.Equals("1.2.840.113549.1.12.1.1") || keyAlgorithm.Equals("1.2.840.113549.1.12.1.2") || keyAlgorithm.Equals("1.2.840.113549.1.12.1.3") || keyAlgorithm.Equals("1.2.840.113549.1.12.1.4") || keyAlgorithm.Equals("1.2.840.113549.1.12.1.5") || keyAlgorithm.Equals("1.2.840.113549.1.12.1.6")) {
                    usePkcs12Pbe = true;
                } else if (keyAlgorithm.Equals("2.16.840.1.101.3.4.1.42") || keyAlgorithm.Equals("2.16.840.1.101.3.4.1.2") || keyAlgorithm.Equals("1.2.840.113549.3.7")) {
                    usePkcs12Pbe = false;
                } else {
                    throw new EngineException(271, "The PFX key encrypt algorithm " + keyAlgorithm + " is not supported.");
                }

                CryptoEngine.FillRandom(salt, 0, salt.Length);
                EncryptedBundle encryptedKey = new EncryptedBundle();
                Asn1OctetString localKeyId;
                Asn1Attribute friendlyNameAttribute;
                string friendlyName;
                DerValue friendlyNameValue;
                SafeBag keyBag;
                Asn1Sequence keyBags;
                Asn1Wrapper keyBagsData;

                // The legacy scheme stores only the salt and the iteration count, because
                // EncryptPkcs12Pbe derives both key and IV from the password with them.
                if (usePkcs12Pbe) {
                    PbeParameters pbeParams = new PbeParameters();

                    pbeParams.Salt.Value = salt;
                    pbeParams.Iterations.Number = 2000;
                    encryptedKey.EncryptionAlgorithm.Algorithm.Oid = keyAlgorithm;
                    encryptedKey.EncryptionAlgorithm.Parameters = pbeParams;
                    encryptedKey.EncryptedData.Value = EncryptPkcs12Pbe(privateKeyInfo.Encode(), keyAlgorithm, pbeParams.Salt.Value, pbeParams.Iterations.Number, password);
                } else {
                    // Only the three OIDs that passed the check above reach here, so one branch
                    // always sets both lengths. For example, the first OID gives a 32-byte key and
                    // an AesBlockSize IV, so PBKDF2 is asked for 32 + AesBlockSize bytes.
                    int keyLength = 0;
                    int ivLength = 0;

                    if (keyAlgorithm.Equals("2.16.840.1.101.3.4.1.42")) {
                        keyLength = 32;
                        ivLength = AesBlockSize;
                    } else if (keyAlgorithm.Equals("2.16.840.1.101.3.4.1.2")) {
                        keyLength = AesBlockSize;
                        ivLength = AesBlockSize;
                    } else if (keyAlgorithm.Equals("1.2.840.113549.3.7")) {
                        keyLength = TripleDesKeyLength;
                        ivLength = 8;
                    }

                    byte[] keyBytes = new byte[keyLength];
                    byte[] iv = new byte[ivLength];
                    byte[] derived;

                    try {
                        // Key and IV come from one PBKDF2-HMAC-SHA256 output over the password
                        // bytes, with 2000 iterations. Any failure here is rethrown as
                        // EngineException 9999 carrying the original message.
                        derived = CryptoEngine.DeriveKeyPbkdf2("hmacsha256", BufferHelper.GetBytes(password), salt, 2000, keyLength + ivLength);
                    } catch (Exception ex) {
                        throw new EngineException(9999, ex.Message);
                    }

                    // The derived bytes are split in order: the first keyLength bytes are the key
                    // and the next ivLength bytes are the IV.
                    ArrayHelper.Copy(derived, 0, keyBytes, 0, keyLength);
                    ArrayHelper.Copy(derived, keyLength, iv, 0, ivLength);

                    // The PRF OID must name the same HMAC-SHA256 used by the derivation above, and
                    // the IV goes into the parameters because a reader gets only the password and
                    // salt. The outer algorithm becomes the PBES2 OID and the cipher OID moves
                    // inside the parameters.
                    Pbes2Parameters pbes2Params = CreatePbes2Parameters(keyAlgorithm, "1.2.840.113549.2.9", salt, 2000, iv);
                    Asn1Writer writer = new Asn1Writer();

                    pbes2Params.WriteTo(writer);
                    encryptedKey.EncryptionAlgorithm.Algorithm.Oid = "1.2.840.113549.1.5.13";
                    encryptedKey.EncryptionAlgorithm.Parameters.SetEncoded(writer.ToArray());
                    encryptedKey.EncryptedData.Value = EncryptPbes2(privateKeyInfo.Encode(), keyAlgorithm, keyBytes, iv);
                }

                // This single attribute object is attached to the key bag and later to the leaf
                // certificate's bag, so both bags carry the same fixed local key ID. That shared
                // ID is what pairs the key with its certificate, and chain certificates get none.
                localKeyIdAttribute = new Asn1Attribute();
                localKeyIdAttribute.Type.Oid = "1.2.840.113549.1.9.21";
                localKeyId = new Asn1OctetString();
                localKeyId.Value = BufferHelper.ToBytes(16777216);
                localKeyIdAttribute.Values.Add(localKeyId);
                friendlyNameAttribute = new Asn1Attribute();
                friendlyNameAttribute.Type.Oid = "1.2.840.113549.1.9.20";
                friendlyName = "";

                // The friendly name is RandomPasswordLength calls to NextRandom(9), each turned to
                // text and concatenated.
                for (int i = 0; i < RandomPasswordLength; i++) {
                    friendlyName += CryptoEngine.NextRandom(9).ToString();
                }

                friendlyNameValue = new DerValue();
                // Universal tag 30 is the ASN.1 BMPString type, which holds UTF-16BE text and so
                // matches the encoding on the next line.
                friendlyNameValue.SetTag(30);
                friendlyNameValue.Value = BufferHelper.EncodeString(friendlyName, "UTF-16BE");
                friendlyNameAttribute.Values.Add(friendlyNameValue);
                keyBag = new SafeBag();
                // The key is placed as an encrypted (shrouded) key bag holding the EncryptedBundle
                // built above, along with both attributes.
                keyBag.BagId.Oid = "1.2.840.113549.1.12.10.1.2";
                keyBag.BagValue.Inner = encryptedKey;
                keyBag.Attributes.Add(localKeyIdAttribute);
                keyBag.Attributes.Add(friendlyNameAttribute);
                keyBags = new Asn1Sequence();
                keyBags.Add(keyBag);
                keyBagsData = new Asn1Wrapper();
                keyBagsData.Value = keyBags.Encode();
                keyContentInfo = new ContentInfo();
                // The key bags are wrapped as a plain data content. Their protection comes from
                // the bag-level encryption, not from this wrapper.
                keyContentInfo.ContentType.Oid = "1.2.840.113549.1.7.1";
                keyContentInfo.Content.Inner = keyBagsData;
            }

            CertificateBag certBag = new CertificateBag();

            // The leaf certificate is always added first, and it is the only one that receives
            // localKeyIdAttribute, which is null when no key was given.
            certBag.Value = certificate.Encode();

            Asn1Sequence certBags = new Asn1Sequence();

            AddCertificateBag(certBags, localKeyIdAttribute, certBag);

            if (chain != null) {
                // Each certificate returned by GetChain gets its own bag, added in the order that
                // method returns them.
                NativeCertificate[] chainCerts = chain.GetChain();

                for (int i = 0; i < chainCerts.Length; i++) {
                    CertificateBag chainBag = new CertificateBag();

                    chainBag.Value = chainCerts[i].GetEncoded();

                    AddCertificateBag(certBags, null, chainBag);
                }
            }

            bool certUsePkcs12Pbe;

            // This is the same accept-or-reject check as for the key, applied to the certificate
            // encryption OID, and it throws EngineException 271 with a cert-specific message.
            if (certAlgorithm.Equals("1.2.840.113549.1.12.1.1") || certAlgorithm.Equals("1.2.840.113549.1.12.1.2") || certAlgorithm.Equals("1.2.840.113549.1.12.1.3") || certAlgorithm.Equals("1.2.840.113549.1.12.1.4") || certAlgorithm.Equals("1.2.840.113549.1.12.1.5") || certAlgorithm.Equals("1.2.840.113549.1.12.1.6")) {
                certUsePkcs12Pbe = true;
            } else if (certAlgorithm.Equals("2.16.840.1.101.3.4.1.42") || certAlgorithm.Equals("2.16.840.1.101.3.4.1.2") || certAlgorithm.Equals("1.2.840.113549.3.7")) {
                certUsePkcs12Pbe = false;
            } else {
                throw new EngineException(271, "The PFX cert encrypt algorithm " + certAlgorithm + " is not supported.");
            }

            CryptoEngine.FillRandom(salt, 0, salt.Length);

            SignedDataContent encryptedCerts = new SignedDataContent();

            // Version 0, with the inner content type set to data, describes the encrypted
            // certificate bags. The algorithm OID set here is replaced by the PBES2 OID in the
            // second branch.
            encryptedCerts.Version.Number = 0;
            encryptedCerts.EncryptedContentInfo.ContentType.Oid = "1.2.840.113549.1.7.1";
            encryptedCerts.EncryptedContentInfo.ContentEncryptionAlgorithm.Algorithm.Oid = certAlgorithm;

            if (certUsePkcs12Pbe) {
                PbeParameters certPbeParams = new PbeParameters();

                certPbeParams.Salt.Value = salt;
                certPbeParams.Iterations.Number = 2000;
                encryptedCerts.EncryptedContentInfo.ContentEncryptionAlgorithm.Parameters = certPbeParams;
                // The whole encoded sequence of certificate bags is encrypted as one unit.
                encryptedCerts.EncryptedContentInfo.EncryptedContent.Value = EncryptPkcs12Pbe(certBags.Encode(), certAlgorithm, certPbeParams.Salt.Value, certPbeParams.Iterations.Number, password);
            } else {
                int certKeyLength = 0;
                int certIvLength = 0;

                if (certAlgorithm.Equals("2.16.840.1.101.3.4.1.42")) {
                    certKeyLength = 32;
                    certIvLength = AesBlockSize;
                } else if (certAlgorithm.Equals("2.16.840.1.101.3.4.1.2")) {
                    certKeyLength = AesBlockSize;
                    certIvLength = AesBlockSize;
                } else if (certAlgorithm.Equals("1.2.840.113549.3.7")) {
                    certKeyLength = TripleDesKeyLength;
                    certIvLength = 8;
                }

                byte[] certKey = new byte[certKeyLength];
                byte[] certIv = new byte[certIvLength];
                byte[] certDerived;

                try {
                    // This repeats the key-side derivation: PBKDF2-HMAC-SHA256, 2000 iterations,
                    // with output split into key then IV.
                    certDerived = CryptoEngine.DeriveKeyPbkdf2("hmacsha256", BufferHelper.GetBytes(password), salt, 2000, certKeyLength + certIvLength);
                } catch (Exception ex) {
                    throw new EngineException(9999, ex.Message);
                }

                ArrayHelper.Copy(certDerived, 0, certKey, 0, certKeyLength);
                ArrayHelper.Copy(certDerived, certKeyLength, certIv, 0, certIvLength);

                Pbes2Parameters certPbes2Params = CreatePbes2Parameters(certAlgorithm, "1.2.840.113549.2.9", salt, 2000, certIv);
                Asn1Writer certWriter = new Asn1Writer();

                certPbes2Params.WriteTo(certWriter);
                encryptedCerts.EncryptedContentInfo.ContentEncryptionAlgorithm.Algorithm.Oid = "1.2.840.113549.1.5.13";
                encryptedCerts.EncryptedContentInfo.ContentEncryptionAlgorithm.Parameters.SetEncoded(certWriter.ToArray());
                encryptedCerts.EncryptedContentInfo.EncryptedContent.Value = EncryptPbes2(certBags.Encode(), certAlgorithm, certKey, certIv);
            }

            ContentInfo certContentInfo = new ContentInfo();

            // The certificate bags go into an encrypted-data content, unlike the key content,
            // which is plain data around shrouded bags.
            certContentInfo.ContentType.Oid = "1.2.840.113549.1.7.6";
            certContentInfo.Content.Inner = encryptedCerts;

            AuthSafeBuilder authSafe = new AuthSafeBuilder();

            if ((object)keyContentInfo != null) {
                authSafe.Add(keyContentInfo);
            }

            authSafe.Add(certContentInfo);

            PfxAttributes macData = new PfxAttributes();

            // When SkipMac is set the MacData element is marked absent, and the container then has
            // no password integrity check.
            if (EmptyBytes.SkipMac) {
                macData.SetPresent(false);
            } else {
                // The digest OID names SHA-1 to match the HMAC-SHA1 computed in ComputeMacDigest.
                // Its parameters are left absent.
                macData.Mac.DigestAlgorithm.Algorithm.Oid = "1.3.14.3.2.26";
                macData.Mac.DigestAlgorithm.Parameters.SetPresent(false);
                salt = CryptoEngine.RandomBytes(SaltLength);
                macData.MacSalt.Value = salt;
                macData.Iterations.Number = 2000;
                // The MAC covers authSafe.Encode(), and the identical encoding is what goes into
                // the envelope on the next statement. The two must stay byte-for-byte the same or
                // verification fails.
                macData.Mac.Digest.Value = ComputeMacDigest(authSafe.Encode(), salt, macData.Iterations.Number, password);
            }
            // Version 3 is the PFX version. The authenticated safe sits in a data content as an
            // octet string next to the MAC data.
            return new Pkcs7Envelope(){Version={Number=3},AuthSafe={ContentType={Oid="1.2.840.113549.1.7.1"},Content={Inner=new Asn1OctetString(authSafe.Encode())}},MacData=macData}.Encode();
        }

        /// <summary>
        /// The key must contain a private part. A missing private key and any exception from
        /// CreateCertificate both end in EngineException 291, and the original exception is
        /// dropped. Serial 1, a start offset of 0 and 0x16d (365) valid days give a one-year
        /// self-signed certificate, signed with SHA1 or SHA256 depending on
        /// CryptoEngine.PreferSha1().
        /// </summary>
        public static CertificateWrapper CreateSelfSignedCertificate(KeyHandle key, string subject) {
            try {
                if (key.HasPrivateKey()) {
                    return CreateCertificate(key, subject, 1, 0, 0x16d, null, null, CryptoEngine.PreferSha1() ? "SHA1" : "SHA256");
                }
            } catch (Exception) {

            }

            throw new EngineException(291, "Cannot create certificate.");
        }

        /// <summary>
        /// With a null issuer the certificate is self-issued and signed with key. Otherwise the
        /// issuer's name and key are used, and key only supplies the public key. Key types 1, 3 and
        /// 4 are used in the same roles as IsRsa, IsEc and IsEdwards below, and type 2 gets the
        /// same OID that CreateCertificateRequest gives DSA keys. Any other type leaves the
        /// signature OID empty.
        /// </summary>
        public static CertificateWrapper CreateCertificate(KeyHandle key, string subject, int serialNumber, int startOffsetDays, int validDays, NativeCertificate issuer, ObjectList extensions, string signatureAlgorithm) {
            string signatureOid = "";
            int keyType = ((object)issuer == null) ? key.KeyType : issuer.GetKeyType();

            if (keyType == 1) {
                // signatureAlgorithm matters only for type 1. The other types take their OID from
                // the key type or the curve, ignoring the name.
                signatureOid = GetSignatureOidFromName(signatureAlgorithm);
            } else if (keyType == 2) {
                signatureOid = "1.2.840.10040.4.3";
            } else if (keyType == 3) {
                if ((object)issuer == null) {
                    signatureOid = GetEcdsaSignatureOid(key.EcParameters.CurveId);
                } else {
                    // When an issuer signs, the curve comes from the issuer's key, not from the
                    // subject key.
                    signatureOid = GetEcdsaSignatureOid(issuer.GetKeyContainer().GetKeyHandle().EcParameters.CurveId);
                }
            } else if (keyType == 4) {
                if ((object)issuer == null) {
                    signatureOid = key.EdwardsParameters.GetOid();
                } else {
                    signatureOid = issuer.GetKeyContainer().GetKeyHandle().EdwardsParameters.GetOid();
                }
            }

            CertVersion version = new CertVersion();

            // A version field value of 2 marks an X.509 v3 certificate, which is required for the
            // extensions block below.
            version.Number = 2;

            CertificateWrapper cert = new CertificateWrapper();

            cert.TbsCertificate.VersionTag.Inner = version;
            cert.TbsCertificate.SerialNumber.Value = new Asn1Integer(1, BufferHelper.ToBytes(serialNumber)).ToByteArray();

            if ((object)issuer == null) {
                // A self-issued certificate uses the subject name as issuer. Otherwise the issuer
                // name is copied from the decoded subject of the issuer certificate, so chain
                // building matches exactly.
                cert.TbsCertificate.Issuer.Rdns = ParseDistinguishedName(subject);
            } else {
                CertificateWrapper issuerCert = new CertificateWrapper();

                issuerCert.Decode(issuer.GetEncoded());
                cert.TbsCertificate.Issuer.Rdns = issuerCert.TbsCertificate.Subject.Rdns;
            }

            // A one-element array acts as an out value: FormatCertificateTime writes the time
            // encoding type it chose into it, and that value is copied next to each time.
            int[] timeType = new int[1];
            ValidityPeriod notBefore = cert.TbsCertificate.Validity.NotBefore;

            DateTime now = DateTime.UtcNow;

            notBefore.Time = FormatCertificateTime(now.AddDays((double)startOffsetDays), timeType);
            cert.TbsCertificate.Validity.NotBefore.TimeType = timeType[0];
            ValidityPeriod notAfter = cert.TbsCertificate.Validity.NotAfter;

            // The clock is read again for notAfter. notAfter is now + startOffsetDays + validDays,
            // so with an offset of -1 and 30 days the certificate runs from yesterday to 29 days
            // from now.
            now = DateTime.UtcNow;
            now = now.AddDays((double)startOffsetDays);
            notAfter.Time = FormatCertificateTime(now.AddDays((double)validDays), timeType);
            cert.TbsCertificate.Validity.NotAfter.TimeType = timeType[0];
            cert.TbsCertificate.Subject.Rdns = ParseDistinguishedName(subject);

            byte[] signature = null;

            cert.TbsCertificate.PublicKeyInfo = CreatePublicKeyInfo(key);
            cert.TbsCertificate.Signature.Algorithm.Oid = signatureOid;
            // The extensions block is marked present only when at least one extension is given. A
            // null or empty list leaves it out.
            if ((object)extensions != null && extensions.Count > 0) {
                cert.TbsCertificate.Extensions.Present = true;

                ExtensionList extensionList = new ExtensionList();

                for (int i = 0; i < extensions.Count; i++) {
                    CertificateExtension extension = (CertificateExtension)extensions[i];
                    string oid = extension.GetOid();
                    Asn1Extension asn1Extension = new Asn1Extension();

                    asn1Extension.ExtensionId.Oid = oid;
                    asn1Extension.ExtensionValue.Value = extension.GetValue();

                    // A critical extension gets the BOOLEAN content MaxByteValue. A non-critical
                    // one omits the field, matching the DER rule that a default FALSE is not
                    // encoded.
                    if (extension.IsCritical()) {
                        asn1Extension.Critical.Present = true;
                        asn1Extension.Critical.Value = new byte[] {
                            MaxByteValue
                        };
                    } else {
                        asn1Extension.Critical.Present = false;
                    }
                    extensionList.Add(asn1Extension);
                }
                cert.TbsCertificate.Extensions.Value = extensionList.Encode();
            }

            // The outer algorithm must equal the inner TBS signature algorithm set above. Both use
            // the same signatureOid.
            cert.SignatureAlgorithm.Algorithm.Oid = signatureOid;

            // SHA1 stays the hash for DSA keys. For Edwards keys the hash name is passed but the
            // parameters are marked absent, because those signatures carry no separate hash.
            string hashName = "SHA1";

            if ((object)issuer != null) {
                if (issuer.GetKeyType() == 1) {
                    hashName = GetHashNameFromRsaOid(signatureOid);
                } else if (issuer.GetKeyType() == 3) {
                    hashName = GetHashNameFromEcdsaOid(signatureOid);
                } else if (issuer.GetKeyType() == 4) {
                    cert.SignatureAlgorithm.Parameters.SetPresent(false);
                }
                // The TBS part must be fully built, including extensions and the signature OID,
                // before this call, because the signature covers its encoding.
                signature = CertSigner.SignWithCertificate(issuer, cert.TbsCertificate.Encode(), hashName, false, true, 1);
            } else {
                if (key.IsRsa()) {
                    hashName = GetHashNameFromRsaOid(signatureOid);
                } else if (key.IsEc()) {
                    hashName = GetHashNameFromEcdsaOid(signatureOid);
                } else if (key.IsEdwards()) {
                    cert.SignatureAlgorithm.Parameters.SetPresent(false);
                }
                signature = CertSigner.SignWithKey(key, cert.TbsCertificate.Encode(), hashName, false, true, 1);
            }

            // A signature value is a BIT STRING, so one leading zero byte (the unused-bits count)
            // is prepended. VerifySignedCertificate strips it again.
            byte[] signatureBits = new byte[signature.Length + 1];

            ArrayHelper.Copy(signature, 0, signatureBits, 1, signature.Length);
            cert.SignatureValue.Value = signatureBits;
            return cert;
        }

        /// <summary>
        /// A PKCS#10 request is always signed with the subject's own key. The signature OID starts
        /// from the name and is then replaced for DSA, EC and Edwards keys, whose OID depends only
        /// on the key.
        /// </summary>
        public static CertificateRequest CreateCertificateRequest(KeyHandle key, string subject, string signatureAlgorithm, ObjectList attributes) {
            CertificateRequest request = new CertificateRequest();

            request.Info.Version.Number = 0;
            request.Info.Subject.Rdns = ParseDistinguishedName(subject);
            request.Info.PublicKeyInfo = CreatePublicKeyInfo(key);
            request.SignatureAlgorithm.Algorithm.Oid = GetSignatureOidFromName(signatureAlgorithm);
            if ((object)attributes != null && attributes.Count > 0) {
                request.Info.Attributes.Present = true;
                // Attributes are included only when the list is non-empty, and the list object is
                // stored as given.
                request.Info.Attributes.Items = attributes;
            }
            if (key.IsDsa()) {
                request.SignatureAlgorithm.Algorithm.Oid = "1.2.840.10040.4.3";
                request.SignatureAlgorithm.Parameters.SetPresent(false);
            }
            if (key.IsEc()) {
                request.SignatureAlgorithm.Algorithm.Oid = GetEcdsaSignatureOid(key.EcParameters.CurveId);
                request.SignatureAlgorithm.Parameters.SetPresent(false);
            } else if (key.IsEdwards()) {
                request.SignatureAlgorithm.Algorithm.Oid = key.EdwardsParameters.GetOid();
                request.SignatureAlgorithm.Parameters.SetPresent(false);
            }

            byte[] signature = null;
            string hashName = "SHA1";

            // The hash is read back from the final OID, so a non-hash name passed through
            // GetSignatureOidFromName reaches GetHashNameFromRsaOid as is and throws there. DSA
            // keys keep SHA1.
            if (key.IsRsa()) {
                hashName = GetHashNameFromRsaOid(request.SignatureAlgorithm.Algorithm.Oid);
            } else if (key.IsEc()) {
                hashName = GetHashNameFromEcdsaOid(request.SignatureAlgorithm.Algorithm.Oid);
            }
            signature = CertSigner.SignWithKey(key, request.Info.Encode(), hashName, false, true, 1);

            // The leading zero is the BIT STRING unused-bits byte, as in CreateCertificate.
            byte[] signatureBits = new byte[signature.Length + 1];

            ArrayHelper.Copy(signature, 0, signatureBits, 1, signature.Length);
            request.SignatureValue.Value = signatureBits;
            return request;
        }

        /// <summary>
        /// The request may be PEM with either the "NEW CERTIFICATE REQUEST" or the "CERTIFICATE
        /// REQUEST" label, or raw DER when neither decodes. Subject, public key and requested
        /// extensions are copied into a certificate signed by issuer, which is returned as PEM
        /// text.
        /// </summary>
        public static string SignCertificateRequest(byte[] request, int serialNumber, int startOffsetDays, int validDays, NativeCertificate issuer, string signatureAlgorithm) {
            string text = BufferHelper.ToText(request);
            byte[] der = DecodePem(text, "NEW CERTIFICATE REQUEST");

            if (der == null) {
                der = DecodePem(text, "CERTIFICATE REQUEST");
            }

            if (der == null) {
                der = request;
            }

            CertificateRequest csr = new CertificateRequest();

            try {
                // Only EngineException from decoding is turned into error 271. Other exception
                // types pass through unchanged.
                csr.Decode(der);
            } catch (EngineException ex) {
                throw new EngineException(271, "Invalid CSR. " + EngineException.FormatMessage(ex));
            }

            KeyHandle publicKey = new KeyHandle();

            LoadPublicKey(publicKey, csr.Info.PublicKeyInfo);

            // The subject is turned back into text because CreateCertificate takes a string and
            // parses it again.
            string subject = FormatDistinguishedName(csr.Info.Subject.Rdns);
            ObjectList extensions = ParseExtensions(GetRequestExtensions(csr.Info.Attributes));

            try {
                return BufferHelper.ToText(BufferHelper.ToPem(CreateCertificate(publicKey, subject, serialNumber, startOffsetDays, validDays, issuer, extensions, signatureAlgorithm).Encode(), "CERTIFICATE"));
            } catch (Exception ex) {
                // Any failure while building, signing or PEM-encoding becomes EngineException 288,
                // with the inner message kept.
                throw new EngineException(288, "Sign CSR failed. " + EngineException.FormatMessage(ex));
            }
        }

        public static bool VerifyCertificateSignature(byte[] certificate, byte[] issuerCertificate) {
            string text = BufferHelper.ToText(certificate);

            // Input containing a PEM certificate header is decoded from PEM first, and anything
            // else is treated as DER. issuerCertificate is passed on as given.
            if (text.Contains("BEGIN CERTIFICATE")) {
                certificate = DecodePem(text, "CERTIFICATE");
            }

            CertificateParser parser = new CertificateParser();

            parser.Decode(certificate);
            return VerifySignedCertificate(parser.Certificate, new NativeCertificate(issuerCertificate));
        }

        /// <summary>
        /// Returns whether the issuer's key verifies the certificate's signature. It re-encodes the
        /// decoded TBS part, so it relies on decoding and encoding giving back the signed bytes.
        /// </summary>
        public static bool VerifySignedCertificate(CertificateWrapper certificate, NativeCertificate issuer) {
            SignatureInfo signatureInfo = new SignatureInfo();

            signatureInfo.Decode(new DerReader(certificate.SignatureAlgorithm.GetEncoding()));

            // The first byte of the signature BIT STRING is the unused-bits count, so the copy
            // starts at offset 1 and is one byte shorter.
            byte[] signature = BufferHelper.Copy(certificate.SignatureValue.Value, 1, certificate.SignatureValue.Value.Length - 1);

            return VerifyHashSignature(issuer, signature, certificate.TbsCertificate.Encode(), signatureInfo);
        }

        /// <summary>
        /// Returns false instead of throwing for any error, including unknown OIDs and parameter
        /// cast failures. RSA-PSS (the 1.2.840.113549.1.1.10 OID) is checked with the engine
        /// directly, using the hash, mask hash and salt length from its parameters. Every other
        /// case goes through CertSigner.Verify with a hash name chosen by key type, and types other
        /// than 1 and 3 keep SHA1.
        /// </summary>
        public static bool VerifyHashSignature(NativeCertificate certificate, byte[] signature, byte[] data, SignatureInfo signatureInfo) {
            try {
                string hashName = "SHA1";

                if (certificate.GetKeyType() == 1) {
                    if (signatureInfo.AlgorithmOid.Equals("1.2.840.113549.1.1.10")) {
                        CryptoEngine engine = new CryptoEngine();

                        engine.ImportRsaParameters(GetRsaParameters(certificate));

                        PssParameters pssParams = (PssParameters) signatureInfo.Parameters;

                        // The PSS hash algorithm is a bare hash OID, which is why
                        // GetHashNameFromRsaOid also accepts the two plain hash identifiers.
                        hashName = GetHashNameFromRsaOid(pssParams.HashAlgorithm.AlgorithmOid);
                        byte[] hash = CryptoEngine.ComputeHash(hashName, data);

                        return engine.VerifySignature(signature, hash, hashName, true, pssParams.MaskHash.AlgorithmOid, pssParams.SaltLength, true);
                    }
                    hashName = GetHashNameFromRsaOid(signatureInfo.AlgorithmOid);
                } else if (certificate.GetKeyType() == 3) {
                    hashName = GetHashNameFromEcdsaOid(signatureInfo.AlgorithmOid);
                }
                return CertSigner.Verify(certificate, signature, data, hashName);
            } catch (Exception) {
            }
            return false;
        }

        /// <summary>
        /// Maps RSA signature OIDs, plus two bare hash OIDs, to hash names. Any other OID throws
        /// CryptographicException, and callers rely on that to reject unsupported algorithms.
        /// </summary>
        public static string GetHashNameFromRsaOid(string oid) {
            if (oid.Equals("1.2.840.113549.1.1.2")) {
                return "MD2";
            } else if (oid.Equals("1.2.840.113549.1.1.4")) {
                return "MD5";
            } else if (oid.Equals("1.2.840.113549.1.1.5") || oid.Equals("1.3.14.3.2.29")) {
                return "SHA1";
            } else if (oid.Equals("1.2.840.113549.1.1.11") || oid.Equals("2.16.840.1.101.3.4.2.1")) {
                return "SHA256";
            } else if (oid.Equals("1.2.840.113549.1.1.12")) {
                return "SHA384";
            } else if (oid.Equals("1.2.840.113549.1.1.13")) {
                return "SHA512";
            } else if (oid.Equals("1.2.840.113549.1.1.14")) {
                return "SHA224";
            }

            throw new CryptographicException("Unsupported hash.");
        }

        /// <summary>
        /// This is the ECDSA counterpart. The five OIDs map to SHA1, SHA256, SHA384, SHA512 and
        /// SHA224, and anything else throws.
        /// </summary>
        private static string GetHashNameFromEcdsaOid(string oid) {
            if (oid.Equals("1.2.840.10045.4.1")) {
                return "SHA1";
            } else if (oid.Equals("1.2.840.10045.4.3.2")) {
                return "SHA256";
            } else if (oid.Equals("1.2.840.10045.4.3.3")) {
                return "SHA384";
            } else if (oid.Equals("1.2.840.10045.4.3.4")) {
                return "SHA512";
            } else if (oid.Equals("1.2.840.10045.4.3.1")) {
                return "SHA224";
            }

            throw new CryptographicException("Unsupported hash.");
        }

        /// <summary>
        /// Each curve ID falls into one of three groups, and each group maps to the ECDSA OID that
        /// GetHashNameFromEcdsaOid turns into SHA256, SHA384 or SHA512. IDs outside all three
        /// groups throw CryptographicException.
        /// </summary>
        private static string GetEcdsaSignatureOid(int curveId) {
            if (curveId == 0 || curveId == 10 || curveId == 9 || curveId == 8 || curveId == 7 || curveId == Rsa2048KeySize || curveId == ShortKeyTypeId || curveId == MidKeyTypeId || curveId == EcKeyTypeId || curveId == RandomPasswordLength || curveId == ChecksumKeyTypeId || curveId == SaltLength || curveId == LargeKeyTypeId) {
                return "1.2.840.10045.4.3.2";
            } else if (curveId == 1 || curveId == 15 || curveId == 22 || curveId == AesBlockSize || curveId == Sha384KeyTypeId) {
                return "1.2.840.10045.4.3.3";
            } else if (curveId == 2 || curveId == 17 || curveId == TripleDesKeyLength) {
                return "1.2.840.10045.4.3.4";
            }

            throw new CryptographicException("Unsupported algorithm.");
        }

        /// <summary>
        /// Matches by substring on the invariant upper-cased name, checking in the order shown. For
        /// example, "sha256WithRSAEncryption" contains "SHA256" and maps to 1.2.840.113549.1.1.11.
        /// A null or empty name gives the SHA-1 RSA OID, and a name with no known hash, such as an
        /// OID, is returned unchanged.
        /// </summary>
        public static string GetSignatureOidFromName(string name) {
            if ((object)name == null || name.Length <= 0) {
                return "1.2.840.113549.1.1.5";
            }

            string upper = name.ToUpper(CultureInfo.InvariantCulture);

            if (upper.IndexOf("MD2", StringComparison.Ordinal) >= 0) {
                return "1.2.840.113549.1.1.2";
            } else if (upper.IndexOf("MD5", StringComparison.Ordinal) >= 0) {
                return "1.2.840.113549.1.1.4";
            } else if (upper.IndexOf("SHA1", StringComparison.Ordinal) >= 0 || upper.IndexOf("SHA-1", StringComparison.Ordinal) >= 0) {
                return "1.2.840.113549.1.1.5";
            } else if (upper.IndexOf("SHA256", StringComparison.Ordinal) >= 0 || upper.IndexOf("SHA-256", StringComparison.Ordinal) >= 0) {
                return "1.2.840.113549.1.1.11";
            } else if (upper.IndexOf("SHA384", StringComparison.Ordinal) >= 0 || upper.IndexOf("SHA-384", StringComparison.Ordinal) >= 0) {
                return "1.2.840.113549.1.1.12";
            } else if (upper.IndexOf("SHA512", StringComparison.Ordinal) >= 0 || upper.IndexOf("SHA-512", StringComparison.Ordinal) >= 0) {
                return "1.2.840.113549.1.1.13";
            } else if (upper.IndexOf("SHA224", StringComparison.Ordinal) >= 0 || upper.IndexOf("SHA-224", StringComparison.Ordinal) >= 0) {
                return "1.2.840.113549.1.1.14";
            }

            return name;
        }

        /// <summary>
        /// PBKDF2 parameters carry the salt, the iteration count and a PRF whose parameter bytes
        /// are EmptyBytes.Value. The encryption scheme carries the cipher OID and, as its
        /// parameter, the IV wrapped in an OCTET STRING (tag 4).
        /// </summary>
        private static Pbes2Parameters CreatePbes2Parameters(string encryptionOid, string prfOid, byte[] salt, int iterations, byte[] iv) {
            Pbes2Derivation derivation = new Pbes2Derivation();

            derivation.Salt = salt;
            derivation.IterationCount = iterations;
            derivation.Prf.AlgorithmOid = prfOid;
            derivation.Prf.ParameterBytes = EmptyBytes.Value;

            Pbes2Parameters parameters = new Pbes2Parameters() {
                KeyDerivationFunc = {
                    AlgorithmOid = "1.2.840.113549.1.5.12"
                },
                KeyDerivationParams = derivation,
                EncryptionScheme = {
                    AlgorithmOid = encryptionOid
                }
            };

            Asn1Writer writer = new Asn1Writer();

            writer.BeginTag(4);
            writer.WriteBytes(iv);
            writer.EndTag();
            parameters.EncryptionScheme.ParameterBytes = writer.ToArray();
            return parameters;
        }

        /// <summary>
        /// The key length chosen by the caller decides which AES size is used, because both AES
        /// OIDs map to the same "aes" cipher name. Encryption is CBC with PKCS7 padding, and any
        /// engine error becomes EngineException 271.
        /// </summary>
        private static byte[] EncryptPbes2(byte[] data, string algorithmOid, byte[] key, byte[] iv) {
            string cipherName = "";
            CryptoEngine engine = new CryptoEngine();

            if (algorithmOid.Equals("2.16.840.1.101.3.4.1.42") || algorithmOid.Equals("2.16.840.1.101.3.4.1.2")) {
                cipherName = "aes";
            } else if (algorithmOid.Equals("1.2.840.113549.3.7")) {
                cipherName = "3des";
            } else {
                throw new EngineException(271, "The encrypt algorithm " + algorithmOid + " is not supported.");
            }

            try {
                engine.InitCipher(cipherName, key, iv, false, CipherMode.CBC, PaddingMode.PKCS7);
                return engine.Transform(data, 0, data.Length, true);
            } catch (Exception ex) {
                throw new EngineException(271, ex.Message);
            }
        }

        /// <summary>
        /// Key size comes from the OID, so 1.2.840.113549.1.12.1.3 gives 192 bits, which is a
        /// 24-byte key for tripledes. Both key and IV come from the PKCS#12 SHA-1 derivation, and
        /// the IV is always 8 bytes. An OID outside the six returns empty bytes, but CreatePkcs12
        /// rejects those before calling.
        /// </summary>
        private static byte[] EncryptPkcs12Pbe(byte[] data, string algorithmOid, byte[] salt, int iterations, string password) {
            int keyBits = 40;

            if (algorithmOid.Equals("1.2.840.113549.1.12.1.1")) {
                keyBits = 128;
            } else if (algorithmOid.Equals("1.2.840.113549.1.12.1.2")) {
                keyBits = 40;
            } else if (algorithmOid.Equals("1.2.840.113549.1.12.1.3")) {
                keyBits = 192;
            } else if (algorithmOid.Equals("1.2.840.113549.1.12.1.4")) {
                keyBits = 128;
            } else if (algorithmOid.Equals("1.2.840.113549.1.12.1.5")) {
                keyBits = 128;
            } else if (algorithmOid.Equals("1.2.840.113549.1.12.1.6")) {
                keyBits = 40;
            }

            Pkcs12KeyDerivation derivation = new Pkcs12KeyDerivation();

            derivation.SetSalt(salt);
            derivation.SetHash("SHA1");
            derivation.SetPassword(password);

            try {
                byte[] key = derivation.DeriveKey(iterations, keyBits / 8);
                byte[] iv = derivation.DeriveIv(iterations, 8);
                CryptoEngine engine = new CryptoEngine();
                string cipherName = "";

                if (algorithmOid.Equals("1.2.840.113549.1.12.1.1") || algorithmOid.Equals("1.2.840.113549.1.12.1.2")) {
                    cipherName = "rc4";
                } else if (algorithmOid.Equals("1.2.840.113549.1.12.1.3") || algorithmOid.Equals("1.2.840.113549.1.12.1.4")) {
                    cipherName = "tripledes";
                } else if (algorithmOid.Equals("1.2.840.113549.1.12.1.5") || algorithmOid.Equals("1.2.840.113549.1.12.1.6")) {
                    cipherName = "rc2";
                } else {
                    return EmptyBytes.Value;
                }

                // The same CBC mode and PKCS7 padding setting is passed for all three cipher
                // names.
                engine.InitCipher(cipherName, key, iv, false, CipherMode.CBC, PaddingMode.PKCS7);
                return engine.Transform(data, 0, data.Length, true);
            } catch (EngineException ex) {
                // Engine errors keep their own text under code 271, and any other exception is
                // reported as an incorrect password.
                throw new EngineException(271, ex.GetMessageText());
            } catch (Exception) {
                throw new EngineException(271, "Cannot open certificate store: The specified password is not correct.");
            }
        }

        private static byte[] PrependZeroIfNegative(byte[] value) {
            if (value[0] >= 128) {
                byte[] result = new byte[value.Length + 1];

                ArrayHelper.Copy(value, 0, result, 1, value.Length);
                return result;
            }
            return value;
        }

        /// <summary>
        /// Each certificate is wrapped twice: a cert bag typed as an X.509 certificate inside a
        /// SafeBag of the certificate bag type. The local key ID attribute is added only when
        /// non-null.
        /// </summary>
        private static void AddCertificateBag(Asn1Sequence bags, Asn1Attribute localKeyIdAttribute, CertificateBag certBag) {
            CertBagInfo bagInfo = new CertBagInfo();

            bagInfo.CertId.Oid = "1.2.840.113549.1.9.22.1";
            bagInfo.CertValue.Inner = certBag;

            SafeBag safeBag = new SafeBag();

            safeBag.BagId.Oid = "1.2.840.113549.1.12.10.1.3";
            safeBag.BagValue.Inner = bagInfo;
            if ((object)localKeyIdAttribute != null) {
                safeBag.Attributes.Add(localKeyIdAttribute);
            }
            bags.Add(safeBag);
        }

        /// <summary>
        /// The MAC key is derived with the PKCS#12 SHA-1 derivation, SaltLength bytes long, and
        /// then used for HMAC-SHA1 over data. Any failure is reported as EngineException 222.
        /// </summary>
        private static byte[] ComputeMacDigest(byte[] data, byte[] salt, int iterations, string password) {
            Pkcs12KeyDerivation derivation = new Pkcs12KeyDerivation();

            derivation.SetSalt(salt);
            derivation.SetHash("SHA1");
            derivation.SetPassword(password);
            try {
                byte[] macKey = derivation.DeriveMacKey(iterations, SaltLength);
                return CryptoEngine.ComputeHmac("HMACSHA1", macKey, data);
            } catch (Exception) {
                throw new EngineException(222, "The specified password is not correct.");
            }
        }

        /// <summary>
        /// Returns the next token after leading whitespace: a single "=" or ",", a quoted string
        /// with its quotes kept, or unquoted text up to the next unescaped "=" or ",". For example,
        /// "CN=a, O=b" yields "CN", "=", "a", ",", "O", "=", "b". A backslash skips the next
        /// character, and unquoted tokens keep trailing spaces. It returns null at end of input or
        /// on an unclosed quote, which is left unconsumed.
        /// </summary>
        private static string ReadDnToken(DnReader reader) {
            reader.SkipWhitespace();
            if (reader.Length() == 0) {
                return null;
            }
            if (reader.CharAt(0) == '=' || reader.CharAt(0) == ',') {
                string separator = reader.CharAt(0).ToString();

                reader.Advance(1);
                return separator;
            } else if (reader.CharAt(0) == '"') {
                for (int i = 1; i < reader.Length(); i++) {
                    if (reader.CharAt(i) == '\\') {
                        i = i + 1;
                    } else if (reader.CharAt(i) == '"') {
                        string token = BufferHelper.Substring(reader.Remaining(), 0, i + 1);

                        reader.Advance(i + 1);
                        return token;
                    }
                }
                return null;
            }
            for (int j = 0; j < reader.Length(); j++) {
                if (reader.CharAt(j) == '\\') {
                    j = j + 1;
                } else if (reader.CharAt(j) == ',' || reader.CharAt(j) == '=') {
                    string token = BufferHelper.Substring(reader.Remaining(), 0, j);

                    reader.Advance(j);
                    return token;
                }
            }

            // No separator was found, so the rest of the text is the last token and the reader is
            // emptied.
            string rest = reader.Remaining();

            reader.Clear();
            return rest;
        }

        /// <summary>
        /// Finds the first name=value pair whose name exactly and case-sensitively equals
        /// attribute, and returns the value token as read, quotes included. It returns "" when not
        /// found, and also when a pair lacks "=" or pairs are not separated by ",". If the match is
        /// followed by nothing after "=", the result is null.
        /// </summary>
        public static string GetDnAttributeValue(string dn, string attribute) {
            DnReader reader = new DnReader();

            reader.SetText(dn);
            while (reader.Length() > 0) {
                string name = ReadDnToken(reader);
                string value = ReadDnToken(reader);

                if (value == null || !value.Equals("=")) {
                    return "";
                }

                value = ReadDnToken(reader);
                if (name.Equals(attribute)) {
                    return value;
                }
                string separator = ReadDnToken(reader);

                if (separator == null && reader.Length() == 0) {
                    break;
                }
                if (!separator.Equals(",")) {
                    return "";
                }
            }
            return "";
        }

        /// <summary>
        /// Gives a canonical form used by the comparisons: "OID." prefixes are removed, known OIDs
        /// become names, names are upper-cased, and S, EMAIL, EMAILADDRESS and TITLE become ST, E,
        /// E and T. "#hex" values are decoded from DER, and pairs are sorted by name then value and
        /// joined with "," and no spaces. For example, "o=b, cn=a" becomes "CN=a,O=b". Malformed
        /// input or any exception returns dn unchanged.
        /// </summary>
        public static string NormalizeDistinguishedName(string dn) {
            string result = "";

            try {
                ObjectList names = new ObjectList();
                ObjectList values = new ObjectList();
                DnReader reader = new DnReader();

                reader.SetText(dn);
                while (reader.Length() > 0) {
                    string name = ReadDnToken(reader);
                    string value = ReadDnToken(reader);

                    if (value == null || !value.Equals("=")) {
                        return dn;
                    }
                    value = ReadDnToken(reader);

                    if (name.ToUpper(CultureInfo.InvariantCulture).StartsWith("OID.", StringComparison.Ordinal) && IsOid(BufferHelper.SubstringFrom(name, 4))) {
                        name = BufferHelper.SubstringFrom(name, 4);
                    }
                    if (IsOid(name) && DerValue.OidNames.ContainsKey(name)) {
                        name = DerValue.GetOidName(name);
                    }

                    string separator;

                    // A missing value, or a "," right after "=", records an empty value. The comma
                    // has then already been read, so parsing continues with the next name.
                    if (value == null || value.Equals(",")) {
                        names.Add(name.ToUpper(CultureInfo.InvariantCulture));
                        values.Add("");
                    } else {
                        names.Add(name.ToUpper(CultureInfo.InvariantCulture));
                        values.Add(value);
                        separator = ReadDnToken(reader);
                        if (separator == null && reader.Length() == 0) {
                            break;
                        }
                        if (!separator.Equals(",")) {
                            return dn;
                        }
                    }
                }
                for (int i = 0; i < names.Count; i++) {
                    if (((string)names[i]).Equals("S")) {
                        names.SetAt("ST", i);
                    }
                    if (((string)names[i]).Equals("EMAIL")) {
                        names.SetAt("E", i);
                    }
                    if (((string)names[i]).Equals("EMAILADDRESS")) {
                        names.SetAt("E", i);
                    }
                    if (((string)names[i]).Equals("TITLE")) {
                        names.SetAt("T", i);
                    }
                    // A value starting with "#" is hex of a DER encoding and is replaced by its
                    // decoded string, so hex and plain forms of the same value compare equal.
                    if (((string)values[i]).StartsWith("#", StringComparison.Ordinal)) {
                        string hex = BufferHelper.SubstringFrom((string)values[i], 1);
                        DerValue der = new DerValue();

                        der.SetConstructed(false);
                        der.Decode(BufferHelper.FromHex(hex));
                        hex = DecodeDerString(der);
                        values.SetAt(hex, i);
                    }
                }
                // This is a bubble sort: each pass walks from the end down to i, swapping
                // neighbours that compare greater by name or, on equal names, by value. Ordinal
                // order makes the result independent of the input order.
                for (int i = 0; i < names.Count; i++) {
                    for (int j = names.Count - 1; j > i; j = j - 1) {
                        string prevName = (string)names[j - 1];
                        string nextName = (string)names[j];
                        string prevValue = (string)values[j - 1];
                        string nextValue = (string)values[j];

                        if (string.Compare(prevName, nextName, StringComparison.Ordinal) > 0 || (string.Compare(prevName, nextName, StringComparison.Ordinal) == 0 && string.Compare(prevValue, nextValue, StringComparison.Ordinal) > 0)) {
                            names.SetAt(nextName, j - 1);
                            values.SetAt(nextValue, j - 1);
                            names.SetAt(prevName, j);
                            values.SetAt(prevValue, j);
                        }
                    }
                }
                for (int i = 0; i < names.Count; i++) {
                    if (result.Length > 0) {
                        result += ",";
                    }
                    result = result + names[i] + "=" + values[i];
                }
            } catch (Exception) {
                result = dn;
            }
            return result;
        }

        /// <summary>
        /// Tries a raw ordinal substring test first, then repeats it on both normalized forms. The
        /// normalized test is still a text match on the sorted string, so name must appear there as
        /// a contiguous piece.
        /// </summary>
        public static bool ContainsDistinguishedName(string name, string dn) {
            if (dn.IndexOf(name, StringComparison.Ordinal) >= 0) {
                return true;
            }
            name = NormalizeDistinguishedName(name);
            dn = NormalizeDistinguishedName(dn);
            return dn.IndexOf(name, StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Exactly equal strings match at once. Otherwise both are normalized, so component order,
        /// name case and the aliases stop mattering, while value case and spacing inside values
        /// still count.
        /// </summary>
        public static bool EqualsDistinguishedName(string first, string second) {
            if (first.Equals(second)) {
                return true;
            }
            first = NormalizeDistinguishedName(first);
            second = NormalizeDistinguishedName(second);
            return first.Equals(second);
        }
    }
}

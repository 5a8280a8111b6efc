using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using CertificateModel;
using AeadCiphers;
using ScpIO;

namespace FileTransfer
{
	/// <summary>The names the async half uses for members of CertificateBuilder.</summary>
	partial class CertificateBuilder
	{
		public static object BuildEcKeyBlob(IAsyncSession privateKey, IConnectionStateProvider publicKey) { return AeadCiphers.PkcsCertificates.ToEcKey((IKeyPairProvider)(object)privateKey, (AeadCiphers.ISshSession)(object)publicKey); }
		public static object BuildEdKeyBlob(EdwardsPrivateKey privateKey, EdwardsPublicKey publicKey) { return AeadCiphers.PkcsCertificates.ToEdKey(privateKey, publicKey); }
		public static object GetEcParameters(NativeCertificate certificate) { return AeadCiphers.PkcsCertificates.GetEcKey(certificate); }
		public static object GetEdParameters(NativeCertificate certificate) { return AeadCiphers.PkcsCertificates.GetEdKey(certificate); }
		/// <summary>The chain check of a server host key certificate (runs at once).</summary>
		public static System.Threading.Tasks.Task<uint> VerifyHostKeyAsync(NativeCertificate certificate, string rootFile, string intermediateFile, string excludedSubjects, int options, string[] chainInfo, string[] errors) { return System.Threading.Tasks.Task.FromResult(AeadCiphers.PkcsCertificates.ValidateChain(certificate, rootFile, intermediateFile, excludedSubjects, options, chainInfo, errors)); }
	}
}

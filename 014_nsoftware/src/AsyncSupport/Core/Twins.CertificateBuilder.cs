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
		/// <summary>The chain check of a server host key certificate (runs at once).</summary>
		public static System.Threading.Tasks.Task<uint> VerifyHostKeyAsync(NativeCertificate certificate, string rootFile, string intermediateFile, string excludedSubjects, int options, string[] chainInfo, string[] errors) { return System.Threading.Tasks.Task.FromResult(AeadCiphers.PkcsCertificates.ValidateChain(certificate, rootFile, intermediateFile, excludedSubjects, options, chainInfo, errors)); }
	}
}

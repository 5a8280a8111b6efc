using System.Threading;
using System.Threading.Tasks;

namespace AeadCiphers
{
	/// <summary>
	/// The async CertMgr's side of the certificate manager engine: it raises the async events
	/// (waiting for each handler, with the token of the running call) and offers each operation as
	/// a task. The operations themselves are the sync ones.
	/// </summary>
	internal partial class CertificateSink
	{
		/// <summary>
		/// Stays None until SetCancellationToken is called. It is never reset here, so a later call
		/// keeps the previous token unless it sets its own.
		/// </summary>
		private CancellationToken cancellationToken = CancellationToken.None;

		/// <summary>
		/// AsyncEvents has to exist before the chained constructor runs, so it cannot receive the
		/// sink then. The back-reference is set afterwards, and events raised before that point get
		/// CancellationToken.None.
		/// </summary>
		public CertificateSink(FileTransfer.ICertificateEvents owner, object syncRoot) : this(new AsyncEvents(owner), syncRoot)
		{
			((AsyncEvents)this.owner).Sink = this;
		}

		/// <summary>
		/// Adapts the async handlers to the engine's synchronous event interface. Each Fire method
		/// returns void, so a handler's task is passed to RunSync rather than handed back.
		/// </summary>
		private sealed class AsyncEvents : ICertManagerEvents
		{
			private readonly FileTransfer.ICertificateEvents target;
			public CertificateSink Sink;

			public AsyncEvents(FileTransfer.ICertificateEvents target) { this.target = target; }

			/// <summary>
			/// A null Sink means construction is still in progress, so there is no running call
			/// whose token could be passed on.
			/// </summary>
			private CancellationToken Token { get { return Sink == null ? CancellationToken.None : Sink.cancellationToken; } }

			public void FireCertChain(byte[] certEncoded, string certSubject, string certIssuer, string certSerialNumber, int trustStatus, int trustInfo)
			{
				// The token is read again for every event, so a handler always sees the token most
				// recently set by SetCancellationToken.
				CertificateModel.TaskHelper.RunSync(target.FireCertChain(certEncoded, certSubject, certIssuer, certSerialNumber, trustStatus, trustInfo, Token));
			}

			public void FireCertList(byte[] certEncoded, string certSubject, string certIssuer, string certSerialNumber, bool hasPrivateKey)
			{
				CertificateModel.TaskHelper.RunSync(target.FireCertList(certEncoded, certSubject, certIssuer, certSerialNumber, hasPrivateKey, Token));
			}

			public void FireKeyList(string keyContainer, int keyType, string algId, int keyLen)
			{
				CertificateModel.TaskHelper.RunSync(target.FireKeyList(keyContainer, keyType, algId, keyLen, Token));
			}

			public void FireError(int errorCode, string description)
			{
				CertificateModel.TaskHelper.RunSync(target.FireError(errorCode, description, Token));
			}

			public void FireStoreList(string certStore)
			{
				CertificateModel.TaskHelper.RunSync(target.FireStoreList(certStore, Token));
			}

			public void FireLog(int logLevel, string message, string logType)
			{
				CertificateModel.TaskHelper.RunSync(target.FireLog(logLevel, message, logType, Token));
			}
		}

		/// <summary>The token of the running call, handed to the events it raises.</summary>
		public void SetCancellationToken(CancellationToken token) { cancellationToken = token; }

		public void SetProduct(string value) { SetProductName(value); }
		public void SetBuild(string value) { SetBuildNumber(value); }

		/// <summary>An error of an event handler: kept and thrown when the running operation ends.</summary>
		public void ReportError(FileTransfer.SshException error)
		{
			// Only the first handler error is kept. Later errors during the same operation are
			// dropped.
			if (pendingError == null) pendingError = error;
		}

		/// <summary>
		/// These methods are not async, so the work runs on the caller's thread before a completed
		/// task is returned. An exception is thrown directly from the call instead of arriving in a
		/// faulted task.
		/// </summary>
		public Task CheckCRLAsync() { CheckCRL(); return Task.CompletedTask; }
		public Task CheckOCSPAsync() { CheckOCSP(); return Task.CompletedTask; }
		public Task<string> ConfigAsync(string configuration) { return Task.FromResult(Config(configuration)); }
		public Task CreateCertificateAsync(string certSubject, int serialNumber) { CreateCertificate(certSubject, serialNumber); return Task.CompletedTask; }
		public Task CreateKeyAsync(string keyName) { CreateKey(keyName); return Task.CompletedTask; }
		public Task DeleteCertificateAsync() { DeleteCertificate(); return Task.CompletedTask; }
		public Task DeleteKeyAsync(string keyName) { DeleteKey(keyName); return Task.CompletedTask; }
		public Task ExportCertificateAsync(string certFile, string password) { ExportCertificate(certFile, password); return Task.CompletedTask; }
		public Task<string> GenerateCSRAsync(string certSubject, string keyName) { return Task.FromResult(GenerateCSR(certSubject, keyName)); }
		public Task ImportCertificateAsync(string certFile, string password, string subject) { ImportCertificate(certFile, password, subject); return Task.CompletedTask; }
		public Task ImportSignedCSRAsync(byte[] signedCSR, string keyName) { ImportSignedCSR(signedCSR, keyName); return Task.CompletedTask; }
		public Task IssueCertificateAsync(string certSubject, int serialNumber) { IssueCertificate(certSubject, serialNumber); return Task.CompletedTask; }
		public Task<string> ListCertificateStoresAsync() { return Task.FromResult(ListCertificateStores()); }
		public Task<string> ListKeysAsync() { return Task.FromResult(ListKeys()); }
		public Task<string> ListMachineStoresAsync() { return Task.FromResult(ListMachineStores()); }
		public Task<string> ListStoreCertificatesAsync() { return Task.FromResult(ListStoreCertificates()); }
		public Task<string> ReadCSRAsync(string csr) { return Task.FromResult(ReadCSR(csr)); }
		public Task ReadCertificateAsync(string fileName) { ReadCertificate(fileName); return Task.CompletedTask; }
		public Task ResetAsync() { Reset(); return Task.CompletedTask; }
		public Task SaveCertificateAsync(string fileName) { SaveCertificate(fileName); return Task.CompletedTask; }
		public Task<string> ShowCertificateChainAsync() { return Task.FromResult(ShowCertificateChain()); }
		public Task<string> SignCSRAsync(byte[] csr, int serialNumber) { return Task.FromResult(SignCSR(csr, serialNumber)); }
	}
}

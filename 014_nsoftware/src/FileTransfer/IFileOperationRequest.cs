/*
 * Sends one asynchronous request carrying client and server certificate handles, user name, token
 * type, challenge strings, an access token and a list of byte arrays.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace FileTransfer {
	internal interface IFileOperationRequest {
		Task SendFileRequestAsync(CertificateHandle clientKey, CertificateHandle serverKey, string username, string tokenType, List<string> challenge, byte[] accessToken, List<byte[]> responce, CancellationToken cancellationToken);
	}
}

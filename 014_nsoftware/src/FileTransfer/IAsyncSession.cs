/*
 * Combines three key interfaces and adds GetAsyncState, which returns a BigNumber.
 */
namespace FileTransfer {
    internal interface IAsyncSession : PrivateKeyBlob, IDataProvider, IKeyHandleProvider {
        BigNumber GetAsyncState();
    }
}

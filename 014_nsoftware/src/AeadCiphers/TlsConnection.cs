/*
 * Forwards the connection's events to an IConnectionHost, tagging each with the remote name given
 * at construction: errors, close, incoming data, handshake, progress, packets, messages and
 * file-transfer notifications. It also keeps a pending byte buffer and a one-shot filter on
 * incoming data that ResetState arms.
 */
using AeadCiphers;
using ScpIO;
using System;
using System.Net.Sockets;
using System.Net.Security;
using System.Net.NetworkInformation;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;


namespace AeadCiphers
{
  internal class TlsConnection : ConnectionBase, ICloneable, IFileTransferEvents {
    private IConnectionHost host;
    /// <summary>
    /// Nonzero arms the filter in ReceiveData; ResetState sets it, and the first received block
    /// clears it.
    /// </summary>
    private int finishedCheck;                   

    protected internal bool isSecure;
    protected internal string remoteName; 
    private byte[] pendingData = EmptyBytes.Empty;
    internal TlsConnection(IConnectionHost owner, System.Net.Sockets.Socket socket, object state, string name)
      : base(null, socket, state) {
      host = owner;
      remoteName = name;
    }
    public void SetSslEnabledCipherSuites(string identity) {     
      // Cipher-suite text is stored on the tlsIdentity label; without a label the setter does
      // nothing and the getter returns "*".
      if (tlsIdentity.GetLabel() != null) {
        tlsIdentity.GetLabel().SetIdentity(identity);
      }
    }

    public string GetSslEnabledCipherSuites() {
      if (tlsIdentity.GetLabel() != null) {
        return ((IConnectionLabel)tlsIdentity.GetLabel()).GetIdentity();
      }
      return "*";
    }
    
    public override void SetSecure(bool value) {
      isSecure = value;
    }

    public override bool IsSecure() {
      return isSecure;
    }

    public virtual void HandleMessage(StreamAdapter message) {
      WriteStream(message);
    }

    public string GetRemoteName() {
      return remoteName;
    }

    public byte[] GetPendingData() {
      return pendingData;
    }

    public void SetPendingData(byte[] data) {
      pendingData = data;
    }

    public void SetPendingSegment(byte[] buffer, int offset, int length) { 
      SetPendingData(BufferHelper.Copy(buffer, offset, length));
    }
    public string GetEndpointName() {
      return GetLocalAddress();
    }
    public override void ResetState() {
      finishedCheck = _aUe() ? 16 : 0;
    }

    public override void ReportError(int code, string description) {
      host.RelayError(remoteName, code, description);
    }

    public override void ReportClosed() {
      host.RelayClosed(remoteName);
    }

    /// <summary>
    /// While the filter is armed, a block whose first four bytes are 20, 0, 0 and 12 is dropped
    /// instead of relayed. Any first block disarms the filter, whether or not it was dropped.
    /// </summary>
    public override void ReceiveData(byte[] data, bool isFinal) {
      if ((finishedCheck > 0) && 
        (data[0] == 20) && 
        (data[1] == 0) && 
        (data[2] == 0) && 
        (data[3] == 12)) {
        finishedCheck = 0;
        return; 
      }
      finishedCheck = 0;
      host.RelayDataIn(remoteName, data, isFinal);
    }

    public override void ReportHandshake(int code, string description) {
      host.RelayConnected(remoteName, code, description);
    }

    public override void ReportProgress(int code, string description) {
      host.RelayProgress(remoteName, code, description);
    }

    public override void SendPacket(byte[] data, string value1,
      string value2, string value3, bool[] result) {
      host.RelayPacket(remoteName, data, value1, value2, value3, result);
    }

    public override void ReportMessage(string message) {
      host.RelayMessage(remoteName, message);
    }

    public void NotifyTransferChunk(string name, byte[] data, string value1, string value2,
      string value3, bool[] result) {
      host.RelayPacket(remoteName, data, value1, value2, value3, result);
    }

    /// <summary>
    /// Only the new name is relayed, as a plain message.
    /// </summary>
    public void NotifyRename(string oldName, string newName) {
      host.RelayMessage(remoteName, newName);
    }

    public void NotifyAttributes(string name, string path, string value, int[] numbers,
      string[] values1, string[] values2, string[] values3) {
      host.RelayAttributes(remoteName, path, value, numbers, values1, values2, values3);
    }

    /// <summary>
    /// Cloning always throws, with the code named ErrorUnsupported.
    /// </summary>
    public virtual object Clone() {
      throw new EngineException(ErrorUnsupported, 
        "Clone is not supported by Connection.");
    }
  }
}

/*
 * Reads replies from a queue of incoming packets and matches them to the request just sent.
 * ReadBlockAsync sends a request through WriteEntryAsync, then passes the current requestId to
 * ReadChunkAsync. ReadChunkAsync waits for a queued packet, skips stale or buffered replies,
 * checks id, status code and type, and raises SshException on a mismatch. GetRemoteFileAsync and
 * ResolvePathAsync build requests and send them through ReadBlockAsync. The isClosing flag is set
 * during waits and cleared afterwards, with a CollectionHelper.Pulse on syncRoot.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Security.Authentication;
using System.Net.Security;
using System.Net.Sockets;

namespace FileTransfer {
	/// <summary>
	/// Private support class.
	/// </summary>
	internal partial class SftpSession2 : SshSession3, ISftpRequestSender {
	    /// <summary>
	    /// An expectedError of -1 skips the status and type checks. Any other value names the
	    /// status code accepted besides 0. expectedId is the request id the reply must carry.
	    /// </summary>
	    private async Task<Packet> ReadChunkAsync(int expectedType, int expectedError, int expectedId, string operation) {
	        Packet expectedPacketReceived = null;
	        int ptype = 0;

	        while (true) {
	            // The finally clears isClosing and pulses syncRoot even when WaitForPacketAsync
	            // throws or the disconnect exception fires.
	            isClosing = true;
	            try {
	                // wait for packet to arrive
	                while (outgoingPacket.Count == 0) {
	                    await WaitForPacketAsync().ConfigureAwait(false);
	                    if (!IsConnected()) throw new SshException(1001, "Encountered error while waiting for packet: server disconnected.");
	                }
	            }
	            finally {
	                isClosing = false;
	                CollectionHelper.Pulse(syncRoot);
	            }

	            lock (outgoingPacket) {
	                expectedPacketReceived = (Packet)outgoingPacket[0];
	                outgoingPacket.RemoveAt(0);
	            }

	            ptype = SshSessionBase.ReadMessageType(expectedPacketReceived);
	            // A packet whose id (PeekInt(1)) is in requestBuffer belongs to another
	            // outstanding request. It goes to ProcessPacketAsync and the loop waits again. The
	            // first packet not in the buffer resets it.
	            if (ptype != 2 && !requestBuffer.IsEmpty())
	            {
	                if (requestBuffer.Contains(expectedPacketReceived.PeekInt(1)))
	                {
	                    await ProcessPacketAsync(expectedPacketReceived, false).ConfigureAwait(false);
	                    continue;
	                }
	                requestBuffer.Reset();
	            }
	            break;
	        }

	        // check if packet is expected
	        try
	        {
	            // Type 2 packets skip the id check.
	            if (ptype != 2)
	            {
	                errorCount = expectedPacketReceived.ReadInt32();
	                if (errorCount != expectedId)
	                {
	                    // With expectedId 7, a reply id of 5 is stale and is skipped by reading
	                    // again, while an id of 9 throws 1105. The skipped packet still reaches
	                    // ProcessPacketAsync in this call's finally once the nested read returns.
	                    if (errorCount < expectedId)
	                    {
	                        return await ReadChunkAsync(expectedType, expectedError, expectedId, operation).ConfigureAwait(false);
	                    }
	                    string full_err = operation + " failed: received invalid response from server " + "(expected response id " + expectedId + "; received " + errorCount + ").";
	                    throw new SshException(1105, full_err);
	                }
	            }

	            if (expectedError != -1)
	            {
	                // A status reply passes if its code is 0 or equals expectedError. Otherwise it
	                // throws 1103, e.g. code 3 with text "no access" gives "Read remote directory
	                // failed [3]: no access.".
	                if (ptype == 101)
	                {
	                    pendingRequests = expectedPacketReceived.ReadInt32();
	                    if (pendingRequests != 0 && pendingRequests != expectedError)
	                    {
	                        string err = null;
	                        // Above 2, the message text comes from the packet. Otherwise it is
	                        // looked up from the code.
	                        if (RequestCounter > 2)
	                        {
	                            err = expectedPacketReceived.ReadString(GetEncoding());
	                        }
	                        else
	                        {
	                            err = FileHelpers.GetErrorMessage(pendingRequests);
	                        }

	                        string summary = operation + " failed [" + pendingRequests + "]";
	                        if (err != null && err.Length > 0)
	                        {
	                            summary += ": " + err;
	                        }

	                        if (!summary.EndsWith(".", StringComparison.Ordinal))
	                        {
	                            summary += ".";
	                        }

	                        throw new SshException(1103, summary);
	                    }
	                }
	                else if (ptype != expectedType) throw new SshException(1105, operation + " failed: received invalid response from server " + "(expected response type " + expectedType + "; received " + ptype + ").");
	            }

	            // Even after the checks pass, the reply is not returned until currentTransfer
	            // reports more than zero available.
	            while (currentTransfer.GetAvailable() <= 0L)
	            {
	                await WaitForPacketAsync().ConfigureAwait(false);
	            }
	        }
	        finally
	        {
	            // Runs on return and on every throw above, so the dequeued packet is always
	            // processed.
	            await ProcessPacketAsync(expectedPacketReceived, false).ConfigureAwait(false);
	        }
	        return expectedPacketReceived;
	    }
	
	    /// <summary>
	    /// Returns the record read from the reply, or null when the listing ends with a status
	    /// reply and no entry matched.
	    /// </summary>
	    private async Task<FileInfoRecord> GetRemoteFileAsync(string filePath, bool isFolder)
	    {
	        // get file properties
	        Packet message = null;
	        bool fSucceeded = false;
	
	        // A path not starting with the converted root is joined to directorySeparator.
	        if (!filePath.StartsWith(FileHelpers.ConvertBackslashRoot(isWriteEnabled, LicenseChecker._5hC), StringComparison.Ordinal)) {
                filePath = FileHelpers.JoinPathForHost(isWriteEnabled, directorySeparator, filePath);
            }
	
	        if (isChecksumEnabled)
	        {
	            // Type 7 is used for folders and 17 otherwise. From RequestCounter 4 on, 65535
	            // follows the path.
	            message = FileHelpers.CreateRequest(isFolder ? (byte)7 : (byte)17);
	            message.WriteString(filePath, GetEncoding());
	            if (RequestCounter >= 4) message.WriteInt32(65535);
	
	            var response = await ReadBlockAsync(message, 105, 0, "Get file properties").ConfigureAwait(false);
	            return new FileInfoRecord(response, RequestCounter);
	        }

	        // Without isChecksumEnabled, the record is found by listing directorySeparator entry
	        // by entry.
	        await CreateDirectoryAsync2(directorySeparator).ConfigureAwait(false);

	        fSucceeded = false;
	        try
	        {
	            while (true)
	            {
	                await ShutdownAsync().ConfigureAwait(false);
	                message = FileHelpers.CreateRequest(12);
	                message.WriteBinary(emptyBytes);
	                // expectedError 1 lets status replies with code 0 or 1 come back instead of
	                // throwing.
	                var response = await ReadBlockAsync(message, 104, 1, "Read remote directory").ConfigureAwait(false);
	                if (SshSessionBase.ReadMessageType(response) == 104)
	                {
	                    int nSize = response.ReadInt32();  // listing size
	                    
	                    for (int i = 0; i < nSize; i++)
	                    {
	                        string name = response.ReadString(GetEncoding());
	                        // At RequestCounter 3 or below, each entry carries an extra string
	                        // that is read and discarded to keep the packet position aligned.
	                        if (RequestCounter <= 3) {
	                            response.ReadString(GetEncoding());
	                        }
	                        var newMessage = new FileInfoRecord(response, RequestCounter);
	
	                        // The first entry whose name equals localDirectory is returned.
	                        if (name.Equals(localDirectory))
	                        {
	                            return newMessage;
	                        }
	                    }
	                }
	                else if (SshSessionBase.ReadMessageType(response) == 101)
	                {
	                    // A status reply ends the loop with no match, so the method returns null.
	                    fSucceeded = true;
	                }
	                if (fSucceeded) break;  // break out of while loop
	            }  // end while
	        }
	        finally
	        {
	            // CommitAsync runs on match, loop end or exception.
	            await CommitAsync().ConfigureAwait(false);
	        }

	        return null;
	    }
	
	    /// <summary>
	    /// type and subType become ReadChunkAsync's expectedType and expectedError.
	    /// </summary>
	    private async Task<Packet> ReadBlockAsync(Packet request, byte type, int subType, string name)
	    {
	        try
	        {
	            lock (syncRoot)
	            {
	                isClosing = true;
	                // Reset so pendingRequests stays 0 unless this request's status reply sets it.
	                pendingRequests = 0;
	            }
	
	            await WriteEntryAsync(request).ConfigureAwait(false);
	
	            return await ReadChunkAsync(type, subType, requestId, name).ConfigureAwait(false);
	        }
	        finally
	        {
	            // Clears the flag and pulses even when the write or the read throws.
	            lock (syncRoot)
	            {
	                isClosing = false;
	                CollectionHelper.Pulse(syncRoot);
	            }
	        }
	    }
	
	    /// <summary>
	    /// The decoded name is sent after a leading 0 int. expectedError -1 leaves only the id
	    /// check, and the reply's binary field is encoded back to a string.
	    /// </summary>
	    private async Task<string> ResolvePathAsync(string name)
	    {
	        var namePortion = (await DecodeAsync(name).ConfigureAwait(false));
	        var req = new Packet();
	        req.WriteInt32(0);
	        req.WriteRaw(namePortion);
	
	        var resp = await ReadBlockAsync(req, 0, -1, "").ConfigureAwait(false);
	        string target = await EncodeAsync(resp.ReadBinary()).ConfigureAwait(false);
	        return target;
	    }
    }
}

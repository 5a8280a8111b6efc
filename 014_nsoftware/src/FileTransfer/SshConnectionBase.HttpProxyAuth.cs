/*
 * Sets up a proxy tunnel after a CONNECT request: two incremental state machines answer a digest
 * or scheme-based token proxy challenge, and a third method checks a one-byte reply status. Each
 * auth method is called for each piece of received data, appends it to receiveBuffer and advances
 * on the shared nextPhase field: challenge status line, then headers, then the response body
 * skipped by Content-Length or chunk sizes, then an authenticated CONNECT and its status. They
 * switch the transport between line and raw mode and restore the saved mode and terminator before
 * DisposeSessionAsync.
 */
using System;
using System.Globalization;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;

namespace FileTransfer
{
    internal partial class SshConnectionBase : BaseConnection, IKeyOperations
    {
        /// <summary>
        /// Handles one received piece for the digest flow. The phases run 1 (status line), 2
        /// (headers), 7 (chunk size), 3 (body), 4 (send) and 5 (final status); 6 is set once the
        /// tunnel is up and has no case here.
        /// </summary>
        async Task DigestAuthAsync(byte[] buffer, bool readAhead)
        {
            receiveBuffer.Append(buffer);

            // In line mode a piece is processed only when readAhead is true; in raw mode every
            // piece is processed.
            if (readAhead || !Transport.IsLineMode())
            {
                string statusLine = "";
                int firstSpace;
                int secondSpace;
                string statusCode = "";
                string statusText = "";

                switch (nextPhase)
                {
                    case 1:
                        statusLine = receiveBuffer.AsString();
                        firstSpace = statusLine.IndexOf(" ", StringComparison.Ordinal);
                        secondSpace = statusLine.IndexOf(" ", firstSpace + 1, StringComparison.Ordinal);
                        // The code field is cut out after the first space and bounded by the
                        // second. For example, "HTTP/1.1 407 Proxy Authentication Required" has
                        // spaces at 8 and 12, giving code "407" and text "Proxy Authentication
                        // Required".
                        statusCode = StringHelper.Substring(statusLine, firstSpace + 1, secondSpace);
                        statusText = StringHelper.SubstringFrom(statusLine, secondSpace + 1);
                        int statusNumber = int.Parse(statusCode.Trim());

                        // Anything but a challenge ends the flow. A 2xx status finishes the
                        // handshake at once by restoring the saved transport settings and
                        // disposing the session. Any other code closes the connection before it is
                        // reported.
                        if (statusNumber != 401 && statusNumber != 407)
                        {
                            if (statusCode[0] == '2')
                            {
                                receiveBuffer.Clear();
                                nextPhase = 6;
                                Transport.SetLineMode(savedLineMode);
                                Transport.SetLineTerminator(savedLineTerminator);
                                await DisposeSessionAsync().ConfigureAwait(false);
                                break;
                            }
                            else
                            {
                                await CloseAsync(false, false).ConfigureAwait(false);
                            }

                            // Reached only for non-2xx codes; the status line goes to
                            // ConnectRequestAsync before the exception is thrown.
                            await ConnectRequestAsync(FirewallErrorCode, statusLine, GetCancellationToken()).ConfigureAwait(false);
                            throw new SshException(FirewallErrorCode, "Firewall error while attempting digest authentication. Expected 401 or 407 but got: " + statusNumber.ToString() + " " + statusText);
                        }

                        receiveBuffer.Clear();
                        nextPhase = 2;
                        break;
                    case 2:
                        statusLine = receiveBuffer.AsString();

                        // An empty line ends the headers. With chunked encoding, line mode stays
                        // on so that phase 7 can read the hex size line. Otherwise raw mode is
                        // entered so that phase 3 can count body bytes against Content-Length.
                        if (statusLine.Length == 0)
                        {
                            if (isChunked)
                            {
                                nextPhase = 7;
                                break;
                            }

                            nextPhase = 3;
                            Transport.SetLineMode(false);
                            Transport.SetLineTerminator(LicenseChecker.EmptyData);
                        }

                        string name = HeaderParser.GetName(statusLine);
                        string value = HeaderParser.GetValue(statusLine);

                        if (StringHelper.EqualsIgnoreCase(name, "Content-Length") == true)
                        {
                            // Content-Length also resets the byte counter and clears chunking, so
                            // whichever of it and Transfer-Encoding comes later decides how the
                            // body is read.
                            contentLength = Convert.ToInt32(value.Trim());
                            bytesReceived = 0;
                            isChunked = false;
                        }
                        else if (StringHelper.EqualsIgnoreCase(name, "Proxy-Authenticate"))
                        {
                            // Only values starting with "digest" (any case, after trimming) are
                            // parsed; other schemes offered in further Proxy-Authenticate lines
                            // are ignored.
                            if (value.ToLower(CultureInfo.InvariantCulture).Trim().StartsWith("digest", StringComparison.Ordinal))
                            {
                                digestAuth.ParseChallenge(value);
                            }
                        }
                        else if (StringHelper.EqualsIgnoreCase(name, "Transfer-Encoding") == true && value.Length > 0)
                        {
                            if (StringHelper.EqualsIgnoreCase(value, "Chunked") == true)
                            {
                                isChunked = true;
                            }
                        }
                        break;
                    case 7:
                        try
                        {
                            // The chunk size is hexadecimal, so "1A" gives 26. A size of 0 marks
                            // the last chunk: raw mode is entered, and phase 4 sends the
                            // authenticated request on the next call.
                            contentLength = int.Parse(receiveBuffer.AsString().Trim(), NumberStyles.HexNumber);
                            bytesReceived = 0;

                            if (contentLength == 0)
                            {
                                Transport.SetLineMode(false);
                                Transport.SetLineTerminator(LicenseChecker.EmptyData);
                                nextPhase = 4;
                            }
                            else
                            {
                                nextPhase = 3;
                            }
                        }
                        catch (Exception ex)
                        {
                            // A parse error becomes an SshException carrying FirewallErrorCode;
                            // the connection is not closed here.
                            throw new SshException(FirewallErrorCode, "Failed to parse trunked length: " + SshException.GetMessage(ex));
                        }
                        break;
                    case 3:
                        // buffer.Length counts only the newly delivered piece, not all of
                        // receiveBuffer.
                        bytesReceived = bytesReceived + buffer.Length;

                        // A plain body stays in this phase until Content-Length bytes have
                        // arrived. For example, with Content-Length 100, pieces of 60 and 40 reach
                        // 100 and fall through to phase 4.
                        if (isChunked == false && bytesReceived < contentLength)
                        {
                            break;
                        }

                        if (isChunked == true)
                        {
                            // Chunked data is read with line mode still on. While the count is
                            // below the chunk size, 2 more are added per piece; once it reaches
                            // the size, phase 7 reads the next size line. For a 10-byte chunk
                            // arriving as 6 and then 4, the count goes 6, 8, 12, and phase 7
                            // follows.
                            if (bytesReceived < contentLength)
                            {
                                bytesReceived = bytesReceived + 2;
                            }
                            else
                            {
                                nextPhase = 7;
                            }
                            break;
                        }

                        nextPhase = 4;
                        goto case 4;
                    case 4:
                        // Without a configured digest URI, the digest covers host:port, the same
                        // authority the CONNECT line names.
                        string digestUri = StringHelper.IsNullOrEmpty(proxySettings.GetDigestUri()) ? GetRemoteHost() + ":" + GetRemotePort().ToString() : proxySettings.GetDigestUri();
                        digestAuth.SetCredentials(proxySettings.GetUser(), proxySettings.GetPassword());
                        // Credentials are set and Prepare is run with the CONNECT method and an
                        // empty body before the authorization value is read.
                        digestAuth.Prepare("CONNECT", digestUri, LicenseChecker.EmptyData);

                        string authorization = digestAuth.GetAuthorization();
                        // The Host header is added for every version except HTTP/1.0. The blank
                        // line after the extra headers ends the request.
                        string request = "CONNECT " + GetRemoteHost() + ":" + GetRemotePort().ToString() + " " + httpVersion + "\r\n" +
                                      (!StringHelper.EqualsIgnoreCase(httpVersion, "HTTP/1.0") ? "Host: " + GetRemoteHost() + ":" + GetRemotePort().ToString() + "\r\n" : "") +
                                      "Content-Length: 0\r\nProxy-Connection: Keep-Alive\r\nPragma: no-cache\r\n" + "Proxy-Authorization: " + authorization + "\r\n" + GetExtraHeaders() + "\r\n";

                        await SendAsync(StringHelper.ToBytes(request)).ConfigureAwait(false);
                        nextPhase = 5;
                        break;
                    case 5:
                        // This is the response to the authenticated CONNECT. Only the first
                        // character of the code is checked, so any 2xx succeeds.
                        statusLine = receiveBuffer.AsString();
                        firstSpace = statusLine.IndexOf(" ", StringComparison.Ordinal);
                        secondSpace = statusLine.IndexOf(" ", firstSpace + 1, StringComparison.Ordinal);
                        statusCode = StringHelper.Substring(statusLine, firstSpace + 1, secondSpace);
                        statusText = StringHelper.SubstringFrom(statusLine, secondSpace + 1);

                        if (statusCode[0] != '2')
                        {
                            await CloseAsync(false, false).ConfigureAwait(false);
                            // ConnectRequestAsync receives the contents of challengeBuffer here,
                            // not the status line.
                            await ConnectRequestAsync(FirewallErrorCode, challengeBuffer.AsString(), GetCancellationToken()).ConfigureAwait(false);
                            string message = "Firewall error after digest authentication. Expected a status code beginning with 2 but got: " + statusCode + " " + statusText;
                            throw new SshException(FirewallErrorCode, message);
                        }

                        receiveBuffer.Clear();
                        nextPhase = 6;
                        // The saved line mode and terminator are put back before
                        // DisposeSessionAsync, so the transport leaves the handshake with the
                        // settings it had on entry.
                        Transport.SetLineMode(savedLineMode);
                        Transport.SetLineTerminator(savedLineTerminator);
                        await DisposeSessionAsync().ConfigureAwait(false);
                        break;
                }

                // Each handled piece is cleared after its phase, so every call sees only its own
                // line or raw data. Pieces that arrive in line mode without readAhead stay
                // buffered and join the next one.
                receiveBuffer.Clear();
            }
        }

        /// <summary>
        /// Handles one received piece for the token flow. The phases run 1 (status), 2 (headers), 6
        /// (chunk size), 3 (body and send), 4 (authenticated status) and 5 (remaining headers).
        /// Unlike the digest flow, each case clears receiveBuffer itself.
        /// </summary>
        async Task NtlmAuthAsync(byte[] buffer, bool readAhead)
        {
            receiveBuffer.Append(buffer);

            if (readAhead || !Transport.IsLineMode())
            {
                string statusLine = "";
                int firstSpace, secondSpace;
                string statusCode = "";
                string statusText = "";

                switch (nextPhase)
                {
                    case 1:
                        statusLine = receiveBuffer.AsString();
                        firstSpace = statusLine.IndexOf(" ", StringComparison.Ordinal);
                        secondSpace = statusLine.IndexOf(" ", firstSpace + 1, StringComparison.Ordinal);
                        statusCode = StringHelper.Substring(statusLine, firstSpace + 1, secondSpace);
                        statusText = StringHelper.SubstringFrom(statusLine, secondSpace + 1);
                        int statusNumber = int.Parse(statusCode.Trim());

                        // A 2xx here skips authentication and goes to phase 5, which waits for the
                        // end of the headers before restoring the transport.
                        if (statusNumber != 401 && statusNumber != 407)
                        {
                            if (statusCode[0] == '2')
                            {
                                receiveBuffer.Clear();
                                nextPhase = 5;
                                break;
                            }
                            else
                            {
                                await CloseAsync(false, false).ConfigureAwait(false);
                            }

                            await ConnectRequestAsync(FirewallErrorCode, statusLine, GetCancellationToken()).ConfigureAwait(false);
                            throw new SshException(FirewallErrorCode, "Firewall error while attempting NTLM authentication. Expected 401 or 407 but got: " + statusNumber.ToString() + " " + statusText);
                        }

                        receiveBuffer.Clear();

                        nextPhase = statusCode[0] == '2' ? 5 : 2;
                        break;
                    case 2:
                        statusLine = receiveBuffer.AsString();

                        string name = HeaderParser.GetName(statusLine);
                        string value = HeaderParser.GetValue(statusLine);

                        if (StringHelper.EqualsIgnoreCase(name, "Content-Length") == true)
                        {
                            contentLength = Convert.ToInt32(value.Trim());
                            bytesReceived = 0;
                        }
                        else if (StringHelper.EqualsIgnoreCase(name, "Proxy-Authenticate"))
                        {
                            // The challenge is the value after the scheme name and one space, so
                            // for a 4-character scheme "ABCD xyz" stores "xyz". A value no longer
                            // than the scheme plus one leaves challengeBuffer unchanged.
                            string scheme = GetAuthScheme();

                            if (value.Length > scheme.Length + 1)
                            {
                                challengeBuffer.Assign(StringHelper.SubstringFrom(value, scheme.Length + 1));
                            }
                        }
                        else if (StringHelper.EqualsIgnoreCase(name, "Transfer-Encoding") == true && value.Length > 0)
                        {
                            if (StringHelper.EqualsIgnoreCase(value, "Chunked") == true)
                            {
                                isChunked = true;
                            }
                        }

                        // An empty piece delivered with readAhead is the blank line after the
                        // headers. Chunked bodies go to phase 6 to read a size line in line mode;
                        // other bodies switch to raw mode for phase 3.
                        if (readAhead == true && buffer.Length == 0)
                        {
                            nextPhase = (isChunked ? 6 : 3);
                            if (nextPhase == 3)
                            {
                                Transport.SetLineTerminator(LicenseChecker.EmptyData);
                                Transport.SetLineMode(false);
                            }
                        }

                        receiveBuffer.Clear();

                        // With no body (phase 3 and Content-Length 0) there is nothing to wait
                        // for, so phase 3 runs now and sends the request at once.
                        if (nextPhase != 3 || contentLength != 0)
                            break;

                        goto case 3;

                    case 3:
                        // Counts the raw bytes of this piece. When entered by the jump from phase
                        // 2, the buffer is already cleared and adds 0.
                        bytesReceived = bytesReceived + receiveBuffer.Length();

                        receiveBuffer.Clear();

                        if (bytesReceived < contentLength)
                        {
                            break;
                        }
                        else
                        {
                            // Once the body or chunk is complete, CRLF line mode is restored to
                            // read the next chunk size or the reply status line.
                            Transport.SetLineTerminator(LicenseChecker.CrLf);
                            Transport.SetLineMode(true);
                        }

                        // A finished non-empty chunk leads back to phase 6. A zero-size chunk or a
                        // complete plain body leads to sending the request.
                        if (isChunked == true && contentLength > 0)
                        {
                            nextPhase = 6;
                            break;
                        }

                        // BuildAuthToken gets the scheme, the credentials, the remote host and the
                        // challenge kept from phase 2.
                        string token = BuildAuthToken(GetAuthScheme(), proxySettings.GetUser(), proxySettings.GetPassword(), GetRemoteHost(), challengeBuffer.AsString());

                        string request = "CONNECT " + GetRemoteHost() + ":" + GetRemotePort().ToString() + " " + httpVersion + "\r\n" + (!StringHelper.EqualsIgnoreCase(httpVersion, "HTTP/1.0")
                                      ? "Host: " + GetRemoteHost() + ":" + GetRemotePort().ToString() + "\r\n"
                                      : "") + "Proxy-Authorization: " + GetAuthScheme() + " " + token + "\r\nProxy-Connection: Keep-Alive\r\n" + GetExtraHeaders() + "\r\n";

                        await SendAsync(StringHelper.ToBytes(request)).ConfigureAwait(false);
                        // Body tracking is reset before phase 4 reads the reply.
                        isChunked = false;
                        contentLength = bytesReceived = 0;
                        nextPhase = 4;
                        break;
                    case 6:
                        // Empty lines are ignored. A non-empty line is a hex chunk size, so "200"
                        // means 512 bytes, which phase 3 then counts in raw mode. A zero size also
                        // goes to phase 3, where the next piece completes it at once.
                        if (receiveBuffer.Length() > 0)
                        {
                            contentLength = int.Parse(receiveBuffer.AsString().Trim(), NumberStyles.HexNumber);
                            bytesReceived = 0;
                            nextPhase = 3;
                            Transport.SetLineTerminator(LicenseChecker.EmptyData);
                            Transport.SetLineMode(false);
                        }

                        receiveBuffer.Clear();

                        break;
                    case 4:
                        statusLine = receiveBuffer.AsString();

                        firstSpace = statusLine.IndexOf(" ", StringComparison.Ordinal);
                        secondSpace = statusLine.IndexOf(" ", firstSpace + 1, StringComparison.Ordinal);
                        statusCode = StringHelper.Substring(statusLine, firstSpace + 1, secondSpace);
                        statusText = StringHelper.SubstringFrom(statusLine, secondSpace + 1);

                        // Only the first character of the code is tested. Any non-2xx closes the
                        // connection, passes challengeBuffer to ConnectRequestAsync and throws.
                        if (statusCode[0] != '2')
                        {
                            await CloseAsync(false, false).ConfigureAwait(false);
                            await ConnectRequestAsync(FirewallErrorCode, challengeBuffer.AsString(), GetCancellationToken()).ConfigureAwait(false);
                            string message = "Firewall error after NTLM authentication. Expected a status code beginning with 2 but got: " + statusCode + " " + statusText;
                            throw new SshException(FirewallErrorCode, message);
                        }

                        receiveBuffer.Clear();
                        nextPhase = 5;
                        break;
                    case 5:
                        receiveBuffer.Clear();

                        // Remaining headers are dropped until the blank line arrives as an empty
                        // readAhead piece. Only then are the saved transport settings restored and
                        // the session disposed.
                        if (readAhead == true && buffer.Length == 0)
                        {
                            Transport.SetLineMode(savedLineMode);
                            Transport.SetLineTerminator(savedLineTerminator);
                            await DisposeSessionAsync().ConfigureAwait(false);
                        }

                        break;
                }
            }
        }

        /// <summary>
        /// Reads the second byte of reply, which must hold at least two bytes. ReplySuccess
        /// disposes the session. Any other value throws with a message from identdErrorMessages,
        /// indexed by its distance from ReplySuccess: for example, ReplySuccess + 2 picks entry 2.
        /// </summary>
        async Task CheckStatusCodeAsync(byte[] reply)
        {
            if (reply[1] == ReplySuccess)
            {
                await DisposeSessionAsync().ConfigureAwait(false);
            }
            else
            {
                string detail;

                // A value outside the table makes the lookup throw, and the catch reports it as
                // "<not known>" instead.
                try
                {
                    detail = reply[1].ToString() + ": " + identdErrorMessages[reply[1] - ReplySuccess];
                }
                catch (Exception)
                {
                    detail = reply[1].ToString() + ": <not known>";
                }

                throw new SshException(FirewallErrorCode, "Firewall error. " + detail + ".");
            }
        }
    }
}

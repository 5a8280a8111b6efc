/*
 * Runs a TCP listener for an SSH connection class. StartAsync checks certificate settings when
 * needed, resolves the local host to an address, creates and configures the socket, then binds it,
 * moving through a port range on failure. It then hands the socket to AcceptConnectionsAsync on
 * the thread pool. The accept loop keeps a connection only when a subclass reports a free slot and
 * authorizes it, and otherwise closes it. Listening, listenSocket and ListenThread are the shared
 * state. The loop sets Listening when it starts, and CloseListeningAsync clears it, closes the
 * socket and can wait for the loop to null both fields.
 */
using System;

namespace FileTransfer {
    internal abstract class ListenerBase : SshConnectionBase {
        public System.Threading.Thread ListenThread;
        private System.Net.Sockets.Socket listenSocket;

        protected internal abstract bool HasFreeSlot();
        protected internal abstract System.Threading.Tasks.Task<bool> AuthorizeConnectionAsync(System.Net.Sockets.Socket socket);
        protected internal int Backlog; // backlog
        /// <summary>
        /// Set to true by AcceptConnectionsAsync when its loop starts and cleared by
        /// CloseListeningAsync; StartAsync polls it to know the loop is running.
        /// </summary>
        protected internal bool Listening; // Listening
        private string portRange = "";
        // use -1 to indicate unset
        private int selectedPort = -1;
        protected internal bool UseDefaultHost;
        protected internal bool UseLoopbackFallback;
        private bool exclusiveFlag;
        /// <summary>
        /// One SocketAsyncEventArgs and its awaitable are reused for every accept, so the loop
        /// keeps at most one accept pending at a time.
        /// </summary>
        protected AcceptAwaitable acceptAwaitable;
        protected System.Net.Sockets.SocketAsyncEventArgs acceptEventArgs = new System.Net.Sockets.SocketAsyncEventArgs();
        /// <summary>
        /// Defaults to true; SetExclusiveAddressUse and GetExclusiveAddressUse are simply its
        /// inverse.
        /// </summary>
        protected internal bool allowAddressSharing = true;

        internal ListenerBase(object context, object owner)
            : base(context, owner) {
            acceptAwaitable = new AcceptAwaitable(acceptEventArgs);
        }

        internal ListenerBase(object owner)
            : this(null, owner) {
        }

        protected internal override async System.Threading.Tasks.Task<string> HandleRequestAsync(OptionReader request) {
            return await base.HandleRequestAsync(request).ConfigureAwait(false);
        }

        public void SetExclusiveFlag(bool flag) {
            exclusiveFlag = flag;
        }

        public override void SetLocalPort(int port) {
            lock (stateLock) {
                if (Listening) {
                    throw new SshException(106, "Cannot change LocalPort when Listening is true.");
                }
                base.SetLocalPort(port);
            }
        }

        public override void SetLocalHost(string host) {
            lock (stateLock) {
                if (Listening) {
                    throw new SshException(107, "Cannot change LocalHost when Listening is true.");
                }
                configuredLocalHost = host;
                // An IPv6 literal host also switches the IPv6 setting on, so StartAsync picks
                // IPv6Any and IPv6 address families.
                ThrottleHelper.SetUseIPv6(StringHelper.IsIPv6Address(host));
            }
        }

        public override int GetLocalPort() {
            lock (stateLock) {
                return Listening ? CollectionHelper.GetLocalPort(listenSocket) : base.GetLocalPort();
            }
        }

        /// <summary>
        /// While listening this reports the address actually bound. Otherwise it returns the
        /// configured host, then the default host name if UseDefaultHost is set, and else an empty
        /// string, which StartAsync treats as the any-address.
        /// </summary>
        public override string GetLocalHost() {
            lock (stateLock) {
                if (Listening) {
                    return CollectionHelper.GetLocalAddress(listenSocket);
                }
                if (configuredLocalHost != null && configuredLocalHost.Length > 0) {
                    return configuredLocalHost;
                }
                if (UseDefaultHost) {
                    return GetDefaultHost();
                }
                return "";
            }
        }

        protected internal virtual string GetDefaultHost() {
            return CollectionHelper.GetHostName();
        }

        public void SetBacklog(int backlog) {
            // Negative values are stored as 0, and StartAsync turns a backlog of 0 into 50 when it
            // calls Listen.
            Backlog = backlog > 0 ? backlog : 0;
        }

        public int GetBacklog() {
            return Backlog;
        }

        public void SetAllowAddressSharing(bool allow) {
            allowAddressSharing = allow;
        }

        public bool GetAllowAddressSharing() {
            return allowAddressSharing;
        }

        public override void SetExclusiveAddressUse(bool exclusive) {
            SetAllowAddressSharing(!exclusive);
        }

        public override bool GetExclusiveAddressUse() {
            return !GetAllowAddressSharing();
        }

        public string GetPortRange() {
            return portRange;
        }

        public void SetPortRange(string range) {
            // Resetting the selection means the next StartAsync begins again at the first port of
            // the new range.
            selectedPort = -1;
            portRange = range == null ? "" : range;
        }

        public int GetSelectedPort() {
            return selectedPort;
        }

        public void SetSelectedPort(int port) {
            selectedPort = port;
        }

        public bool IsListening() {
            return Listening;
        }

        /// <summary>
        /// With listen false this only stops an active listener. With true, a running listener is
        /// stopped first and then fully rebuilt.
        /// </summary>
        public virtual async System.Threading.Tasks.Task StartAsync(bool listen) {
            if (!listen) {
                if (Listening) {
                    await StopAsync().ConfigureAwait(false);
                }
                return;
            }
            if (Listening) {
                await StopAsync().ConfigureAwait(false);
            }
            ClearErrorAndBeginOperation();
            // For these GetSslStartMode() values a certificate must be present before any socket is created,
            // otherwise error 282 is raised.
            if (GetSslStartMode() == 1 || GetSslStartMode() == 0) {
                if (GetSslCertificate() == null) {
                    string message = "A valid certificate is required before the server can be activated.";
                    throw new SshException(282, message);
                }
                ValidateProtocols();
                ValidateCipherSuites(_Yhe(), GetSslCipherSuites());
            }

            // The address defaults to the any-address of the chosen family. A literal host is used
            // as parsed. Any other host goes through DNS, taking the first entry of the wanted
            // family, or the first entry if none matches.
            System.Net.IPAddress address = null;
            string host = GetLocalHost();
            int port = GetLocalPort();
            Exception error = null;
            try {
                address = GetUseIPv6() ? System.Net.IPAddress.IPv6Any : System.Net.IPAddress.Any;
                if (host.Length > 0) {
                    System.Net.IPHostEntry hostEntry = !System.Net.IPAddress.TryParse(host.Trim(), out address) ? System.Net.Dns.GetHostEntry(host) : null;
                    if (hostEntry != null && hostEntry.AddressList.Length != 0) {
                        address = hostEntry.AddressList[0];
                        for (int i = 0; i < hostEntry.AddressList.Length; i++) {
                            if ((int)hostEntry.AddressList[i].AddressFamily == (GetUseIPv6() ? (int)System.Net.Sockets.AddressFamily.InterNetworkV6 : (int)System.Net.Sockets.AddressFamily.InterNetwork)) {
                                address = hostEntry.AddressList[i];
                                break;
                            }
                        }
                    }
                }
                listenSocket = new System.Net.Sockets.Socket(address.AddressFamily, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);
            } catch (Exception ex) {
                listenSocket = null;
                error = ex;
            }
            // This second attempt runs only if the first socket creation failed and no host was
            // given, and only when UseLoopbackFallback is set.
            try {
                if (listenSocket == null) {
                    if (host == null || host.Length == 0) {
                        if (UseLoopbackFallback) {
                            address = CertificateModel.NetworkDefaults.Ipv4AnyAddress();
                            listenSocket = new System.Net.Sockets.Socket(address.AddressFamily, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);
                        }
                    }
                }
            } catch (Exception ex) {
                listenSocket = null;
                error = ex;
            }
            if (listenSocket == null) {
                string message = "Could not create server socket";
                message = (error != null) ? message + ": " + SshException.GetMessage(error) : message + ".";
                // A SocketException keeps its own error code, and any other failure is reported
                // with code 0.
                throw new SshException(error is System.Net.Sockets.SocketException ? SshException.ErrorCodeOf(error) : 0, message);
            }
            try {
                try {
                    // When GetDualStackMode() is 2, the IPv6 socket is switched out of IPv6-only mode so it can
                    // also accept IPv4 clients. Failure here is ignored.
                    if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 && GetDualStackMode() == 2) {
                        listenSocket.SetSocketOption(System.Net.Sockets.SocketOptionLevel.IPv6, System.Net.Sockets.SocketOptionName.IPv6Only, false);
                    }
                } catch (Exception) { }
                try {
                    // ExclusiveAddressUse is skipped when the Mono.Runtime type is present.
                    // Otherwise it is set to 1 exactly when address sharing is disallowed.
                    if ((System.Type.GetType("Mono.Runtime", false) == null)) {
                        listenSocket.SetSocketOption(System.Net.Sockets.SocketOptionLevel.Socket, System.Net.Sockets.SocketOptionName.ExclusiveAddressUse, allowAddressSharing ? 0 : 1);
                    }
                } catch (System.TypeLoadException) { }
                // ReuseAddress is written only when its current value differs from
                // allowAddressSharing.
                if (((int)listenSocket.GetSocketOption(System.Net.Sockets.SocketOptionLevel.Socket, System.Net.Sockets.SocketOptionName.ReuseAddress) == 1) != allowAddressSharing) {
                    listenSocket.SetSocketOption(System.Net.Sockets.SocketOptionLevel.Socket, System.Net.Sockets.SocketOptionName.ReuseAddress, allowAddressSharing ? 1 : 0);
                }
            } catch (Exception ex) {
                listenSocket = null;
                string message = "Could not configure server socket: " + SshException.GetMessage(ex);
                throw new SshException(ex is System.Net.Sockets.SocketException ? SshException.ErrorCodeOf(ex) : 0, message);
            }
            // With a range, the first candidate comes from ResolvePort, starting after the
            // previously selected port, or at the range start when none is selected (-1).
            if (portRange != null && portRange.Length > 0) {
                selectedPort = ResolvePort(portRange, selectedPort);
                port = selectedPort;
            }
            // Remembering the first candidate lets the loop stop once ResolvePort wraps back to
            // it, so each port in the range is tried at most once.
            int firstPort = selectedPort;
            while (true) {
                try {
                    listenSocket.Bind(new System.Net.IPEndPoint(address, port));
                    listenSocket.Listen(Backlog == 0 ? 50 : Backlog);
                    selectedPort = port;
                    break;
                } catch (Exception ex) {
                    int code = SshException.ErrorCodeOf(ex);
                    string message = "Could not bind server socket: " + SshException.GetMessage(ex);
                    if (portRange != null && portRange.Length > 0) {
                        selectedPort = ResolvePort(portRange, selectedPort);
                    }
                    // Without a port range, a bind failure is final. With a range, the next
                    // candidate is reported through OnErrorWithTokenAsync and tried.
                    if (portRange == null || portRange.Length == 0 || selectedPort == -1) {
                        listenSocket = null;
                        throw new SshException(code, message);
                    }
                    if (selectedPort == firstPort) {
                        listenSocket = null;
                        throw new SshException(code, message);
                    }
                    port = selectedPort;
                    await OnErrorWithTokenAsync(code, message, GetCancellationToken()).ConfigureAwait(false);
                }
            }
            try {
                ThreadPoolRunner.Run(async () => await AcceptConnectionsAsync());
                // The accept loop sets Listening asynchronously, so this polls until it does. An
                // SshException raised meanwhile stops the listener and is rethrown.
                while (!Listening) {
                    await CheckIdleTimeoutAsync(1).ConfigureAwait(false);
                }
            } catch (SshException qx) {
                await StopAsync().ConfigureAwait(false);
                throw qx;
            }
        }

        /// <summary>
        /// Returns the next port after current, wrapping to the first port listed. For
        /// "80,8080-8082" with current 80, the part "80" gives nothing, so the result is 8080.
        /// Current 8080 gives 8081, and current 8082 falls through to 80.
        /// </summary>
        public static int ResolvePort(string range, int current) {
            String[] parts = StringHelper.Split(range, ",", true);
            int firstPort = -1;
            for (int i = 0; i < parts.Length; i++) {
                if (parts[i].Length != 0) {
                    // An open upper end such as "6000-" is read as "6000-65535".
                    if (parts[i].Trim().EndsWith("-", StringComparison.Ordinal))
                        parts[i] += "65535";
                    String[] bounds = StringHelper.Split(parts[i], "-", true);
                    int low = 0, high = 0;
                    try {
                        if (bounds.Length != 0) {
                            low = Int32.Parse(bounds[0]);
                            if (firstPort < 0) {
                                firstPort = low;
                            }
                            if (low > current) {
                                return low;
                            }
                        }
                        if (bounds.Length > 1) {
                            high = Int32.Parse(bounds[1]);
                            if (current < high) {
                                return current + 1;
                            }
                        }
                    } catch (Exception) { }
                }
            }
            return firstPort;
        }

        protected internal async System.Threading.Tasks.Task StopAsync()
        {
            await CloseListeningAsync(true).ConfigureAwait(false);
        }

        protected internal virtual async System.Threading.Tasks.Task CloseListeningAsync(bool wait) {
            if (!Listening && ListenThread == null) { // not listening, no thread.
                return;
            }
            // Clearing Listening and closing the socket makes the pending accept fail, and the
            // loop then sees the flag and exits.
            Listening = false;
            if ((object)listenSocket != null) {
                try {
                    listenSocket.Close();
                }
                catch (System.IO.IOException) { }
            }
            CollectionHelper.PulseAll(stateLock);
            // With wait, this polls until the accept loop has nulled ListenThread and
            // listenSocket, which it does on its way out.
            if (wait == true) { // wait
                while (ListenThread != null) { // note that ListenThread will be set to null in AcceptConnectionsAsync after cleaning up.
                    await CollectionHelper.SleepAsync(stateLock, 20).ConfigureAwait(false);
                }
                while ((object)listenSocket != null) {
                    await WaitForDataAsync();
                }
            }
        }

        protected internal virtual async System.Threading.Tasks.Task AcceptConnectionsAsync() {
            Listening = true;
            while (Listening) { // server loop
                lock (stateLock) {
                    if (!Listening) {
                        break;
                    }
                }
                System.Net.Sockets.Socket acceptedSocket = null;
                try {
                    // The accepted socket is read back from this shared args object after each
                    // accept, so it is cleared first.
                    acceptEventArgs.AcceptSocket = null; // force the SocketAsyncEventArgs object to not reuse the socket.
                    await SocketAcceptor.AcceptAsync(listenSocket, acceptAwaitable);
                    acceptedSocket = acceptEventArgs.AcceptSocket;
                    // Connections beyond the subclass's slot limit are reported as an error, then
                    // shut down and closed without reaching authorization.
                    if (!HasFreeSlot()) {
                        await OnErrorWithTokenAsync(0, "Out of connection slots.", GetCancellationToken()).ConfigureAwait(false);
                        try {
                            acceptedSocket.Shutdown(System.Net.Sockets.SocketShutdown.Both);
                        }
                        catch (System.Exception) { }
                        try {
                            acceptedSocket.Close();
                        }
                        catch (System.Exception) { }
                        continue;
                    }
                    try {
                        bool RetValue = await AuthorizeConnectionAsync(acceptedSocket).ConfigureAwait(false);
                        if (!RetValue) {
                            try {
                                acceptedSocket.Shutdown(System.Net.Sockets.SocketShutdown.Both);
                            }
                            catch (System.Exception) { }
                            try {
                                acceptedSocket.Close();
                            }
                            catch (System.Exception) { }
                        }
                        // If the listener was stopped while authorization was awaited, the loop
                        // exits here. It nulls the fields and pulses stateLock so a waiting
                        // CloseListeningAsync can finish.
                        if (!Listening) {
                            listenSocket = null;
                            ListenThread = null;
                            CollectionHelper.PulseAll(stateLock);
                            return;
                        }
                    }
                    catch (Exception ex) {
                        try {
                            acceptedSocket.Shutdown(System.Net.Sockets.SocketShutdown.Both);
                        }
                        catch (System.Exception) { }
                        try {
                            acceptedSocket.Close();
                        }
                        catch (System.Exception) { }
                        await OnErrorWithTokenAsync(0, "Listening error: " + SshException.GetMessage(ex), GetCancellationToken()).ConfigureAwait(false);
                        ReportException(ex);
                    }
                }
                catch (System.Net.Sockets.SocketException) { }
                catch (System.IO.IOException) { }
                catch (Exception ex) {
                    await OnErrorWithTokenAsync(0, SshException.GetMessage(ex), GetCancellationToken()).ConfigureAwait(false);
                }
            }
            // Nulling listenSocket under the lock and pulsing releases CloseListeningAsync, which
            // waits for this field to become null.
            lock (stateLock) {
                listenSocket = null; // close the listener.
                CollectionHelper.PulseAll(stateLock);
            }
            ListenThread = null;
        }
    }
}

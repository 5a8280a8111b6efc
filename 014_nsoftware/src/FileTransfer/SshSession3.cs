/*
 * Forwards error and log events to optional sinks without awaiting them, and runs one guarded
 * reconnect attempt at a time. ReadLoopAsync returns early while an attempt is running, when the
 * counter in bytesReceived has reached the window limit, or before the time stored in totalBytes.
 * Otherwise it calls OnConnectedAsync, counts failures, and in its finally block reports giving up
 * and sets the next allowed time. DelayRetryHelper waits delayMs and then re-enters ReadLoopAsync.
 */
using System;
using System.Threading.Tasks;

namespace FileTransfer
{
    using CertificateModel;

    internal partial class SshSession3 : SshSessionBase
    {
        private static byte[] markerBytes = new byte[] { 42 };

        public override void OnError(int code, string message)
        {
            if (errorSink != null)
            {
                // The sink's task goes to TaskHelper.Forget instead of being awaited, so OnError
                // returns at once.
                TaskHelper.Forget(errorSink.FireError(code, message, GetCancellationToken()));
            }
        }

        public override void OnLog(int level, string category, string text)
        {
            if (logSink != null)
            {
                TaskHelper.Forget(logSink.FireLog(level, category, text, GetCancellationToken()));
            }
        }

        private async Task RunRetryLoopAsync()
        {
            // Yielding lets the caller carry on before the attempt starts.
            await Task.Yield();
            await ReadLoopAsync();
        }

        private async Task ReadLoopAsync()
        {
            if (closing)
            {
                return;
            }
            // Since && binds tighter than ||, this reads (limit > 0 and counter >= limit) or (now
            // < totalBytes).
            if (GetWindowLimit() > 0 && bytesReceived >= GetWindowLimit() || Clock.NowMilliseconds() < totalBytes)
            {
                return;
            }
            try
            {
                try
                {
                    // Setting closing before connecting makes any overlapping call return at the
                    // first check; the finally block clears it.
                    closing = true;
                    await OnConnectedAsync().ConfigureAwait(continueOnCapturedContext: false);
                    bytesReceived = 0;
                }
                catch (Exception ex)
                {
                    bytesReceived = bytesReceived + 1;
                    // An SshException with code 301 clears disconnecting and resets the counter
                    // instead of counting as a failure.
                    if (ex is SshException sshException && sshException.GetCode() == 301)
                    {
                        disconnecting = false;
                        bytesReceived = 0;
                    }
                }
            }
            finally
            {
                if (disconnecting && GetWindowLimit() > 0 && bytesReceived >= GetWindowLimit())
                {
                    disconnecting = false;
                    if (!IsConnected())
                    {
                        await OnErrorWithTokenAsync(ErrorChannelClosed, "Reconnection attempts stopped. MaxRetryCount reached.", GetCancellationToken()).ConfigureAwait(continueOnCapturedContext: false);
                    }
                }
                // Runs after success and failure alike, so no attempt starts within retryLimit
                // seconds; for example, retryLimit 5 means 5000 ms.
                totalBytes = Clock.NowMilliseconds() + retryLimit * 1000;
                closing = false;
            }
        }

        private async Task OnConnectedAsync()
        {
            if (IsConnected())
            {
                return;
            }
            // A one-element array lets SendKexInitAsync report cancellation, since async methods
            // cannot take ref or out parameters.
            bool[] cancel = new bool[1];
            // With window limit 3 and counter 0, this attempt is number 1 and remaining is 2; a
            // limit of 0 or less gives -1.
            int remaining = GetWindowLimit() <= 0 ? -1 : GetWindowLimit() - bytesReceived - 1;
            await SendKexInitAsync(GetServiceNameText(), GetChannelCount(), bytesReceived + 1, remaining, GetWindowLimit(), GetRetryLimit(), 0, 0, cancel).ConfigureAwait(continueOnCapturedContext: false);
            if (cancel[0])
            {
                disconnecting = false;
                return;
            }
            try
            {
                await SetBlockingAsync(true).ConfigureAwait(continueOnCapturedContext: false);
                if (IsConnected())
                {
                    bytesReceived = 0;
                    OnDebugMessage();
                }
            }
            catch (Exception ex)
            {
                if (!IsConnected())
                {
                    await OnErrorWithTokenAsync(SshException.ErrorCodeOf(ex), SshException.ErrorMessageOf(ex), GetCancellationToken()).ConfigureAwait(continueOnCapturedContext: false);
                    OnChannelEvent(SshException.ErrorCodeOf(ex), SshException.ErrorMessageOf(ex), bytesReceived + 1, remaining);
                }
                // Rethrows wrapped, so ReadLoopAsync's catch counts the failure.
                throw new SshException(ex);
            }
        }

        private sealed class DelayRetryHelper
        {
            public SshSession3 owner;
            public int delayMs;

            internal async Task RunDelayAsync()
            {
                await Task.Delay(delayMs);
                await owner.ReadLoopAsync();
            }
        }
    }
}

using System;
using System.Threading;

namespace AlveTro.Common
{
    /// <summary>
    /// Cross-process signal that an interactive session of the app is running on this machine.
    /// The signal is a held named mutex, so the OS releases it whenever the process exits.
    /// The Global\ name is tried first, with a session-local name as fallback.
    /// </summary>
    public static class InteractiveSessionPresence
    {
        private const string GlobalName = @"Global\AlveTroInteractiveSession";
        private const string LocalFallbackName = "AlveTroInteractiveSession";

        private static readonly object gate = new object();
        private static Mutex held;

        /// <summary>
        /// Claims the signal until <see cref="Release"/> or process exit. Returns true if the
        /// Global\ name was used, false for the local fallback or when neither could be created.
        /// Returns true without doing anything when the signal is already held.
        /// </summary>
        public static bool Acquire()
        {
            // The lock keeps two threads from creating two mutexes and leaking one.
            lock (gate)
            {
                if (held != null)
                    return true;
                foreach (var name in new[] { GlobalName, LocalFallbackName })
                {
                    try
                    {
                        // initiallyOwned is false, so the signal is the named handle existing, not
                        // ownership; other processes can still open it.
                        held = new Mutex(false, name, out _);
                        // Creating the Global name can fail without rights, which is why the local
                        // name is tried next.
                        return name == GlobalName;
                    }
                    catch
                    {
                        // fall through to the next candidate
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Releases the signal immediately. Idempotent.
        /// </summary>
        public static void Release()
        {
            lock (gate)
            {
                // Disposing the handle removes the name once no other process holds it open.
                try { held?.Dispose(); } catch { }
                held = null;
            }
        }

        /// <summary>
        /// True if this process holds the signal, or if either named mutex exists on this machine.
        /// A mutex that exists but cannot be opened for lack of access counts as present.
        /// </summary>
        public static bool IsPresent()
        {
            // Read outside the lock, so a concurrent Acquire or Release may not be seen yet.
            if (held != null)
                return true;
            foreach (var name in new[] { GlobalName, LocalFallbackName })
            {
                try
                {
                    // Opening is used only as an existence test; the handle is closed right away.
                    using var existing = Mutex.OpenExisting(name);
                    return true;
                }
                catch (WaitHandleCannotBeOpenedException)
                {
                    // no mutex with this name — try the next scope
                }
                catch (UnauthorizedAccessException)
                {
                    // Access denied means the mutex exists, so it counts as present.
                    return true;
                }
                catch
                {
                    // any other failure — try the next scope
                }
            }
            return false;
        }
    }
}

using System.Threading;
using System.Threading.Tasks;

namespace FileTransfer
{
	/// <summary>
	/// The lock an async component holds around each public call. One call runs at a time; the
	/// others wait. While the holding call fires an event, a call made from inside a handler on
	/// the same flow is not made to wait for the lock it is already under: its enter returns false
	/// at once, and its exit then releases nothing. The components name the same calls in several
	/// ways (EnterAsync, TryEnterAsync, WaitAsync, Enter(token); Exit, ExitIf, Release, EndCall;
	/// the event brackets EnterEvent, EnterEventHandler, EnterEventScope, Enter() and their exits).
	/// </summary>
	internal class AsyncLock
	{
		private readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
		private readonly AsyncLocal<int> eventDepth = new AsyncLocal<int>();
		private volatile bool owned;

		/// <summary>
		/// Waits for the lock; false when called from an event handler of the holding call, which
		/// goes ahead under that call's lock.
		/// </summary>
		public async Task<bool> EnterAsync(CancellationToken cancellationToken)
		{
			if (eventDepth.Value > 0) return false;
			await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
			return true;
		}

		public Task<bool> TryEnterAsync(CancellationToken cancellationToken) { return EnterAsync(cancellationToken); }
		public Task<bool> WaitAsync(CancellationToken cancellationToken) { return EnterAsync(cancellationToken); }
		public Task<bool> Enter(CancellationToken cancellationToken) { return EnterAsync(cancellationToken); }

		/// <summary>Records that the entered call owns the lock.</summary>
		public void MarkEntered() { owned = true; }
		public void MarkOwned() { MarkEntered(); }
		public void MarkOwner() { MarkEntered(); }
		public void BeginCall() { MarkEntered(); }

		/// <summary>Whether a call holds the lock.</summary>
		public bool IsOwned { get { return owned; } }

		/// <summary>Releases the lock when the call entered it.</summary>
		public void Exit(bool entered)
		{
			if (!entered) return;
			owned = false;
			gate.Release();
		}

		public void ExitIf(bool entered) { Exit(entered); }
		public void Release(bool entered) { Exit(entered); }
		public void EndCall(bool entered) { Exit(entered); }
		public void Leave(bool entered) { Exit(entered); }

		/// <summary>Marks the start of an event's handlers on the current flow.</summary>
		public void EnterEvent() { eventDepth.Value = eventDepth.Value + 1; }
		public void Enter() { EnterEvent(); }
		public void EnterEventHandler() { EnterEvent(); }
		public void EnterEventScope() { EnterEvent(); }

		/// <summary>Marks the end of an event's handlers on the current flow.</summary>
		public void ExitEvent() { if (eventDepth.Value > 0) eventDepth.Value = eventDepth.Value - 1; }
		public void Exit() { ExitEvent(); }
		public void Leave() { ExitEvent(); }
		public void ExitEventHandler() { ExitEvent(); }
		public void ExitEventScope() { ExitEvent(); }

		/// <summary>
		/// Forgets event brackets left open on the current flow, so a new call starts outside any
		/// handler.
		/// </summary>
		public void clearTokenList() { eventDepth.Value = 0; }
	}

	/// <summary>
	/// The synchronization context a component hands its engine: it carries the component's
	/// lock and, once built, the engine object (Owner, Session and externalObj are the names the
	/// components use for it). Posted callbacks run on the thread pool.
	/// </summary>
	internal class SyncGate : SynchronizationContext
	{
		public readonly AsyncLock Lock;
		public object Owner;

		public SyncGate(AsyncLock objLock)
		{
			Lock = objLock;
		}

		public object Session { get { return Owner; } set { Owner = value; } }
		public object externalObj { get { return Owner; } set { Owner = value; } }
	}
}

using System;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;

namespace FileTransfer
{
	/// <summary>
	/// An awaitable accept on a listening socket over one reused SocketAsyncEventArgs: the
	/// listener awaits SocketAcceptor.AcceptAsync, then takes the accepted socket from the event args.
	/// </summary>
	internal sealed class AcceptAwaitable : INotifyCompletion
	{
		private static readonly Action Done = () => { };
		private readonly SocketAsyncEventArgs eventArgs;
		private Action continuation;

		public AcceptAwaitable(SocketAsyncEventArgs eventArgs)
		{
			this.eventArgs = eventArgs;
			eventArgs.Completed += delegate
			{
				Action next = continuation ?? Interlocked.CompareExchange(ref continuation, Done, null);
				if (next != null) next();
			};
		}

		public SocketAsyncEventArgs EventArgs { get { return eventArgs; } }
		public bool IsCompleted { get; internal set; }

		internal void Reset()
		{
			IsCompleted = false;
			continuation = null;
		}

		public AcceptAwaitable GetAwaiter() { return this; }

		public void OnCompleted(Action next)
		{
			if (continuation == Done || Interlocked.CompareExchange(ref continuation, next, null) == Done)
			{
				System.Threading.Tasks.Task.Run(next);
			}
		}

		/// <summary>Throws the accept's socket error, if it failed.</summary>
		public void GetResult()
		{
			if (eventArgs.SocketError != SocketError.Success) throw new SocketException((int)eventArgs.SocketError);
		}
	}

	/// <summary>Starts the accepts of the listeners.</summary>
	internal static class SocketAcceptor
	{
		/// <summary>Starts an accept on the socket; awaiting the result waits for the client.</summary>
		public static AcceptAwaitable AcceptAsync(Socket socket, AcceptAwaitable awaitable)
		{
			awaitable.Reset();
			if (!socket.AcceptAsync(awaitable.EventArgs)) awaitable.IsCompleted = true;
			return awaitable;
		}
	}
}

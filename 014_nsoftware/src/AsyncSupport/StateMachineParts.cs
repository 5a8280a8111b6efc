using System.Runtime.CompilerServices;

namespace FileTransfer
{
	// The hand-written state machines below have their MoveNext in the tree; their
	// SetStateMachine, which only hands the boxed machine to the builder, is not.
	// (Those of SshConnectionBase and SshSessionBase are in Core/, with their classes.)

	internal partial class FileTransferClient
	{
		private partial struct ForwardStringStateMachine
		{
			void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine) { Builder.SetStateMachine(stateMachine); }
		}
	}
}

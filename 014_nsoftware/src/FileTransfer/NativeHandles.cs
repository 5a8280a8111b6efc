/*
 * Plain struct pairing two native pointers with an integer flags field.
 */
using System;

namespace FileTransfer {
	internal struct NativeHandles {
		public IntPtr Handle;
		public int Flags;
		public IntPtr Context;
	}
}

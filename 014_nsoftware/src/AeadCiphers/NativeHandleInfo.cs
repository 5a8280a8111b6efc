/*
 * Groups two native-sized values, Handle and Context, with integer Flags.
 */
namespace AeadCiphers {
    internal struct NativeHandleInfo {
        public nint Handle;
        public int Flags;
        public nint Context;
    }
}

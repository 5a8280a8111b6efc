/*
 * Implementers report a single integer position through GetIndex.
 */
namespace AeadCiphers {
    internal interface IIndexed {
        int GetIndex();
    }
}

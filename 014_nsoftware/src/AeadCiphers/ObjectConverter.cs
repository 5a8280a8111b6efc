/*
 * A delegate type for any function that takes one object and returns one.
 */
namespace AeadCiphers {
    internal delegate object ObjectConverter(object value);
}

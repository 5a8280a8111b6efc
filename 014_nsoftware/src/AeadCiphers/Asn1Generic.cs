/*
 * Plain DER element that adds nothing to DerValue's default parsing and encoding.
 */
namespace AeadCiphers {
internal class Asn1Generic : DerValue {
}
}

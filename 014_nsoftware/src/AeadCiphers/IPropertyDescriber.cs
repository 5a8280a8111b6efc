/*
 * Lists descriptive property names and reports whether serialization applies.
 */
namespace AeadCiphers {
    public interface IPropertyDescriber {
        string[] GetDescriptiveProps();
        bool GetShouldSerialize();
    }
}

/// <summary>
/// Hashes a string with 32-bit FNV-1a over its UTF-16 chars; a null string hashes to 0.
/// </summary>
internal sealed class Fnv1aHasher {
    internal static uint ComputeHash(string s) {
        uint c = 0;

        if (s != null) {
            c = 2166136261;

            for (int i = 0; i < s.Length; i++) {
                c = (c ^ s[i]) * 16777619;
            }
        }

        return c;
    }
}

/*
 * Writes text or byte ranges, finishes, reads everything back, and can copy itself.
 */
namespace AeadCiphers {
    public interface IDataStream {
        void WriteText(string text);
        void WriteRange(byte[] buffer, int offset, int count, bool final);
        void Finish();
        byte[] ReadAll();
        IDataStream CreateCopy();
    }
}

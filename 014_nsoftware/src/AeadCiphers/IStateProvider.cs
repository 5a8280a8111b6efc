namespace AeadCiphers {
    /// <summary>
    /// Exposes the DSA domain parameters.
    /// </summary>
    internal interface IStateProvider {
        IResourceProvider GetParams();
    }
}

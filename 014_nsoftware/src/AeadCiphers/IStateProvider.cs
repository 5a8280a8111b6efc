namespace AeadCiphers {
    /// <summary>
    /// Exposes the resource provider.
    /// </summary>
    internal interface IStateProvider {
        IResourceProvider GetParams();
    }
}

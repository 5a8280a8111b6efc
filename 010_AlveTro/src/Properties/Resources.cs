
namespace AlveTro.Properties
{
    /// <summary>
    /// The files embedded in the application: default configuration and view definitions (JSON),
    /// read from the manifest resources "AlveTro.Resources.&lt;Name&gt;.json". A resource that is not
    /// embedded reads as an empty array, which every reader treats as "no defaults".
    /// </summary>
    internal static class Resources
    {
        /// <summary>Default GlobalFileConfig rows of the MMConfig2 section.</summary>
        internal static byte[] DefaultGlobalMMConfig2 => Read(nameof(DefaultGlobalMMConfig2));

        /// <summary>The built-in selection box views.</summary>
        internal static byte[] ViewsManager_SelectionBoxViews => Read(nameof(ViewsManager_SelectionBoxViews));

        /// <summary>The built-in column views.</summary>
        internal static byte[] ViewsManager_ColumnViews => Read(nameof(ViewsManager_ColumnViews));

        private static byte[] Read(string name)
        {
            using Stream? stream = typeof(Resources).Assembly.GetManifestResourceStream($"AlveTro.Resources.{name}.json");
            if (stream is null)
            {
                return [];
            }

            using var buffer = new MemoryStream();
            stream.CopyTo(buffer);
            return buffer.ToArray();
        }
    }
}

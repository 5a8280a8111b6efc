using AlveTro.Common.Models;

namespace rs.parts.sales.database.Properties
{
    /// <summary>
    /// A connection string entry as the old application's settings stored it; AlveTroConnectionString
    /// copies one of these.
    /// </summary>
    public class RSConnectionString
    {
        public string Name { get; set; }

        public bool Active { get; set; }

        public bool Enabled { get; set; } = true;

        public RSConnectionStringType RSConnectionStringType { get; set; }

        public string ConnectionString { get; set; }
    }
}

/*
 * Holds a named SQL Server connection entry. The connection text and its server, database and
 * integrated-security parts all read and write one SqlConnectionStringBuilder that is created
 * lazily. Setting ConnectionString therefore re-derives DataSource and the other parts, and
 * setting any part rewrites the string. The second constructor copies an RSConnectionString record
 * and gives the copy a fresh GUID.
 */
namespace AlveTro.Common.Models
{
    using Microsoft.Data.SqlClient;
    using AlveTro.Common.Models.DapperModels;

    public class AlveTroConnectionString
    {
        private SqlConnectionStringBuilder _builder;

        public bool Enabled { get; set; } = true;
        public AlveTroConnectionString()
        {
            
        }

        /// <summary>
        /// Each call creates a new random GUID, so two copies of the same record never share one.
        /// </summary>
        public AlveTroConnectionString(RSConnectionString rsConnectionString)
        {
            Name = rsConnectionString.Name;
            Active = rsConnectionString.Active;
            Enabled = rsConnectionString.Enabled;
            RSConnectionStringType = rsConnectionString.RSConnectionStringType;
            ConnectionString = rsConnectionString.ConnectionString;
            GUID = Guid.NewGuid().ToString();
        }

        private SqlConnectionStringBuilder Builder
        {
            // The builder is created on first use, so the properties also work after the
            // parameterless constructor or a deserializer has run.
            get => _builder ??= new SqlConnectionStringBuilder();
            set => _builder = value;
        }

        public bool Active { get; set; }

        /// <summary>
        /// Excluded from Newtonsoft JSON, so only the parts exposed as separate properties are
        /// written out and other connection keywords are not.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public string ConnectionString
        {
            get => Builder.ConnectionString;
            set => Builder.ConnectionString = value;
        }

        public string DataSource
        {
            get => Builder.DataSource;
            set => Builder.DataSource = value;
        }

        public string InitialCatalog
        {
            get => Builder.InitialCatalog;
            set => Builder.InitialCatalog = value;
        }

        public bool IntegratedSecurity
        {
            get => Builder.IntegratedSecurity;
            set => Builder.IntegratedSecurity = value;
        }

        public string Name { get; set; }

        public string GUID { get; set; }

        public string ConnectionType
        {
            get => this.RSConnectionStringType.ToString();
            set
            {
                // Null or unparsable text makes TryParse return false and set the out value to the
                // enum's default, and that default is still stored.
                Enum.TryParse<RSConnectionStringType>(value, out var rSConnectionStringType);
                this.RSConnectionStringType = rSConnectionStringType;
            }
        }

        public RSConnectionStringType RSConnectionStringType { get; set; }

        /// <summary>
        /// Compares only Name, Active, DataSource, Enabled, InitialCatalog and IntegratedSecurity,
        /// so the type, the GUID and other keywords are ignored; on any difference it falls back to
        /// reference equality.
        /// </summary>
        public override bool Equals(object obj)
        {
            var listProp2 = obj as AlveTroConnectionString;

            if (listProp2 != null)
            {
                if (listProp2.Name == this.Name && listProp2.Active == this.Active
                    && listProp2.DataSource == this.DataSource && listProp2.Enabled == this.Enabled
                    && listProp2.InitialCatalog == this.InitialCatalog && listProp2.IntegratedSecurity == this.IntegratedSecurity)
                {
                    return true;
                }
            }

            return base.Equals(obj);
        }

        public override int GetHashCode()
        {
            // Uses object's reference-based hash.
            return base.GetHashCode();
        }

    }
}

/*
 * Describes what to back up: blob access details plus one configuration per table, each naming
 * either columns or a SQL query.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace AlveTro.Common.Models.DTO
{
    public class BackupConfigurationsDTO
    {
        public BlobAccessDetailDTO BlobAccessDetail { get; set; }
        public List<BackupConfigurationDTO> Configurations { get; set; }
    }

    public class BackupConfigurationDTO
    {
        public string ConfigurationName { get; set; }
        public string ContainerRoot { get; set; } = "tablebackups";
        public string TableName { get; set; }
        public List<string> FieldNames { get; set; }
        public string SqlQuery { get; set; }
        public string IsPossibleSql { get; set; }

        /// <summary>
        /// JsonIgnore keeps this and SelectFields out of serialized JSON, since both are derived.
        /// </summary>
        [JsonIgnore]
        public bool IsQuery => !string.IsNullOrEmpty(SqlQuery);

        [JsonIgnore]
        public string SelectFields
        {
            get
            {
                // Fields ["Id","Name"] give "[Id], [Name]"; a null or empty list gives an empty
                // string.
                if (FieldNames == null || FieldNames.Count == 0)
                    return string.Empty;

                return string.Join(", ", FieldNames.Select(x => "[" + x + "]").ToList());
            }
        }
    }
}

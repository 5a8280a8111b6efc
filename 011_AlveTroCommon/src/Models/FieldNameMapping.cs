/*
 * Maps a field name to long and short display labels and to a MainTableFieldTypeEnum value parsed
 * from that name. Equality and hashing use only the parsed value. Two mappings whose names parse
 * to the same member are therefore treated as duplicates.
 */
namespace AlveTro.Common.Models
{
    using AlveTro.Common.Enums;
    using System;

    public class FieldNameMapping
    {
        private string displayText;
        private string displayTextShort;

        public string DisplayText
        {
            get
            {
                // An unset or empty label falls back to FieldName, which may itself be null.
                if (string.IsNullOrEmpty(displayText))
                    return FieldName;
                return displayText;
            }
            set
            {
                displayText = value;
            }
        }

        public string DisplayTextShort
        {
            get
            {
                if (string.IsNullOrEmpty(displayTextShort))
                    return FieldName;
                return displayTextShort;
            }
            set
            {
                displayTextShort = value;
            }
        }

        public string? FieldName { get; set; }


        [Newtonsoft.Json.JsonIgnore]
        public MainTableFieldTypeEnum MainTableFieldType
        {
            get
            {
                // A null or unmatched name yields Unknown, so any two such mappings are equal
                // under Equals and share a hash.
                return Enum.TryParse(FieldName, out MainTableFieldTypeEnum mainTableFieldType) ? mainTableFieldType : MainTableFieldTypeEnum.Unknown;
            }
        }

        public override bool Equals(object? obj)
        {
            if (obj == null)
            {
                return false;
            }

            // The runtime types must match exactly, so an instance of a subclass never equals a
            // base instance.
            if (GetType() != obj.GetType())
            {
                return false;
            }

            FieldNameMapping other = (FieldNameMapping)obj;
            return MainTableFieldType == other.MainTableFieldType;
        }

        public override int GetHashCode()
        {
            return MainTableFieldType.GetHashCode();
        }
    }
}

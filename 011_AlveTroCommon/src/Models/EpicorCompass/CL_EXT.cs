/*
 * Holds fifty free-form text slots for a store and class pair, each a separate nvarchar(30) string
 * named clext_ext_1 through clext_ext_50. The first two properties reuse the names and sizes of
 * CL's first two properties, cl_store_number and cl_class. The class has no update timestamp and
 * no NullableDateTime property, unlike most row types beside it, and so imports nothing beyond its
 * own namespace.
 */
namespace AlveTro.Common.Models.EpicorCompass
{
    public class CL_EXT
    {
        /// <summary>
        /// These two strings carry the store and class values. Each is null when unset, and nothing
        /// here checks the 8- and 2-character widths.
        /// </summary>
        public string cl_store_number { get; set; } // nvarchar(8)
        public string cl_class { get; set; } // nvarchar(2)
        /// <summary>
        /// The slots are numbered properties, not an array, so reading slot n means naming
        /// clext_ext_n directly or going through reflection. C# doesn't cap string length, so the
        /// 30-character limit applies only when values reach the nvarchar(30) column.
        /// </summary>
        public string clext_ext_1 { get; set; } // nvarchar(30)
        public string clext_ext_2 { get; set; } // nvarchar(30)
        public string clext_ext_3 { get; set; } // nvarchar(30)
        public string clext_ext_4 { get; set; } // nvarchar(30)
        public string clext_ext_5 { get; set; } // nvarchar(30)
        public string clext_ext_6 { get; set; } // nvarchar(30)
        public string clext_ext_7 { get; set; } // nvarchar(30)
        public string clext_ext_8 { get; set; } // nvarchar(30)
        public string clext_ext_9 { get; set; } // nvarchar(30)
        public string clext_ext_10 { get; set; } // nvarchar(30)
        public string clext_ext_11 { get; set; } // nvarchar(30)
        public string clext_ext_12 { get; set; } // nvarchar(30)
        public string clext_ext_13 { get; set; } // nvarchar(30)
        public string clext_ext_14 { get; set; } // nvarchar(30)
        public string clext_ext_15 { get; set; } // nvarchar(30)
        public string clext_ext_16 { get; set; } // nvarchar(30)
        public string clext_ext_17 { get; set; } // nvarchar(30)
        public string clext_ext_18 { get; set; } // nvarchar(30)
        public string clext_ext_19 { get; set; } // nvarchar(30)
        public string clext_ext_20 { get; set; } // nvarchar(30)
        public string clext_ext_21 { get; set; } // nvarchar(30)
        public string clext_ext_22 { get; set; } // nvarchar(30)
        public string clext_ext_23 { get; set; } // nvarchar(30)
        public string clext_ext_24 { get; set; } // nvarchar(30)
        public string clext_ext_25 { get; set; } // nvarchar(30)
        public string clext_ext_26 { get; set; } // nvarchar(30)
        public string clext_ext_27 { get; set; } // nvarchar(30)
        public string clext_ext_28 { get; set; } // nvarchar(30)
        public string clext_ext_29 { get; set; } // nvarchar(30)
        public string clext_ext_30 { get; set; } // nvarchar(30)
        public string clext_ext_31 { get; set; } // nvarchar(30)
        public string clext_ext_32 { get; set; } // nvarchar(30)
        public string clext_ext_33 { get; set; } // nvarchar(30)
        public string clext_ext_34 { get; set; } // nvarchar(30)
        public string clext_ext_35 { get; set; } // nvarchar(30)
        public string clext_ext_36 { get; set; } // nvarchar(30)
        public string clext_ext_37 { get; set; } // nvarchar(30)
        public string clext_ext_38 { get; set; } // nvarchar(30)
        public string clext_ext_39 { get; set; } // nvarchar(30)
        public string clext_ext_40 { get; set; } // nvarchar(30)
        public string clext_ext_41 { get; set; } // nvarchar(30)
        public string clext_ext_42 { get; set; } // nvarchar(30)
        public string clext_ext_43 { get; set; } // nvarchar(30)
        public string clext_ext_44 { get; set; } // nvarchar(30)
        public string clext_ext_45 { get; set; } // nvarchar(30)
        public string clext_ext_46 { get; set; } // nvarchar(30)
        public string clext_ext_47 { get; set; } // nvarchar(30)
        public string clext_ext_48 { get; set; } // nvarchar(30)
        public string clext_ext_49 { get; set; } // nvarchar(30)
        /// <summary>
        /// The slots end at 50. Nothing in this class bounds or validates which of them hold
        /// values, and any of them may be null.
        /// </summary>
        public string clext_ext_50 { get; set; } // nvarchar(30)        
    }
}

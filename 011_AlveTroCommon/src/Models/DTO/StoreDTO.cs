using Newtonsoft.Json;

namespace AlveTro.Common.Models.DTO
{
    /// <summary>
    /// DTO class for (stores)/vendorStore record.
    /// </summary>
    public class StoreDTO: AddressDetailDTO
    {
        public string ContactEmail { get; set; }

        public string ContactFirstName { get; set; }

        public bool Primary { get; set; }

        public string ContactLastName { get; set; }

        [JsonIgnore]
        public string ContactName
        {
            get
            {
                // Trim removes the stray space when either part is empty.
                return (ContactFirstName + " " + ContactLastName).Trim();
            }
            set
            {
                // Splits on single spaces, so doubled spaces produce empty parts. A null value
                // throws here.
                string[] conname = value.Split(" ".ToCharArray());
                switch (conname.Length)
                {
                    case 1:
                        ContactFirstName = conname[0];
                        ContactLastName = string.Empty;
                        break;
                    case 2:
                        ContactFirstName = conname[0];
                        ContactLastName = conname[1];
                        break;
                    default:
                        // Split always returns at least one element, so this branch never runs.
                        // Three or more parts keep the first word as the first name and the rest
                        // as the last name. For example "Mary Ann Lee" gives "Mary" and "Ann Lee".
                        if (conname.Length == 0) { ContactFirstName = string.Empty; ContactLastName = string.Empty; }
                        else
                        {
                            ContactFirstName = conname[0];
                            ContactLastName = value.Substring(ContactFirstName.Length).Trim();
                        }
                        break;
                }
            }
        }

        public string ContactPhone { get; set; }

        public DateTime? CreateDate { get; set; }

        public string DRAVEZAMailboxName { get; set; }

        public string DRAVEZAMailboxPassword { get; set; }

        [JsonIgnore]
        public bool HasRequiredDetails
        {
            get
            {
                // Only a positive StoreId counts. The other fields are not checked.
                if (StoreId <= 0) return false;
                else return true;
            }
        }

        public DateTime? LastUpDate { get; set; }

        public string Name { get; set; }

        public int OrganizationID { get; set; }

        public string POSStoreNumber { get; set; }

        public string RSC { get; set; }

        /// <summary>
        /// Represnts the client specific StoreID. Various Client Congifurations can exist resulting in duplicate store numbers.
        /// StoreID should always be the unique key value for a Store record.
        /// <para/>
        /// This means there may be StoreNumbers that are dupliated, but if a StoreID exist, it is NEVER duplicated
        /// </summary>
        public int StoreId { get; set; }

        /// <summary>
        /// Unlike StoreId, this may repeat across client configurations.
        /// </summary>
        public string StoreNumber { get; set; }

        public string UseDRAVEZAMailbox { get; set; }

        public int VendorId { get; set; }
    }
}

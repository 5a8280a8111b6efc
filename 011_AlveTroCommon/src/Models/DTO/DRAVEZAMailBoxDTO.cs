/*
 * Holds a mailbox name and password; Valid is true only when both are non-null and non-empty.
 */
using Newtonsoft.Json;

namespace AlveTro.Common.Models.DTO
{
    public class DRAVEZAMailBoxDTO
    {
        public string MailBox { get; set; }
        public string Password { get; set; }

        /// <summary>
        /// Derived from the other two fields, so it is kept out of JSON output and input.
        /// </summary>
        [JsonIgnore]
        public bool Valid { 
            get
            {
                if(string.IsNullOrEmpty(MailBox) || string.IsNullOrEmpty(Password))
                {
                    return false;
                }

                return true;
            }
        }
    }
}

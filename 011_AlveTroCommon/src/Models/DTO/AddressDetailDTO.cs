/*
 * Carries a postal address and a phone number, with the state and country given as string
 * identifiers.
 */
namespace AlveTro.Common.Models.DTO
{
    public class AddressDetailDTO
    {
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public string City { get; set; }
        public string StateID { get; set; }
        public string Zip { get; set; }
        public string PhoneNumber { get; set; }
        public string CountryID { get; set; }
    }
}

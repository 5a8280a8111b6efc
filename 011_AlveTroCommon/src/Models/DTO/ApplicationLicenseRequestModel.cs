/*
 * Bundles what a license request sends: a username and password, the vendor id, a store number or
 * PC identity (GUID and name), an application id, and a free-form dictionary of extra string
 * values.
 */
using AlveTro.Common.Enums;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace AlveTro.Common.Models.DTO
{
    public class ApplicationLicenseRequestModel
    {
        public string Username { get; set; }
        public string Password { get; set; }

        //vendor record
        public int VendorId { get; set; }

        //store details or pcdetails 
        public string StoreNumber { get; set; }
        public string PCGUID { get; set; }
        public string PCName { get; set; }

        public string RSApplicationId { get; set; }

        public Dictionary<string, string> ValuesDictionary  { get; set; }

     
    }
}

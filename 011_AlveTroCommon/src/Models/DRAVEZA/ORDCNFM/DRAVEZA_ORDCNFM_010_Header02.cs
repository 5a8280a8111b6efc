/*
 * Holds an order's H02 header, either parsed from an exact 80-character line or built from H01
 * values when OC1 lines arrive before any H02. Unlike H01, the member number starts at offset 3,
 * and parsed fields are kept untrimmed.
 */
using System;

namespace AlveTro.Common.Models.DRAVEZA.ORDCNFM;


public class DRAVEZA_ORDCNFM_010_Header02
{


    public DRAVEZA_ORDCNFM_010_Header02(string line)
    {

        if (line.Length != 80)
        {
            throw new ArgumentException("Input string must be 80 characters long.");
        }
        RecordType = line.Substring(0, 3);
        MemberNumber = line.Substring(3, 6);
        BillingInvoiceNumber = line.Substring(9, 10);
        PODate = DateTime.ParseExact(line.Substring(19, 8), "yyyyMMdd", null);
    
    }

    public DRAVEZA_ORDCNFM_010_Header02(string memberNumber, string billingInvoiceNumber, DateTime date, TimeSpan time)
    {
        RecordType = "H02";
        MemberNumber = memberNumber;
        BillingInvoiceNumber = billingInvoiceNumber;
        // The built form adds the H01 time to the date, so it can carry a time of day, while the
        // parsed form is always midnight.
        PODate = date.Add(time);
    }

      // H Record Type 3 Char
       public string RecordType { get; set; }

        // Billing / Invoice number 10 Char
        public string BillingInvoiceNumber { get; set; }

        // Member number 6 Char
        public string MemberNumber { get; set; }

        // Purchase Order Date 8 Char
        public DateTime PODate { get; set; }

}

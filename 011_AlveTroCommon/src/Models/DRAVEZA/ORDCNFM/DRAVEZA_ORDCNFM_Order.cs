/*
 * Groups one H02 order header with its OC1 details, built either from an H02 line or from H01
 * values when details come before any H02.
 */
using System;
using System.Collections.Generic;


namespace AlveTro.Common.Models.DRAVEZA.ORDCNFM;
public class DRAVEZA_ORDCNFM_Order
{
    /// <summary>
    /// Throws when the H02 line is not 80 characters; the loader then keeps adding details to the
    /// previous order.
    /// </summary>
    public DRAVEZA_ORDCNFM_Order(string line) { 
        OrderHeader = new DRAVEZA_ORDCNFM_010_Header02(line);
        Details = new List<DRAVEZA_ORDCNFM_010_OC1>();
    } 
    public DRAVEZA_ORDCNFM_Order(string memberNumber, string billingInvoiceNumber, DateTime date, TimeSpan time)
    {
        OrderHeader = new DRAVEZA_ORDCNFM_010_Header02(memberNumber, billingInvoiceNumber, date, time);
        Details = new List<DRAVEZA_ORDCNFM_010_OC1>();
    }

    public DRAVEZA_ORDCNFM_010_Header02 OrderHeader { get; }
    public string BillingInvoiceNumber { get => OrderHeader?.BillingInvoiceNumber ?? String.Empty; }
    public DateTime OrderDate { get =>OrderHeader?.PODate?? DateTime.Now; }
    public List<DRAVEZA_ORDCNFM_010_OC1> Details { get; set; }

}

/*
 * Links a member number to an item number, with an integer Id and an optional creation date.
 */
using System;

namespace AlveTro.Common.Models.EntitiesOld
{
    public class DRAVEZAMailBoxDropShipItem
    {
        public Int32 Id { get; set; }
        public string MemberNumber { get; set; }
        public string ItemNumber { get; set; }
        public DateTime? CreateDate { get; set; }
    }
}

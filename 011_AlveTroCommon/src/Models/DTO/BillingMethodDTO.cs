/*
 * Pairs a numeric billing method id with its name.
 */
namespace AlveTro.Common.Models.DTO
{
    public class BillingMethodDTO
    {
        public int BillingMethodId { get; set; }

        public string Name { get; set; }
    }
}

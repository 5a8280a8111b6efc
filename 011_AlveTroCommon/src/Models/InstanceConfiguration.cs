/*
 * Pairs a PC name with the maximum number of instances allowed, marked as serializable.
 */
namespace AlveTro.Common.Models
{
    [System.Serializable]
    public class InstanceConfiguration
    {
        public int MaximumInstances { get; set; }

        public string PCName { get; set; }
    }
}

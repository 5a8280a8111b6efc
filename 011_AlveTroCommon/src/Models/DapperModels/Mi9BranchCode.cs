/*
 * Holds a branch code and name and joins them for display: BranchCode "12" and Name "North" give
 * "12 - North".
 */
namespace AlveTro.Common.Models.DapperModels
{
    public class Mi9BranchCode
    {
        public string BranchCode { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;

        public string DisplayText => $"{BranchCode} - {Name}";
    }
}

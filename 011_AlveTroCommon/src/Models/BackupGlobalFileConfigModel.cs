/*
 * One nullable section/name/key/value row, reused for backed-up configs, steps, rounding schemes
 * and views.
 */
namespace AlveTro.Common.Models
{
    public class BackupGlobalFileConfigModel
    {
        public string? Section { get; set; }
        public string? Name { get; set; }
        public string? Key { get; set; }
        public string? Value {  get; set; }

    }
}

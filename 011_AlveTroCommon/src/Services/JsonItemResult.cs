/*
 * Pairs a value of any type with its GlobalFileConfig; both must be set at initialization.
 */
using AlveTro.Common.Models.DapperModels;

namespace AlveTro.Common.Services
{
    public class JsonItemResult<T>
	{
		public required GlobalFileConfig Config { get; set; }
		public required T Value { get; set; }
	}
}

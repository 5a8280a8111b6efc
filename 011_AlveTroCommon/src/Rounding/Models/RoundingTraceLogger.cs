/*
 * Writes a rounding trace at Information level: one header line with the cost and result, then one
 * line per step.
 */
using AlveTro.Common.Rounding.Services;
using Microsoft.Extensions.Logging;


namespace AlveTro.Common.Rounding.Models
{
    public static class RoundingTraceLogger
    {
        public static void LogTrace(ILogger logger, decimal originalCost, decimal finalResult, List<RoundingTraceStep> trace)
        {
            logger.LogInformation("🔎 Rounding trace for {Cost:F2} → {Result:F2}", originalCost, finalResult);
            foreach (var step in trace)
            {
                // Type is left-aligned in 20 characters; input and output are right-aligned in 6
                // with two decimals.
                logger.LogInformation("  {Type,-20}: {Input,6:F2} → {Output,6:F2}", step.Type, step.Input, step.Output);
            }
        }
    }
}

/*
 * Declares one async schema comparison that reports status text and numeric progress through
 * optional splash callbacks.
 */
using System;
using System.Threading.Tasks;

namespace AlveTro.Services
{
    public interface ISchemaComparer
    {
        Task<SchemeComparisonResult> CompareSchemasAsync(
            Action<string> setSplashScreenState = null,
            Action<double, double> setSplashScreenProgress = null);
    }
}

using Dapper;
using System;
using System.Data;
using System.Globalization;
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass
{
    /// <summary>
    /// Dapper handler that maps NullableDateTime to and from database values.
    /// </summary>
    public class DateStringTypeHandler : SqlMapper.TypeHandler<NullableDateTime>
    {
        /// <summary>
        /// A null wrapper and a wrapper with no Value both become DBNull, so neither writes a
        /// placeholder date.
        /// </summary>
        public override void SetValue(IDbDataParameter parameter, NullableDateTime value)
        {
            if (value != null && value.Value.HasValue)
                parameter.Value = value.Value;
            else
                parameter.Value = DBNull.Value;
        }

        /// <summary>
        /// A DateTime value is used as it is; any other value is read through its text form. Only
        /// the two exact invariant-culture patterns below are accepted for text, and anything else
        /// yields null, so a bad date becomes null and never throws.
        /// </summary>
        public override NullableDateTime Parse(object value)
        {
            if (value == null || value is DBNull)
                return null;

            if (value is DateTime dateValue)
                return new NullableDateTime { Value = dateValue };

            // The TryParseExact calls report failure without throwing. This catch stands behind
            // the ToString calls.
            try
            {
                // Parse SQL Server's datetime format: "4/24/2025 12:00:00 AM"
                if (DateTime.TryParseExact(
                    value!.ToString(),
                    "M/d/yyyy h:mm:ss tt",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out DateTime parsed))
                {
                    // For example, "4/24/2025 12:00:00 AM" parses to midnight on that date.
                    return new NullableDateTime { Value = parsed };
                }

                // Fallback for date-only strings
                if (DateTime.TryParseExact(
                    value!.ToString(),
                    "M/d/yyyy",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out DateTime parsedDate))
                {
                    // "4/24/2025" parses to midnight as well. Callers cannot tell it from the full
                    // form.
                    return new NullableDateTime { Value = parsedDate };
                }

                // Text in another format, such as ISO "2025-04-24", lands here and is read as
                // null.
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}

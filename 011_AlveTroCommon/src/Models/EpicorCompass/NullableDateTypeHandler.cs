/*
 * Dapper handler that reads database values as DateTime? and passes DateTime? parameters through
 * unchanged.
 */
using Dapper;

using System;
using System.Data;
using System.Globalization;

namespace AlveTro.Common.Models.EpicorCompass;

public class NullableDateTypeHandler : SqlMapper.TypeHandler<DateTime?>
{
    public override void SetValue(IDbDataParameter parameter, DateTime? value)
    {
        parameter.Value = value;
    }

    public override DateTime? Parse(object value)
    {
        // Sometimes this is a nullable date and sometimes a date 
        // Normalize it to a nullable date
        if (value == null || value is DBNull)
        {
            return null;
        }
        try
        {
            if (value is DateTime date)
            {
                return date;
            }
            // Text is tried as month/day/year with a two-digit 12-hour time and AM/PM, then as
            // bare month/day/year, in invariant culture; any other shape, such as ISO text, gives
            // null.
            if (DateTime.TryParseExact(value.ToString(), "M/d/yyyy hh:mm:ss tt", CultureInfo.InvariantCulture, DateTimeStyles.None, out var result))
            {
                return result;
            }
            else if (DateTime.TryParseExact(value.ToString(), "M/d/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out result))
            {
                return result;
            }
            else
            {
                return null;
            }
        }
        catch (Exception)
        {
            // Any exception during conversion also becomes null instead of failing the row.
            return null;
        }
    }
}

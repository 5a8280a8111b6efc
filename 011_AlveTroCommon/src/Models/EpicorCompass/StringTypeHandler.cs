/*
 * Dapper handler for strings that maps null, DBNull and empty text to null and trims anything
 * else.
 */
using Dapper;

using System;
using System.Data;

namespace AlveTro.Common.Models.EpicorCompass;

public class StringTypeHandler : SqlMapper.TypeHandler<string>
{
    public override void SetValue(IDbDataParameter parameter, string value)
    {
        parameter.Value = value;
    }

    public override string Parse(object value)
    {
        if (value == null || value is DBNull || string.IsNullOrEmpty(value?.ToString()))
        {
            return null;
        }

        // Blank-only text passes the empty check and trims to an empty string, not null.
        return value.ToString().Trim();
    }
}

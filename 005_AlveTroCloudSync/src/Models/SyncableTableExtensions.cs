/*
 * Resolves a SyncableTable's qualified name from its Description attribute, or falls back to
 * "dbo." plus the member name, for example dbo.Vendor.
 */
using System.ComponentModel;

namespace AlveTro.CloudSync.Models;

public static class SyncableTableExtensions
{
    public static string GetFullName(this SyncableTable table)
    {
        // Get the Description attribute if it exists
        var attribute = (DescriptionAttribute?)Attribute.GetCustomAttribute(
            table.GetType().GetField(table.ToString())!,
            typeof(DescriptionAttribute));
        
        return attribute?.Description ?? $"dbo.{table}";
    }
}

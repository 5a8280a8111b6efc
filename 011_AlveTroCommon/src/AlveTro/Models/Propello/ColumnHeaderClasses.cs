/*
 * Defines an attribute that carries a column name string for a property, at most once per
 * property; the constructor sets the name and it cannot be changed afterwards.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlveTro.Models.Propello;
#nullable disable
public class MainTableColumnInfo
{
    
}
[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
public class ColumnNameAttribute : Attribute
{
    public string ColumnName { get; }

    public ColumnNameAttribute(string columnName)
    {
        ColumnName = columnName;
    }
}

using FileHelpers;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;

namespace AlveTro.DataImport.Helpers;

public static class FileHelpersHelper
{
    /// <summary>
    /// Builds one column per public property of T; nullable types map to their underlying type
    /// since DataTable columns take no Nullable&lt;T&gt;.
    /// </summary>
    public static DataTable ConvertToDataTable<T>(IList<T> data)
    {
        var properties = TypeDescriptor.GetProperties(typeof(T));
        var table = new DataTable();
        foreach (PropertyDescriptor prop in properties)
        {
            Type type = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;
            table.Columns.Add(prop.Name, type);
        }

        foreach (T item in data)
        {
            DataRow row = table.NewRow();
            foreach (PropertyDescriptor prop in properties)
            {
                // Null values are stored as DBNull so the row accepts them.
                row[prop.Name] = prop.GetValue(item) ?? DBNull.Value;
            }
            table.Rows.Add(row);
        }

        return table;
    }

    /// <summary>
    /// Returns a new, empty list.
    /// </summary>
    public static List<T> CreateBlobList<T>() where T : class => Activator.CreateInstance(typeof(List<T>)) as List<T>;

    /// <summary>
    /// Only class record types are accepted; value types throw before an engine is built.
    /// </summary>
    public static FileHelperAsyncEngine CreateFileHelperAsyncEngine(Type type)
    {
        return type.IsClass
                ? new FileHelperAsyncEngine(type)
                : throw new InvalidCastException($"Cannot use '{type.FullName}' as it is not a class");
    }

    public static FileHelperEngine<T> CreateFileHelperEngine<T>() where T : class => Activator.CreateInstance(typeof(FileHelperEngine<>).MakeGenericType(typeof(T))) as FileHelperEngine<T>;

    public static FileHelperEngine CreateFileHelperEngine(Type type)
    {
        return type.IsClass
            ? new FileHelperEngine(type)
            : throw new InvalidCastException($"Cannot use '{type.FullName}' as it is not a class");
    }

    /// <summary>
    /// Creates an empty List of the given element type, typed as a non-generic IList.
    /// </summary>
    public static IList GenericList(Type t) => Activator.CreateInstance(typeof(List<>).MakeGenericType(t)) as IList;

    /// <summary>
    /// Non-generic form of ConvertToDataTable: columns come from the given type, not from the list
    /// items, so every item must expose those properties.
    /// </summary>
    public static DataTable ListToDataTable(IList data, Type type)
    {
        var properties = TypeDescriptor.GetProperties(type);
        var table = new DataTable();
        foreach (PropertyDescriptor prop in properties)
        {
            Type type2 = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;
            table.Columns.Add(prop.Name, type2);
        }

        foreach (object datum in data)
        {
            DataRow row = table.NewRow();
            foreach (PropertyDescriptor prop in properties)
            {
                row[prop.Name] = prop.GetValue(datum) ?? DBNull.Value;
            }
            table.Rows.Add(row);
        }

        return table;
    }
}

using FileHelpers;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Reflection;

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
    /// Only class record types are accepted; value types throw before an engine is built. The
    /// layout's read hooks are attached (see <see cref="AttachReadHooks"/>).
    /// </summary>
    public static FileHelperAsyncEngine CreateFileHelperAsyncEngine(Type type)
    {
        return type.IsClass
                ? AttachReadHooks(new FileHelperAsyncEngine(type), type)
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
    /// Attaches the layout's public static Engine_BeforeReadRecord and Engine_AfterReadRecord to
    /// the engine's read events of those names, each bound as that event's own handler type, so
    /// the layout's line and record fixes run as the engine reads. A hook whose signature differs
    /// makes CreateDelegate throw.
    /// </summary>
    internal static TEngine AttachReadHooks<TEngine>(TEngine engine, Type type) where TEngine : class
    {
        foreach (var eventName in new[] { "BeforeReadRecord", "AfterReadRecord" })
        {
            var hook = type.GetMethod("Engine_" + eventName, BindingFlags.Public | BindingFlags.Static);
            var readEvent = engine.GetType().GetEvent(eventName)!;
            if (hook is not null)
                readEvent.AddEventHandler(engine, Delegate.CreateDelegate(readEvent.EventHandlerType!, hook));
        }
        return engine;
    }

    /// <summary>
    /// The records the engine reads from the reader. With a store number limit, only the records
    /// whose Store is that store (leading zeros and surrounding spaces aside) are returned, so rows
    /// of other stores in the file are left out; a layout without a Store keeps every record.
    /// </summary>
    public static IEnumerable<object> ReadRecords(FileHelperAsyncEngine engine, TextReader reader, string? storeNumberLimit = null)
    {
        var store = string.IsNullOrWhiteSpace(storeNumberLimit)
            ? null
            : engine.RecordType.GetProperty("Store", BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
        using (engine.BeginReadStream(reader))
        {
            foreach (var record in engine)
            {
                if (store is null || SameStore(store.GetValue(record) as string, storeNumberLimit!))
                    yield return record;
            }
        }
    }

    private static bool SameStore(string? store, string storeNumber) =>
        string.Equals((store ?? string.Empty).Trim().TrimStart('0').PadLeft(1, '0'), storeNumber.Trim().TrimStart('0').PadLeft(1, '0'), StringComparison.OrdinalIgnoreCase);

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

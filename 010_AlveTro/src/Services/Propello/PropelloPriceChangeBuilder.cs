using AlveTro.Common.Models.EntitiesOld;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlveTro.Services.Propello;

/// <summary>
/// Turns the rows the user is pushing into Propello into price changes.
///
/// Only rows with a positive FuturePrice are pushed, and the new retail
/// price is that FuturePrice.
///
/// Pure (no I/O, no UI).
/// </summary>
public static class PropelloPriceChangeBuilder
{
    /// <summary>
    /// Rows that will actually be pushed, deduped to what Propello keeps.
    ///
    /// The server upserts on SKU+StoreNumber, so two edits to one item and
    /// store within one push save as ONE row carrying the LAST pushed price.
    /// So the last edit wins here too, and it sits at the position of that
    /// SKU's FIRST edit — dedup only ever removes rows, it never reorders the
    /// others.
    ///
    /// <paramref name="effectiveDate"/> comes from the caller rather than being
    /// read from <see cref="System.DateTime.Now"/>, so the changes carry the
    /// date the save uses.
    /// </summary>
    public static IReadOnlyList<PropelloPriceChange> Build(IEnumerable<mainTable> rows, DateOnly? effectiveDate)
    {
        var byKey = new Dictionary<(string Sku, string Store), PropelloPriceChange>();
        var order = new List<(string Sku, string Store)>();

        foreach (var r in rows)
        {
            // Rows with no FuturePrice, or a price of zero or less, are skipped entirely; they
            // never clear a price that was already in place.
            if (r.FuturePrice is not { } fp || fp <= 0) continue;

            var sku = (r.SKU ?? string.Empty).Trim();
            var store = (r.StoreNumber ?? string.Empty).Trim();
            // A blank SKU or store cannot form the server's upsert key, so the row is dropped.
            if (sku.Length == 0 || store.Length == 0) continue;

            var key = (sku, store);
            // Only a key's first appearance fixes its position in the output; later edits replace
            // the value but keep that slot.
            if (!byKey.ContainsKey(key))
                order.Add(key);

            byKey[key] = new PropelloPriceChange(sku, store, fp, effectiveDate);
        }

        return order.Select(k => byKey[k]).ToList();
    }
}

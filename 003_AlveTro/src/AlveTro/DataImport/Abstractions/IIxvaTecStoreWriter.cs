/*
 * A disposable writer that takes batches of Store entities and commits them through SaveChanges.
 */
using System;
using System.Collections.Generic;
using AlveTro.Common.Models.EntitiesOld;

namespace AlveTro.DataImport.Abstractions;

public interface IIxvaTecStoreWriter : IDisposable
{
    void AddStores(IEnumerable<Store> stores);
    void SaveChanges();
}

using AlveTro.Common.Models.EntitiesOld;
using AlveTro.Common.Services;
using AlveTro.DataContexts;
using AlveTro.DataImport.Abstractions;

namespace AlveTro.Services.Adapters;

/// <summary>
/// Implements IIxvaTecStoreWriter using MainDbDataContextFactory-created mainDBDataContext.
/// Wraps the DataContext in the ViewModel layer so DataImport doesn't need a direct
/// reference to AlveTro.DataContexts.
/// </summary>
public class IxvaTecStoreWriter : IIxvaTecStoreWriter, IDisposable
{
    /// <summary>
    /// Owned by this writer and created once in the constructor. All added stores are tracked by
    /// this one context until SaveChanges, and the context is released in Dispose.
    /// </summary>
    private readonly mainDBDataContext _mainDB;
    
    public IxvaTecStoreWriter(MainDbDataContextFactory mainDbFactory)
    {
        _mainDB = mainDbFactory.Create();
    }
    
    public void AddStores(IEnumerable<Store> stores)
    {
        // Only stages the stores in the context's change tracker; nothing reaches the database
        // until SaveChanges is called.
        _mainDB.Stores.AddRange(stores);
    }
    
    public void SaveChanges()
    {
        _mainDB.SaveChanges();
    }

    public void Dispose()
    {
        _mainDB.Dispose();
    }
}

using AlveTro.Common.Models.DTO;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace AlveTro.Services;

/// <summary>
/// In-memory cache of the LorraBex "known" lists — Retailer Sites (RSCs) and Vendors.
/// Loaded once per process from SQL Server and kept fresh by listening to the
/// RSCsChanged / VendorsChanged LocalDataAccessEvents. Read accessors are synchronous and
/// allocation-free so they can be used freely inside change handlers and dialog setup
/// without re-querying.
/// </summary>
public interface ILorraBexKnownListService
{
    /// <summary>
    /// Loads RSCs and Vendors into the cache. Safe to call before the cache is needed;
    /// the service is constructed via DI and exposed as a singleton, so consumers can
    /// either call this once at startup or rely on the lazy read accessors below to
    /// trigger a load on first use.
    /// </summary>
    Task InitializeAsync();

    /// <summary>
    /// RSC list sorted by FootnoteNumber. Lazily loads from SQL on first access if
    /// InitializeAsync hasn't completed yet.
    /// </summary>
    List<RSCDTO> RSCs { get; }

    /// <summary>
    /// Vendor list sorted by FootnoteNumber. Lazily loads from SQL on first access if
    /// InitializeAsync hasn't completed yet.
    /// </summary>
    List<VendorDTO> Vendors { get; }
}

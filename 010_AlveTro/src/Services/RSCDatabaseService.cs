/*
 * Keeps the stored RSC table in step with a full incoming list and reads back the active rows.
 * UpdateRSCsAsync matches rows by the (vendor, code) pair and inserts new rows, refreshes and
 * undeletes matched rows, and soft-deletes stored rows of the sent vendors whose pair is absent.
 * All of these changes are committed in one SaveChangesAsync. GetRSCsAsync returns only rows with
 * no DeleteDate, so soft-deleted rows vanish for readers but stay in the table. Each call opens
 * and disposes its own context.
 */
using AlveTro.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;

using AlveTro.Common.Models.DTO;
using AlveTro.Common.Services;
using Rsc = AlveTro.Data.Entities.Models.Rsc;

namespace AlveTro.Services;

public class RSCDatabaseService
{
    private readonly AlveTroDbContextFactory dbContextFactory;

    public RSCDatabaseService(
        ILogger<RSCDatabaseService> logger,
        AlveTroDbContextFactory dbContextFactory)
    {
        this.dbContextFactory = dbContextFactory;
    }

    public async Task UpdateRSCsAsync(List<RSCDTO> rscs)
    {
        await using var dbContext = dbContextFactory.Create();

        // Keys use the same null-to-0 vendor mapping as the lookups below, so a DTO with no
        // VendorID matches a stored row with VendorId 0.
        var incomingKeys = rscs
            .Select(dto => (dto.VendorID ?? 0, dto.Code!))
            .ToHashSet();

        // A null VendorID maps to 0 here too, so rows stored with VendorId 0 are loaded.
        var vendorIds = rscs.Select(r => r.VendorID ?? 0).Distinct().ToList();

        // Load existing rows for those vendors (any delete state — needed for soft-undelete below).
        var existing = await dbContext.Rscs
            .Where(r => vendorIds.Contains(r.VendorId))
            .ToListAsync();
        
        foreach (var dto in rscs)
        {
            // Linear search over the loaded rows for each DTO; the match is on both vendor and
            // code.
            var entity = existing.FirstOrDefault(e =>
                e.VendorId == (dto.VendorID ?? 0) &&  e.Code == dto.Code);

            if (entity == null)
            {
                // Brand-new — insert.
                dbContext.Rscs.Add(new Rsc
                {
                    VendorId = dto.VendorID ?? 0,
                    Code = dto.Code!,
                    AlternateCode = dto.AlternateCode,
                    Name = dto.Name ?? "Unknown",
                    CreateDate = DateTime.UtcNow,
                    LastUpdate = DateTime.UtcNow,
                    DeleteDate = null,
                });
            }
            else
            {
                // Update.
                entity.Name = dto.Name ?? "Unknown";
                entity.AlternateCode = dto.AlternateCode;
                entity.LastUpdate = DateTime.UtcNow;
                entity.DeleteDate = null; // Un-delete if it was previously removed.
            }
        }
        
        // Only rows of vendors present in the input were loaded, so RSCs of vendors not sent are
        // left untouched. A row that is already soft-deleted and still absent gets its DeleteDate
        // stamped again.
        foreach (var entity in existing)
        {
            if (!incomingKeys.Contains((entity.VendorId, entity.Code)))
            {
                entity.DeleteDate = DateTime.UtcNow;
                entity.LastUpdate = DateTime.UtcNow;
            }
        }

        // Inserts, updates and soft-deletes are saved together in this single call.
        await dbContext.SaveChangesAsync();
    }

    public async Task<List<RSCDTO>> GetRSCsAsync()
    {
        await using var dbContext = dbContextFactory.Create();

        return await dbContext.Rscs
            .Where(x => x.DeleteDate == null)
            .AsNoTracking()
            .Select(x => new RSCDTO
            {
                Code = x.Code,
                AlternateCode = x.AlternateCode,
                Name = x.Name,
                VendorID = x.VendorId,
                CreateDate = x.CreateDate,
                LastUpdate = x.LastUpdate,
            })
            .ToListAsync();
    }
}

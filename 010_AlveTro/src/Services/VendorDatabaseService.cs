/*
 * Keeps the stored vendor table in step with a full incoming vendor list and reads back the active
 * vendors. UpdateVendorsAsync loads every stored vendor and matches on VendorID alone. It inserts
 * unknown IDs, overwrites and undeletes known ones, and soft-deletes any active vendor missing
 * from the list, then saves everything in one SaveChangesAsync. DTOs without a VendorID are
 * neither inserted nor updated. GetVendorsAsync returns only vendors with no DeleteDate and
 * replaces null text fields with empty strings.
 */
using AlveTro.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;

using AlveTro.Common.Models.DTO;
using AlveTro.Common.Services;
using Vendor = AlveTro.Data.Entities.Models.Vendor;

namespace AlveTro.Services;

public class VendorDatabaseService
{
    private readonly AlveTroDbContextFactory dbContextFactory;

    public VendorDatabaseService(
        ILogger<VendorDatabaseService> logger,
        AlveTroDbContextFactory dbContextFactory)
    {
        this.dbContextFactory = dbContextFactory;
    }

    public async Task UpdateVendorsAsync(List<VendorDTO> vendors)
    {
        await using var dbContext = dbContextFactory.Create();

        // A DTO without a VendorID adds key 0 here. A stored vendor with id 0 is therefore kept by
        // the delete pass, even though the update loop skips such DTOs.
        var incomingKeys = vendors
            .Select(v => v.VendorID ?? 0)
            .ToHashSet();

        // Load existing rows (any delete state — needed for soft-undelete below).
        // Loads every stored vendor, so a stored vendor not sent is soft-deleted by the
        // missing-row pass below.
        var existing = await dbContext.Vendors
            .ToListAsync();

        foreach (var dto in vendors)
        {
            // Without an ID there is nothing to match or insert by, so the DTO is ignored.
            if (!dto.VendorID.HasValue)
                continue;

            var entity = existing.FirstOrDefault(e => e.VendorId == dto.VendorID.Value);

            if (entity == null)
            {
                // CreateDate keeps the sender's value when one is given, otherwise it uses the
                // current UTC time; LastUpdate is always set to now.
                dbContext.Vendors.Add(new Vendor
                {
                    VendorId = dto.VendorID.Value,
                    Name = dto.Name,
                    NameShort = dto.NameShort,
                    NameLong = dto.NameLong,
                    RSVendorID = dto.RSVendorID,
                    Icon80x80URL = dto.Icon80x80URL,
                    CreateDate = dto.CreateDate ?? DateTime.UtcNow,
                    LastUpdate = DateTime.UtcNow,
                    DeleteDate = null,
                });
            }
            else
            {
                // Every field is overwritten from the DTO, so a null in the DTO clears the stored
                // value.
                entity.Name = dto.Name;
                entity.NameShort = dto.NameShort;
                entity.NameLong = dto.NameLong;
                entity.RSVendorID = dto.RSVendorID;
                entity.Icon80x80URL = dto.Icon80x80URL;
                entity.LastUpdate = DateTime.UtcNow;
                entity.DeleteDate = null;
            }
        }

        foreach (var entity in existing)
        {
            // Rows that are already soft-deleted are skipped, so their first DeleteDate is kept. A
            // vendor that was sent has already been undeleted above and is not in this branch.
            if (entity.DeleteDate == null && !incomingKeys.Contains(entity.VendorId))
            {
                entity.DeleteDate = DateTime.UtcNow;
                entity.LastUpdate = DateTime.UtcNow;
            }
        }

        await dbContext.SaveChangesAsync();
    }
    
    
    /// <summary>
    /// Gets all configured vendors.
    /// </summary>
    
    public async Task<List<VendorDTO>> GetVendorsAsync()
    {
        await using var dbContext = dbContextFactory.Create();
        
        // Only active vendors are returned; the null-to-empty mapping means callers never see null
        // NameShort, NameLong or Icon80x80URL.
        return await dbContext.Vendors
            .Where(v => v.DeleteDate == null)
            .AsNoTracking()
            .Select(v => new VendorDTO
            {
                VendorID = v.VendorId,
                Name = v.Name,
                NameShort = v.NameShort ?? string.Empty,
                NameLong = v.NameLong ?? string.Empty,
                RSVendorID = v.RSVendorID,
                Icon80x80URL = v.Icon80x80URL ?? string.Empty,
                CreateDate = v.CreateDate,
                LastUpDate = v.LastUpdate,
            })
            .ToListAsync();
    }
}

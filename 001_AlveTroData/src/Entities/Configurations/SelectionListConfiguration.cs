/*
 * Maps selection list items, each identified by its list name plus its item text.
 */
using AlveTro.Data.Entities.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace AlveTro.Data.Entities.Configurations;

public class SelectionListConfiguration : IEntityTypeConfiguration<SelectionList>
{
    public void Configure(EntityTypeBuilder<SelectionList> entity)
    {
        // An item text can occur only once per list, while ItemValue is not part of the key and
        // may repeat.
        entity.HasKey(e => new { e.SelectionListName, e.ItemText });

        entity.Property(e => e.SelectionListName).HasMaxLength(50);
        entity.Property(e => e.ItemText).HasMaxLength(50);
        entity.Property(e => e.ItemValue).HasMaxLength(50);
    }
}

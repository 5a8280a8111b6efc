/*
 * Pairs a list of zone numbers with a list of store numbers.
 */
namespace AlveTro.Services;

public record SybefenSyncDetail(
    List<int> Zones,
    List<string> StoreNumbers
);

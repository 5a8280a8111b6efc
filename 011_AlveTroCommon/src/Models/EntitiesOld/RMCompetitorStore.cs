/*
 * Describes one competitor store: an integer id and type, plus a store number, address lines,
 * city, state, zip, phone and country, all held as strings.
 */
namespace AlveTro.Common.Models.EntitiesOld;

public class RMCompetitorStore
{
    public int RmcompetitorStoreId { get; set; }
    public int RmcompetitorStoreType { get; set; }
    public string StoreNumber { get; set; }
    public string Address1 { get; set; }
    public string Address2 { get; set; }
    public string City { get; set; }
    public string StateId { get; set; }
    public string Zip { get; set; }
    public string PhoneNumber { get; set; }
    public string CountryId { get; set; }
}

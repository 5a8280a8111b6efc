/*
 * Describes a forecast model by id, name, description, technique and weighting strings, with a
 * nullable period count and nullable flags; a null bool is a third state distinct from false, so
 * checks need == true or ?? false.
 */
namespace AlveTro.Common.Models.EpicorCompass;


public class ip_ForecastModel {
    public int ForecastModelId { get; set; }
        
    public string Name { get; set; }
        
    public string Description { get; set; }
        
    public string WeightingType { get; set; }
        
    public string ForecastTechnique { get; set; }
        
    public int? NumPeriods { get; set; }
        
    public bool? IncludeInBestFit { get; set; }
        
    public bool? ActivantModel { get; set; }
}

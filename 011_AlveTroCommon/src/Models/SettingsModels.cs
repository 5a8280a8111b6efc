/*
 * Settings and query-result shapes. The computer, contact and organization settings map to fixed
 * JSON names. CalculatedMarginAndVarianceDetail builds a per-SKU query whose column aliases match
 * its own property names, so one row fills one instance. The two cost-break classes are plain row
 * shapes.
 */
using System.Text.Json.Serialization;
using AlveTro.Common.Enums;

namespace AlveTro.Common.Models;

/// <summary>
/// Defaults are evaluated per new instance: the current machine name and a freshly generated GUID
/// string. When JSON supplies these values, they replace the defaults.
/// </summary>
public class ComputerSettings
{
    [JsonPropertyName("ComputerName")]
    public string ComputerName { get; set; } = Environment.MachineName;

    [JsonPropertyName("GUID")]
    public string GUID { get; set; } = Guid.NewGuid().ToString();
}

public class ContactSettings
{
    [JsonPropertyName("ContactId")]
    public int ContactId { get; set; }

    [JsonPropertyName("FirstName")]
    public string FirstName { get; set; } = string.Empty;

    [JsonPropertyName("LastName")]
    public string LastName { get; set; } = string.Empty;

    [JsonPropertyName("Email")]
    public string Email { get; set; } = string.Empty;

    [JsonPropertyName("Phone")]
    public string Phone { get; set; } = string.Empty;

    [JsonPropertyName("StoreId")]
    public int? StoreId { get; set; }

    /// <summary>
    /// These two properties have no explicit JSON name, so their names follow the serializer's
    /// naming policy.
    /// </summary>
    public PhoneNumberType PhoneNumberType { get; set; }
    public bool Primary { get; set; }
    public string FullName => $"{FirstName} {LastName}";
}
public class CalculatedMarginAndVarianceDetail
{
    public static string SqlQuery(string mainTableName) => $@"
SELECT 
    dbo.CalculateMargin(CurrentPrice, Cost, TaxRate) AS CMargin,
    dbo.CalculateFuturePriceMargin(CurrentPrice, FuturePrice, Cost, TaxRate) AS FMargin,
    dbo.CalculateImpact(
        CurrentPrice, 
        FuturePrice, 
        dbo.CalculateLast12(
            History1, History2, History3, History4,
            History5, History6, History7, History8,
            History9, History10, History11, History12
        )
    ) AS Impact,
    dbo.CalculatePercentVariance(CurrentPrice, FuturePrice) AS CPFPVar,
    CONVERT(DECIMAL(18, 4), FuturePrice) - CONVERT(DECIMAL(18, 4), CurrentPrice) AS CPFPDif,
    dbo.CalculatePercentVariance(Comp1, FuturePrice) AS C1FPVar,
    dbo.CalculatePercentVariance(Comp2, FuturePrice) AS C2FPVar,
    dbo.CalculatePercentVariance(Comp3, FuturePrice) AS C3FPVar,
    dbo.CalculatePercentVariance(Comp4, FuturePrice) AS C4FPVar,
    dbo.CalculatePercentVariance(Comp5, FuturePrice) AS C5FPVar,
    dbo.CalculateVariance(FuturePrice, Level1) AS FPL1Var,
    dbo.CalculateVariance(FuturePrice, Level2) AS FPL2Var
FROM   [{mainTableName?.Replace("]", "]]")}]
WHERE  SKU = @Sku;";

    public decimal CMargin { get; set; }
    public decimal FMargin { get; set; }
    public decimal Impact { get; set; }
    public decimal CPFPVar { get; set; }
    public decimal CPFPDif { get; set; }
    public decimal C1FPVar { get; set; }
    public decimal C2FPVar { get; set; }
    public decimal C3FPVar { get; set; }
    public decimal C4FPVar { get; set; }
    public decimal C5FPVar { get; set; }
    public decimal FPL1Var { get; set; }
    public decimal FPL2Var { get; set; }
}

/// <summary>
/// Cost is a double here, unlike the decimal amounts used elsewhere.
/// </summary>
public class CostBreakCostDistributionModel
{
    public double Cost { get; set; }
    public int Occurrences { get; set; }
}

public class CostBreakSqlResult
{
    public decimal COGS { get; set; }
    public decimal FromAmount { get; set; }
    public int Level { get; set; }
    public decimal MaximumCost { get; set; }
    public decimal MinimumCost { get; set; }
    public int NoSaleSkuCount { get; set; }
    public int SalesSkuCount { get; set; }
    public string? StoreNumber { get; set; }
    public decimal ToAmount { get; set; }
    public decimal TotalSales { get; set; }
    public int TotalSkuCount { get; set; }
}

public class OrganizationSettings
{
    [JsonPropertyName("OrganizationId")]
    public int OrganizationId { get; set; }
}

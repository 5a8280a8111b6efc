using DevExpress.Mvvm;
using DevExpress.Mvvm.Xpf;
using AlveTro.Common;
using AlveTro.Data;
using Serilog;

namespace AlveTro;

public enum ProductType { Car, Truck }
public enum EntryFocus { Model, Wheel, Tire }
public enum SellerType { T2, New, Used }

/// <summary>
/// Option for the "Max Retail" dropdown in the Truck-mode Dealer input row.
/// </summary>
public class MaxRetailOption
{
    public decimal Value { get; set; }
    /// <summary>
    /// Defaults to empty so the dropdown never shows null text for an option.
    /// </summary>
    public string Label { get; set; } = string.Empty;
}

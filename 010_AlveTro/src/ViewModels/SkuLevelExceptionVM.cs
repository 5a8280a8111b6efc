/*
 * Holds one SKU-level exception for display, with the SKU, description, instructions, error
 * message and active and error flags as bindable properties. Create passes the protected
 * constructor to DevExpress ViewModelSource, so the caller gets a generated POCO proxy that raises
 * change notifications for these virtual properties.
 */
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;

namespace AlveTro.ViewModels;

/// <summary>
/// POCO ViewModel for displaying SKU-level data exceptions.
/// </summary>
[POCOViewModel]
public class SkuLevelExceptionVM : ViewModelBase
{
    public virtual string Description { get; set; } = string.Empty;
    public virtual string ErrorMessage { get; set; } = string.Empty;
    public virtual string Instructions { get; set; } = string.Empty;
    public virtual string Sku { get; set; } = string.Empty;
    public SkuLevelExceptionVM()
    {
    }

    protected SkuLevelExceptionVM(string sku, string description, string instructions, bool isActive)
    {
        Sku = sku;
        Description = description;
        Instructions = instructions;
        IsActive = isActive;
    }

    public virtual bool HasError { get; set; }
    public virtual bool IsActive { get; set; }

    /// <summary>
    /// isActive defaults to true here, while the parameterless constructor leaves IsActive false;
    /// ErrorMessage and HasError are never set by either path.
    /// </summary>
    public static SkuLevelExceptionVM Create(
        string sku,
        string description,
        string instructions,
        bool isActive = true)
    {
        return DevExpress.Mvvm.POCO.ViewModelSource.Create(
            () => new SkuLevelExceptionVM(sku, description, instructions, isActive));
    }
}

using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;

namespace AlveTro.ViewModels;

/// <summary>
/// ViewModel for a single custom group member (SKU) row.
/// </summary>
[POCOViewModel]
public class CustomGroupSkuViewModel : ViewModelBase {
    public CustomGroupSkuViewModel() {
    }

    /// <summary>
    /// This constructor is protected so callers use Create. ViewModelSource builds a runtime
    /// subclass whose virtual properties raise change notifications.
    /// </summary>
    protected CustomGroupSkuViewModel(string sku, string description, bool isActive) {
        this.Sku = sku;
        // A null description is stored as empty, so bindings never see null.
        this.Description = description ?? string.Empty;
        this.IsActive = isActive;
    }

    /// <summary>Item description.</summary>
    public virtual string Description { get; set; } = string.Empty;

    /// <summary>Error detail for this row.</summary>
    public virtual string ErrorMessage { get; set; } = string.Empty;

    /// <summary>Whether this row currently has an error.</summary>
    public virtual bool HasError { get; set; }

    public virtual bool IsActive { get; set; }

    /// <summary>Stock-keeping unit number.</summary>
    public virtual string Sku { get; set; } = string.Empty;

    /// <summary>
    /// isActive defaults to true, so new rows start active unless the caller says otherwise.
    /// </summary>
    public static CustomGroupSkuViewModel Create(string sku, string description, bool isActive = true) =>
        ViewModelSource.Create(() => new CustomGroupSkuViewModel(sku, description, isActive));
}

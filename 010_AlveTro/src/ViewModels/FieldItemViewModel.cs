namespace AlveTro.ViewModels;

using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;

using AlveTro.Common.Enums;
using AlveTro.Services;
using AlveTro.Services.ConfigurationServices;
using AlveTro.Common.Services;
using Microsoft.Extensions.Logging;

/// <summary>
/// The <see cref="FieldItemViewModel"/> class is a POCO ViewModel for the <see cref="FieldItem"/> class which is used to represent fields and user entered field naming mapping information.
/// </summary>
[POCOViewModel]
public class FieldItemViewModel : ViewModelBase, IFieldItem
{
    private string userText = string.Empty;

    private string userTextShort = string.Empty;

    private IFieldItem FieldItem;

    private readonly ApplicationSettingsService applicationSettingsService;

    public FieldItemViewModel(ILogger<FieldItemViewModel> logger, ApplicationSettingsService applicationSettingsService)
    {
        this.applicationSettingsService = applicationSettingsService;
    }

    public void Initialize(IFieldItem fieldItem)
    {
        // Must run before any other member is read, because they all read through FieldItem.
        this.FieldItem = fieldItem;
        // The backing fields start empty, so IsDirty compares against the item's values as they
        // were at load.
        this.UserText = fieldItem.UserText ?? string.Empty;
        this.UserTextShort = fieldItem.UserTextShort ?? string.Empty;
    }

    public virtual double DefaultWidth => this.FieldItem.DefaultWidth;

    /// <summary>
    /// Gets the display format for this field.
    /// </summary>
    public virtual string DisplayFormat => this.FieldItem.DisplayFormat;

    /// <summary>
    /// Gets the display text for this field.
    /// </summary>
    public virtual string DisplayText => this.FieldItem.DisplayText;

    /// <summary>
    /// Gets the shortened version of the display text field."/>.
    /// </summary>
    public virtual string DisplayTextShort => this.FieldItem.DisplayTextShort;

    public virtual string FieldName => this.FieldItem.FieldName;

    /// <summary>
    /// Dirty means either label differs, with ordinal, case-sensitive comparison, from the loaded
    /// item.
    /// </summary>
    public virtual bool IsDirty => !(this.userText.Equals(this.FieldItem.UserText) && this.userTextShort.Equals(this.FieldItem.UserTextShort));

    public MainTableFieldTypeEnum MainTableFieldType
    {
        get => this.FieldItem.MainTableFieldType;
        // The field type is fixed by the wrapped item; this setter only satisfies the interface.
        set
        {
            // do nothing
        }
    }

    public virtual SQlDataTypeEnum SqlDataType => this.FieldItem.SqlDataType;

    public virtual string UserText
    {
        get => this.userText ?? string.Empty;
        set
        {
            this.userText = value ?? string.Empty;
            // IsDirty is raised together with the text so the manager can recount dirty rows.
            this.RaisePropertiesChanged(nameof(this.UserText), nameof(this.IsDirty));
        }
    }

    public virtual string UserTextShort
    {
        get => this.userTextShort ?? string.Empty;
        set
        {
            this.userTextShort = value ?? string.Empty;
            this.RaisePropertiesChanged(nameof(this.UserTextShort), nameof(this.IsDirty));
        }
    }

    /// <summary>
    /// Visibility is derived on each read from the application settings, not stored.
    /// </summary>
    public virtual bool Visible => ViewColumnService.FieldIsVendorVisible(this.FieldItem.MainTableFieldType, this.applicationSettingsService);
}

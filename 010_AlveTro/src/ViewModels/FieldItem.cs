namespace AlveTro.ViewModels;


using AlveTro.Common.Enums;
using AlveTro.Helper.Views;

/// <summary>
/// FieldItem class holds field item data.
/// </summary>
public class FieldItem : IFieldItem
{
    /// <summary>
    /// Gets or sets the user's short text mapping.
    /// </summary>
    public string UserTextShort { get; set; } = string.Empty;

    private readonly IViewFieldDetail viewFieldDetail;

    /// <summary>
    /// Initializes a new instance of the <see cref="FieldItem"/> class.
    /// </summary>
    /// <param name="mainTableFieldType">The corresponding <see cref="MainTableFieldTypeEnum"/> instance.</param>
    /// <param name="userText">The mapped user's text.</param>
    /// <param name="userTextShort">The mapped user's short text.</param>
    /// <param name="viewFieldDetailFactory">A required view field detail instance.</param>
    public FieldItem(MainTableFieldTypeEnum mainTableFieldType, string userText, string userTextShort, ViewFieldDetailFactoryDelegate viewFieldDetailFactory)
    {
        this.MainTableFieldType = mainTableFieldType;
        // The detail is looked up once with no default view type, and DisplayText and
        // DisplayTextShort read from it afterwards.
        this.viewFieldDetail = viewFieldDetailFactory(this.MainTableFieldType, DefaultViewTypeEnum.None);

        // A short label is kept only when a long label exists; an empty long label clears both.
        if (string.IsNullOrEmpty(userText))
        {
            this.UserText = string.Empty;
            this.UserTextShort = string.Empty;
        }
        else
        {
            this.UserText = userText;
            if (!string.IsNullOrEmpty(userTextShort))
            {
                // When the long label is set but the short one is empty, UserTextShort keeps its
                // initial empty string.
                this.UserTextShort = userTextShort;
            }
        }
    }

    /// <summary>
    /// Gets the default width for this field.
    /// </summary>
    public double DefaultWidth => FieldDefaultHelper.DefaultColumnDefaultWidth(this.MainTableFieldType);

    /// <summary>
    /// Gets the display format for this field.
    /// </summary>
    public string DisplayFormat => FieldDefaultHelper.DisplayFormat(this.MainTableFieldType);

    /// <summary>
    /// Gets the display text for this fieldw while the UserTest value is blank."/>.
    /// </summary>
    public string DisplayText => this.viewFieldDetail.DisplayText;

    /// <summary>
    /// Gets the shortened version of the display text field."/>.
    /// </summary>
    public string DisplayTextShort => this.viewFieldDetail.DisplayTextShort;

    /// <summary>
    /// Gets the database's original field name."/>.
    /// </summary>
    public string FieldName => this.MainTableFieldType.ToString();

    /// <summary>
    /// Gets or sets the corresponding <see cref="MainTableFieldTypeEnum"/> instance.
    /// </summary>
    public MainTableFieldTypeEnum MainTableFieldType { get; set; }

    /// <summary>
    /// Gets the SQL data type for this field.
    /// </summary>
    public SQlDataTypeEnum SqlDataType => FieldDefaultHelper.SqlDataType(this.MainTableFieldType);

    /// <summary>
    /// Gets or sets the user's mapped text.
    /// </summary>
    public string UserText { get; set; }
}

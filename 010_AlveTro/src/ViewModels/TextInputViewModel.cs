/*
 * Holds one line of user text along with the display text, placeholder, input mask and error state
 * that a text-entry view binds to. Instances come only through Create, which wraps the protected
 * constructor in a DevExpress POCO proxy so the virtual properties raise change notifications.
 */
using System;

using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;

using AlveTro.Common;
using AlveTro.Common.Enums;
using AlveTro.Common.Models;
using AlveTro.Services;

namespace AlveTro.ViewModels;

[POCOViewModel]
public class TextInputViewModel : ViewModelBase
{
    #region ctor
    protected TextInputViewModel(string displayText, string nullText, string maskType, string mask)
    {
        NullText = nullText;
        DisplayText = displayText;
        // A null or empty mask type becomes "None", and a null or empty mask becomes an empty
        // string.
        MaskType = string.IsNullOrEmpty(maskType) ? "None" : maskType;
        Mask = string.IsNullOrEmpty(mask) ? String.Empty : mask;
    }
    #endregion ctor

    #region Properties
    /// <summary>
    /// Gets/Sets a value containing the error message to display. If null or empty, no error.
    /// </summary>
    public virtual string ErrorMessage { get; set; } = string.Empty;
    public virtual string DisplayText { get; set; }
    public virtual string Mask { get; set; }
    public virtual string MaskType { get; set; }
    public virtual string NullText { get; set; }
    public virtual bool ShowErrorMessage { get; set; }

    private string textValue = String.Empty;
    public virtual string TextValue
    {
        get
        {
            return textValue;
        }
        set
        {
            // Stored trimmed, so "  abc " reads back as "abc". Callers must assign a non-null
            // value, because Trim is called on it directly.
            textValue = value.Trim();
            RaisePropertyChanged();
        }
    }
    #endregion 

    #region Methods
    /// <summary>
    /// By default the mask allows 3 to 25 letters, digits, spaces, underscores or hyphens. Passing
    /// an empty mask type turns masking off through the constructor.
    /// </summary>
    public static TextInputViewModel Create(
        string displayText, string nullText
        , string maskType = "RegEx"
        , string mask = @"[0-9a-zA-Z _-]{3,25}")
    {
        return ViewModelSource.Create(() => new TextInputViewModel(displayText, nullText, maskType, mask));
    }
    #endregion Methods
}

using DevExpress.Mvvm;

namespace AlveTro.ViewModels.Presenters.Error;

/// <summary>
/// The error dialog's text. Registered as a plain transient (not a POCO proxy), so the properties
/// raise their own change notices for the window's bindings.
/// </summary>
public class ErrorViewModel : ViewModelBase, IErrorViewModel
{
    public string Title
    {
        get => GetValue<string>() ?? "Error";
        set => SetValue(value);
    }

    public string ErrorMessage
    {
        get => GetValue<string>() ?? string.Empty;
        set => SetValue(value);
    }

    public string AdditionalDetails
    {
        get => GetValue<string>() ?? string.Empty;
        set => SetValue(value);
    }

    public bool ShowDetails
    {
        get => GetValue<bool>();
        set => SetValue(value);
    }
}

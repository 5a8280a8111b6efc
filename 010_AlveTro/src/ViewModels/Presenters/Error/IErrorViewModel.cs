/*
 * Error dialog data: title, message, further details and a show-details flag.
 */
namespace AlveTro.ViewModels.Presenters.Error;

public interface IErrorViewModel
{
    string Title { get; set; }
    string ErrorMessage { get; set; }
    string AdditionalDetails { get; set; }
    bool ShowDetails { get; set; }
}

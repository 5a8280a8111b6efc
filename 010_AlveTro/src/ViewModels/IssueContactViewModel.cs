/*
 * Edits the first name, last name, email and phone stored in the application settings service.
 * Initialize copies the four settings into bindable properties, and Save writes them back trimmed.
 * Initialize should run before the view is shown; otherwise the fields start empty and Save writes
 * empty strings over the stored values.
 */
using DevExpress.Mvvm.DataAnnotations;
using AlveTro.Services.ConfigurationServices;
using AlveTro.Common.Services;

namespace AlveTro.ViewModels;

[POCOViewModel]
public class IssueContactViewModel
{
    private readonly ApplicationSettingsService applicationSettingsService;

    public IssueContactViewModel(ApplicationSettingsService applicationSettingsService)
    {
        this.applicationSettingsService = applicationSettingsService;
    }

    public virtual string FirstName { get; set; } = string.Empty;
    public virtual string LastName { get; set; } = string.Empty;
    public virtual string Email { get; set; } = string.Empty;
    public virtual string Phone { get; set; } = string.Empty;

    public void Initialize()
    {
        this.FirstName = applicationSettingsService.ContactFirstName;
        this.LastName = applicationSettingsService.ContactLastName;
        this.Email = applicationSettingsService.ContactEmail;
        this.Phone = applicationSettingsService.ContactPhone;
    }

    [Command]
    public void Save()
    {
        // A null field is saved as an empty string instead of failing on Trim.
        this.applicationSettingsService.ContactFirstName = this.FirstName?.Trim() ?? string.Empty;
        this.applicationSettingsService.ContactLastName = this.LastName?.Trim() ?? string.Empty;
        this.applicationSettingsService.ContactEmail = this.Email?.Trim() ?? string.Empty;
        this.applicationSettingsService.ContactPhone = this.Phone?.Trim() ?? string.Empty;
    }
}

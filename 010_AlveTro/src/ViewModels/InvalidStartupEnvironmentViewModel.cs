/*
 * Shows which startup step failed as a display title and lets the view close its window. The
 * failed step is fixed when Create builds the instance through ViewModelSource. Message maps each
 * known step to a fixed label and any other step to an empty string. Close depends on a window
 * service that the view must provide.
 */
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;
using AlveTro.Common.Enums;

namespace AlveTro.ViewModels;

[POCOViewModel]
public class InvalidStartupEnvironmentViewModel
{
    /// <summary>
    /// Protected so that instances come from Create, where ViewModelSource builds the runtime
    /// subclass that backs the virtual Message.
    /// </summary>
    protected InvalidStartupEnvironmentViewModel(StartupStepTypeEnum e)
    {
        this.StartupStep = e;
    }

    public static InvalidStartupEnvironmentViewModel Create(StartupStepTypeEnum data) => ViewModelSource.Create(() => new InvalidStartupEnvironmentViewModel(data));
    protected ICurrentWindowService CurrentWindowService => this.GetService<ICurrentWindowService>();

    public virtual string Message
    {
        get
        {
            switch (this.StartupStep)
            {
                case StartupStepTypeEnum.ConfigurePointOfSale:
                    return "Point of Sale Configuration";
                case StartupStepTypeEnum.ConfigureDatabase:
                    return "SQL Server Configuration";
                case StartupStepTypeEnum.ConfigureSqlServices:
                    return "SQL Services";
                case StartupStepTypeEnum.GetLorraBexEnums:
                    return "Getting LorraBex Enums";
                case StartupStepTypeEnum.ConfigureContact:
                    return "Contact Information";
                // A step with no label gives an empty title, not an error.
                default:
                    return string.Empty;
            }
        }
    }

    private StartupStepTypeEnum StartupStep { get; set; }

    public void Close()
    {
        this.CurrentWindowService.Close();
    }

}

/*
 * Backs a dialog that offers to install a service. Each button records the choice in Install and
 * then closes the hosting window, so the caller reads Install once the window has closed.
 * DontAskAgain is a bindable flag that nothing here sets.
 */
using System.ComponentModel; // Correct namespace for CancelEventArgs
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using AlveTro.Extensions;
using AlveTro.Services.ConfigurationServices;

namespace AlveTro.ViewModels;

[POCOViewModel]
public class ServiceInstallOfferViewModel : ViewModelBase, IDocumentContent // Implement IDocumentContent
{
    public virtual bool Install { get; set; }
    public virtual bool DontAskAgain { get; set; }

    /// <summary>
    /// Resolved on every access. The null-conditional Close calls skip closing when no window
    /// service is found.
    /// </summary>
    protected ICurrentWindowService CurrentWindowService => GetService<ICurrentWindowService>();

    public void InstallService()
    {
        Install = true;
        CurrentWindowService?.Close();
    }

    public void NotNow()
    {
        Install = false;
        CurrentWindowService?.Close();
    }
    
    
    // IDocumentContent Members
    public IDocumentOwner DocumentOwner { get; set; }
    public object Title => "AlveTro Updates";

    public void OnClose(CancelEventArgs e)
    {
    }

    public void OnDestroy()
    {
    }
}

/*
 * Backs an import-failure dialog that records which button the user clicked. Try again, contact
 * support and close each set Result and then close the hosting window through the window service.
 * Callers read Result after the window closes. The help action opens a page in the browser and
 * leaves the dialog open.
 */
using System.ComponentModel;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;

namespace AlveTro.ViewModels;

/// <summary>
/// ViewModel for the POS / Vendor import failure modal. The clicked button is exposed through
/// the Result property after the window closes.
/// </summary>
[POCOViewModel]
public class PosImportFailureViewModel : ViewModelBase, IDocumentContent
{
    public const string HelpPageUrl = "https://www.retail-pricing.example/documents/support/import-stopped-sql-server-resources";

    public virtual string WhatHappened { get; set; } = string.Empty;
    public virtual string ImportSummary { get; set; } = string.Empty;
    public virtual string WhatThisMeans { get; set; } = string.Empty;
    public virtual string WhatYouCanDo { get; set; } = string.Empty;
    public virtual string TechnicalDetail { get; set; } = string.Empty;

    /// <summary>
    /// Set only by CloseWith. If the window closes any other way, it keeps whatever value it
    /// already had.
    /// </summary>
    public virtual PosImportFailureResult Result { get; set; }

    protected ICurrentWindowService CurrentWindowService => this.GetService<ICurrentWindowService>();

    public void TryAgain()
    {
        CloseWith(PosImportFailureResult.TryAgain);
    }

    public void ContactSupport()
    {
        CloseWith(PosImportFailureResult.ContactSupport);
    }

    public void Close()
    {
        CloseWith(PosImportFailureResult.Closed);
    }

    public void ReadAboutThisError()
    {
        try
        {
            // UseShellExecute hands the address to the shell's registered handler. Any failure is
            // swallowed, so the dialog stays usable.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(HelpPageUrl)
            {
                UseShellExecute = true
            });
        }
        catch (System.Exception)
        {
            // Browser launch failure is non-fatal.
        }
    }

    private void CloseWith(PosImportFailureResult result)
    {
        // Assigned before closing so the value is already in place when code waiting on the window
        // resumes.
        Result = result;
        CurrentWindowService?.Close();
    }

    // IDocumentContent
    public IDocumentOwner? DocumentOwner { get; set; }

    public object? Title => "Import POS Data";

    public void OnClose(CancelEventArgs e) { }
    public void OnDestroy() { }
}

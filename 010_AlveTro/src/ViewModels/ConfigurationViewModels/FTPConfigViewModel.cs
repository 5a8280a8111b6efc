/*
 * Wraps one FTPDetail for editing in its own window. Each editable property reads and writes that
 * detail object, raises a property change, then fires FTPDetailsUpdated so a listener can react to
 * any edit. Read-only members such as Enabled, Valid and ServerTypes pass straight through without
 * change notice. Name turns the configuration type into a display caption.
 */
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;
using AlveTro.Common.Enums;
using AlveTro.Common.Models;

namespace AlveTro.ViewModels.ConfigurationViewModels;

[POCOViewModel]
public class FTPConfigViewModel
{
    #region Constructors (1)

    /// <summary>
    /// The constructor is protected because instances come from Create, which has DevExpress
    /// ViewModelSource build the generated POCO type around it.
    /// </summary>
    protected FTPConfigViewModel(FTPDetail fTPDetail)
    {
        FTPDetail = fTPDetail;
    }

    #endregion Constructors

    #region Events (1)

    /// <summary>
    /// Raised after every edit made through a property setter, once the value is already stored in
    /// FTPDetail.
    /// </summary>
    public event EventHandler FTPDetailsUpdated;

    #endregion Events
    #region Properties (12)

    public bool Enabled => FTPDetail.Enabled;

    public EagleServerFTPConfigurationType FTPConfigurationType { get; set; }

    public virtual FTPDetail FTPDetail { get; set; }

    /// <summary>
    /// The setter stores into FTPDetail first, then notifies bindings, then raises
    /// FTPDetailsUpdated; listeners therefore see the new value. The other editable properties
    /// follow the same order.
    /// </summary>
    public string IPAddress
    {
        get => FTPDetail.IPAddress;
        set
        {
            FTPDetail.IPAddress = value;
            this.RaisePropertyChanged(x => x.IPAddress);
            OnFTPDetailsUpdated(EventArgs.Empty);
        }
    }

    /// <summary>
    /// Known types get fixed captions; any other enum value falls back to its own name.
    /// </summary>
    public string Name => FTPDetail.FTPConfigurationType switch
    {
        EagleServerFTPConfigurationType.FTPExport => "FTP Export Details",
        EagleServerFTPConfigurationType.FTPImport => "FTP Import Details",
        EagleServerFTPConfigurationType.POSServer => "POS Server",
        _ => FTPDetail.FTPConfigurationType.ToString(),
    };

    public string Port
    {
        get => FTPDetail.Port;
        set
        {
            FTPDetail.Port = value;
            this.RaisePropertyChanged(x => x.Port);
            OnFTPDetailsUpdated(EventArgs.Empty);
        }
    }
    public bool SecureFTP
    {
        get => FTPDetail.SecureFTP;
        set
        {
            FTPDetail.SecureFTP = value;
            this.RaisePropertyChanged(x => x.SecureFTP);
            OnFTPDetailsUpdated(EventArgs.Empty);
        }
    }

    public string ServerType
    {
        get => FTPDetail.ServerType;
        set
        {
            FTPDetail.ServerType = value;
            this.RaisePropertyChanged(x => x.ServerType);
            OnFTPDetailsUpdated(EventArgs.Empty);
        }
    }

    public List<string> ServerTypes => FTPDetail.ServerTypes;

    public bool ShowServerType => FTPDetail.ShowServerType;

    public string UserName
    {
        get => FTPDetail.UserName;
        set
        {
            FTPDetail.UserName = value;
            this.RaisePropertyChanged(x => x.UserName);
            OnFTPDetailsUpdated(EventArgs.Empty);
        }
    }

    public bool Valid => FTPDetail.Valid;

    #endregion Properties

    #region Methods (4)

    // Public Methods (4) 

    public static FTPConfigViewModel Create(FTPDetail fTPDetail) => ViewModelSource.Create(() => new FTPConfigViewModel(fTPDetail));

    /// <summary>
    /// Under the DevExpress Can-prefix convention this enables the Validate command only while
    /// SecureFTP is true.
    /// </summary>
    public bool CanValidate() => SecureFTP;

    public void Close()
    {
        // The window service is looked up at call time from the services registered for this view
        // model.
        CurrentWindowService.Close();
    }

    public void Validate()
    {

        System.Windows.MessageBox.Show("Validation Does not yet exist.", "Coming Soon!");

    }

    #endregion Methods
    #region Services

    // Protected Properties (1) 

    protected ICurrentWindowService CurrentWindowService => this.GetService<ICurrentWindowService>();

    // Protected Methods (1) 

    protected virtual void OnFTPDetailsUpdated(EventArgs e)
    {
        // The null-conditional call makes raising the event safe when nothing is subscribed.
        FTPDetailsUpdated?.Invoke(this, e);
    }

    #endregion Services
}

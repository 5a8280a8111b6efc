/*
 * Backs an FTP upload dialog. The constructor fills the server fields from the EXPORTS/FTP config
 * section, and FtpBrowse puts one chosen local file into BrowseFile. FtpUpload writes the fields
 * back to that config, hands them to the FTP helper and sends the file to ServerPath. Cancelled
 * stays true unless FTPOk runs after an upload has succeeded. Each action logs its exceptions
 * instead of letting them reach the view.
 */
#region Usings
using System;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.UI;
using AlveTro.Common.Services;
using AlveTro.Extensions;
using AlveTro.Ftp;
using Microsoft.Extensions.Logging;
#endregion

namespace AlveTro.ViewModels;

/// <summary>
/// With POCOViewModel, DevExpress builds a runtime subclass in which virtual properties raise
/// change notifications and public void methods become commands, so the bound members must stay
/// virtual.
/// </summary>
[POCOViewModel]
public class FTPExportViewModel : ViewModelBase
{
    protected IOpenFileDialogService OpenFileDialogService => GetService<IOpenFileDialogService>();
    private readonly FTPHelperSync ftpHelper;
    /// <summary>
    /// Set only after UploadFileFTP reports success and never reset, so one good upload lets FTPOk
    /// clear Cancelled for the rest of this view model's life.
    /// </summary>
    private bool importedFile;
    private readonly Microsoft.Extensions.Logging.ILogger<FTPExportViewModel> logger;
    private readonly IGlobalFileConfigService globalFileConfigService;
    private readonly IApplicationSettingsService applicationSettingsService;
    public virtual string BrowseFile { get; set; } = string.Empty;

    public FTPExportViewModel(Microsoft.Extensions.Logging.ILogger<FTPExportViewModel> logger, IGlobalFileConfigService globalFileConfigService,
        IApplicationSettingsService applicationSettingsService)
    {
        this.logger = logger;
        this.globalFileConfigService = globalFileConfigService;
        this.applicationSettingsService = applicationSettingsService;
        importedFile = false;

        ftpHelper = DI.Get<FTPHelperSync>();
        // Starts cancelled so that closing the dialog without a confirmed upload reads as a
        // cancel.
        Cancelled = true;

        // Each value falls back to an empty string when its key is not in the config.
        ServerIP = globalFileConfigService.GetValue<string>("EXPORTS", "FTP", "FTPIP", string.Empty);
        ServerPort = globalFileConfigService.GetValue<string>("EXPORTS", "FTP", "FTPPORT", string.Empty);
        ServerPassword = globalFileConfigService.GetValue<string>("EXPORTS", "FTP", "FTPPASSWORD", string.Empty);
        ServerUsername = globalFileConfigService.GetValue<string>("EXPORTS", "FTP", "FTPUSERNAME", string.Empty);
        ServerPath = globalFileConfigService.GetValue<string>("EXPORTS", "FTP", "FTPPATH", string.Empty);

    }
    public virtual bool Cancelled { get; set; }
    public virtual string ServerIP { get; set; }
    public virtual string ServerPassword { get; set; }
    public virtual string ServerPath { get; set; }
    public virtual string ServerPort { get; set; }
    public virtual string ServerUsername { get; set; }

    public void FtpBrowse()
    {
        try
        {
            OpenFileDialogService.Multiselect = false;
            OpenFileDialogService.Title = "FTP Files";
            OpenFileDialogService.Filter = "All Files (*.*)|*.*";
            OpenFileDialogService.FilterIndex = 0;
            ((FileDialogServiceBase)OpenFileDialogService).InitialDirectory = applicationSettingsService.GetAlveTroFolder();

            // A dismissed dialog leaves BrowseFile unchanged.
            if (OpenFileDialogService.ShowDialog() && OpenFileDialogService.File != null)
            {
                var selectedFile = OpenFileDialogService.File!.GetFullName();
                if (!string.IsNullOrEmpty(selectedFile))
                {
                    BrowseFile = selectedFile;
                }
            }
        }
        catch (Exception exception)
        {
            logger.LogError(exception, exception.Message);
        }
    }

    public void FTPCancel()
    {
        try
        {
            Cancelled = true;
        }
        catch (Exception exception)
        {
            logger.LogError(exception, exception.Message);
        }
    }

    public void FTPOk()
    {
        try
        {
            // importedFile is set once a file has been uploaded, so confirming after an upload
            // clears Cancelled.
            if (importedFile)
            {
                Cancelled = false;
            }
        }
        catch (Exception exception)
        {
            logger.LogError(exception, exception.Message);
        }
    }

    public void FtpUpload()
    {
        try
        {
            // UPDATE SETTINGS
            ftpHelper.ToFtpIP = ServerIP;
            ftpHelper.ToFtpPort = ServerPort;
            ftpHelper.ToFtpUser = ServerUsername;
            ftpHelper.ToFtpPass = ServerPassword;
            // The settings are saved before ServerPath gets its leading // below, so the stored
            // path keeps the form the user typed.
            globalFileConfigService.SetValue("EXPORTS", "FTP", "FTPIP", ServerIP);
            globalFileConfigService.SetValue("EXPORTS", "FTP", "FTPPORT", ServerPort);
            globalFileConfigService.SetValue("EXPORTS", "FTP", "FTPPATH", ServerPath);
            globalFileConfigService.SetValue("EXPORTS", "FTP", "FTPUSERNAME", ServerUsername);
            globalFileConfigService.SetValue("EXPORTS", "FTP", "FTPPASSWORD", ServerPassword);

            // Prefixes // only when missing, so out becomes //out while //out is left as is; the
            // property itself changes, so the form then shows the prefixed value.
            ServerPath = !ServerPath.StartsWith("//") ? $"//{ServerPath}" : ServerPath;

            // Splits the local path into folder and file name. For C:\Data\out.csv the parts are
            // C:, Data and out.csv, so the loop builds \C:\Data from all parts but the last and
            // keeps out.csv as finalString. TrimStart then removes the leading backslash to give
            // C:\Data, and an empty BrowseFile leaves both strings empty.
            var fName = BrowseFile.Split('\\');
            var newString = string.Empty;
            var finalString = string.Empty;
            for (var i = 0; i < fName.Length; i++)
            {
                if (i == fName.Length - 1)
                {
                    finalString = fName[i];
                }
                else
                {
                    newString += "\\" + fName[i];
                }
            }

            newString = newString.TrimStart('\\');

            // if no error found upload
            if (ftpHelper.UploadFileFTP(newString, finalString, ServerPath))
            {
                // Only a true result from UploadFileFTP marks the upload done; an exception from
                // the helper skips both message boxes and is logged.
                importedFile = true;
                System.Windows.MessageBox.Show("File was uploaded successfully!");
            }
            else
            {
                System.Windows.MessageBox.Show("File failed to upload!");
            }
        }
        catch (Exception exception)
        {
            logger.LogError(exception, exception.Message);
        }
    }
}

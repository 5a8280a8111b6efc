/*
 * Backs an FTP download dialog. The constructor loads the server fields from the IMPORTS/FTP
 * config section and builds a one-column table of file names. FTPFiles saves the fields back,
 * fetches the remote listing and fills that table while a splash screen shows progress. GetFiles
 * then downloads the selected row into the default import folder. Cancelled begins true, and FTPOk
 * clears it only after a download has succeeded.
 */
#region Usings
using System;
using System.Data;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.Xpf.Core.Native;
using AlveTro.Common.Services;
using AlveTro.DXSplashScreen;
using AlveTro.Extensions;
using AlveTro.Ftp;
using Microsoft.Extensions.Logging;
#endregion

namespace AlveTro.ViewModels;

[POCOViewModel]
public class FTPImportViewModel : ViewModelBase
{
    private readonly DataTable dataTable;
    /// <summary>
    /// Set by GetFiles after a successful download and never reset.
    /// </summary>
    private bool importedFile;
    private readonly Microsoft.Extensions.Logging.ILogger<FTPImportViewModel> logger;
    private readonly IGlobalFileConfigService globalFileConfigService;
    private readonly IApplicationSettingsService applicationSettingsService;
    private ISplashScreenManagerService splashScreenService;
    private readonly IFTPHelperSync ftpHelperSync;

    public FTPImportViewModel(Microsoft.Extensions.Logging.ILogger<FTPImportViewModel> logger, IGlobalFileConfigService globalFileConfigService,
        IApplicationSettingsService applicationSettingsService, IFTPHelperSync ftpHelperSync)
    {
        this.ftpHelperSync = ftpHelperSync;
        this.applicationSettingsService = applicationSettingsService;
        importedFile = false;
        // The table has a single FileName column and is exposed as GcKeeper for binding; its
        // default view sorts names ascending, so grid order does not follow the server's listing
        // order.
        dataTable = new DataTable();
        dataTable.Columns.Add(new DataColumn("FileName"));
        GcKeeper = dataTable;
        GcKeeper.DefaultView.Sort = "FileName ASC";
        Cancelled = true;
        ServerIP = globalFileConfigService.GetValue<string>("IMPORTS", "FTP", "FTPIP", string.Empty);
        ServerPort = globalFileConfigService.GetValue<string>("IMPORTS", "FTP", "FTPPORT", string.Empty);
        ServerPassword = globalFileConfigService.GetValue<string>("IMPORTS", "FTP", "FTPPASSWORD", string.Empty);
        ServerUsername = globalFileConfigService.GetValue<string>("IMPORTS", "FTP", "FTPUSERNAME", string.Empty);
        ServerPath = globalFileConfigService.GetValue<string>("IMPORTS", "FTP", "FTPPATH", string.Empty);

        this.logger = logger;
        this.globalFileConfigService = globalFileConfigService;
    }

    public virtual bool Cancelled { get; set; }

    /// <summary>
    /// The selected row; GetFiles reads its FileName and returns at once while this is null.
    /// </summary>
    public virtual DataRow CurrentGroup { get; set; }
    public virtual DataTable GcKeeper { get; set; }
    public virtual bool IsBusy { get; set; }
    public virtual string ServerIP { get; set; }
    public virtual string ServerPassword { get; set; }
    public virtual string ServerPath { get; set; }
    public virtual string ServerPort { get; set; }
    public virtual string ServerUsername { get; set; }
    /// <summary>
    /// Resolves the service on first use and gives it a new DXSplashScreenViewModelEx; lookup
    /// exceptions are swallowed, and a null result makes the next access try again.
    /// </summary>
    protected ISplashScreenManagerService SplashScreenService
    {
        get
        {
            if (splashScreenService == null)
            {
                try
                {
                    splashScreenService = GetService<ISplashScreenManagerService>();

                    if (splashScreenService != null)
                        splashScreenService.ViewModel = new DXSplashScreenViewModelEx();
                }
                catch (Exception)
                {
                }
            }
            return splashScreenService;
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

    public void FTPFiles()
    {
        // Shown before the try so the finally block closes it even when listing fails.
        ShowSplashScreen();

        try
        {
            SetSplashScreenState("Getting FTP File List");

            // FTP File List
            ftpHelperSync.FromFtpIP = ServerIP;
            ftpHelperSync.FromFtpPort = ServerPort;
            ftpHelperSync.FromFtpUser = ServerUsername;
            ftpHelperSync.FromFtpPass = ServerPassword;
            globalFileConfigService.SetValue("IMPORTS", "FTP", "FTPIP", ServerIP);
            globalFileConfigService.SetValue("IMPORTS", "FTP", "FTPPORT", ServerPort);
            globalFileConfigService.SetValue("IMPORTS", "FTP", "FTPPATH", ServerPath);
            globalFileConfigService.SetValue("IMPORTS", "FTP", "FTPUSERNAME", ServerUsername);
            globalFileConfigService.SetValue("IMPORTS", "FTP", "FTPPASSWORD", ServerPassword);

            // Turns in into //in, and the listing is requested from ServerIP + ServerPath, e.g.
            // host//in; the saved setting keeps the unprefixed form because it was written above.
            ServerPath = !ServerPath.StartsWith("//") ? $"//{ServerPath}" : ServerPath;

            var list = ftpHelperSync.GetFTPList(ServerIP + ServerPath);

            // Files
            foreach (var fileName in list)
            {
                // With 4 entries the first reports 1 of 4, which SetSplashScreenProgress turns
                // into 25 of 100; the position comes from IndexOf, i.e. the first matching entry.
                SetSplashScreenProgress(list.IndexOf(fileName) + 1, list.Count);

                var name = string.Empty;
                var newRow = GcKeeper.NewRow();

                // Keeps only the text after the last slash, so a/b/report.txt becomes report.txt;
                // rows are appended to whatever the table already holds.
                if (fileName.Contains('/'))
                {
                    var nFileName = fileName.Split('/');
                    name = nFileName[nFileName.Length - 1];
                }
                else
                {
                    name = fileName;
                }

                newRow["FileName"] = name;
                GcKeeper.Rows.Add(newRow);
            }
        }
        catch (Exception exception)
        {
            logger.LogError(exception, exception.Message);
        }
        finally
        {
            HideSplashScreen();
        }
    }

    public void FTPOk()
    {
        try
        {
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

    public void GetFiles()
    {
        try
        {
            if (CurrentGroup == null)
                return;

            // The selected name is sent with a // prefix, together with the local import folder
            // and ServerPath.
            var fromPath = $"//{CurrentGroup["FileName"]}";

            if (ftpHelperSync.DownloadFileFTP(fromPath, applicationSettingsService.GetDefaultImportPath(), ServerPath))
            {
                importedFile = true;
            }
        }
        catch (Exception exception)
        {
            logger.LogError(exception, exception.Message);
        }
    }

    private void HideSplashScreen(string type = "")
    {
        // IsBusy is cleared even when no splash screen service exists, so bindings on it still
        // update.
        IsBusy = false;
        // The cast relies on the view model the getter assigned; Reset runs before Close so the
        // next Show starts from a clean state.
        if (SplashScreenService != null)
        {
            ((DXSplashScreenViewModelEx)SplashScreenService.ViewModel).Reset();
            SplashScreenService.Close();
        }
    }

    private void SetSplashScreenProgress(double progress, double maxProgress)
    {
        if (SplashScreenService != null)
        {
            // Rescales to a percentage unless the maximum is 0 or less or already 100, so 3 of 8
            // becomes Math.Round(37.5) = 38 of 100, rounding to even.
            if (maxProgress is > 0 and not 100)
            {
                progress = (int)Math.Round(progress / maxProgress * 100);
                maxProgress = 100;
            }

            ((DXSplashScreenViewModelEx)SplashScreenService.ViewModel).SetSplashScreenProgress(progress, maxProgress);
        }
    }

    private void SetSplashScreenState(string state)
    {
        if (SplashScreenService != null)
        {
            SplashScreenService.ViewModel.Status = state.ToString();
        }
    }

    private void ShowSplashScreen(string type = "")
    {
        IsBusy = true;
        if (SplashScreenService != null)
        {
            ((DXSplashScreenViewModelEx)SplashScreenService.ViewModel).Reset();
            SplashScreenService.Show(type, 700);
        }
    }
}

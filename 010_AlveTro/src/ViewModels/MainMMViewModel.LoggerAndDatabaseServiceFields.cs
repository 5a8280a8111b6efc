/*
 * Holds the logger and database service shared by every partial part of this view model. The
 * Compass SQL part sends all of its queries, scripts and commands through databaseService, and
 * reports progress, store lists and errors through logger.
 */
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using AlveTro.Common.Constants;
using AlveTro.Common.Helper;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Models.EntitiesOld;
using AlveTro.ComponentLicensing;
using AlveTro.DataImport.Helpers;
using AlveTro.Ftp;
using AlveTro.Models;
using AlveTro.SQLScripts;
using AlveTro.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Windows;

namespace AlveTro.ViewModels
{
    [POCOViewModel]
    public partial class MainMMViewModel : ViewModelBase, IDisposable, IWhatsNewUi
    {
        private readonly ILogger<MainMMViewModel> logger;
        private readonly DatabaseService databaseService;
    }
}

/*
 * Backs the Excel SQL mapper window: it holds the nested map view model, builds the window title
 * and keeps the window state in the registry through RegistryHelper, so the state survives
 * restarts.
 */
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;
using AlveTro.ClassLibraries.ExcelImporter.ViewModels;
using AlveTro.Helper;
using System;
using System.Windows;

namespace AlveTro.ViewModels
{
    [POCOViewModel]
    public class ExcelImporterMainViewModel : ViewModelBase
    {
        private string mapFile = string.Empty;

        public ExcelImporterMainViewModel()
        {
        }

        public virtual ExcelImportMapMainViewModel MainViewModel { get; set; }

        public virtual string Title
        {
            get { return "Excel SQL Mapper" + (string.IsNullOrEmpty(mapFile) ? string.Empty : " - " + mapFile); }
        }

        public virtual WindowState WindowState
        {
            get
            {
                // A missing entry reads as "Maximized", and a stored string that does not parse
                // also falls back to Maximized.
                if (Enum.TryParse<WindowState>(RegistryHelper.GetValue("WindowState", "Maximized"), out WindowState result))
                    return result;
                return WindowState.Maximized;
            }
            set
            {
                // Stored as the enum name, which the getter's TryParse reads back.
                RegistryHelper.SetValue("WindowState", value.ToString());
                RaisePropertyChanged("WindowState");
            }
        }
        protected ICurrentWindowService CurrentWindowService { get { return GetService<ICurrentWindowService>(); } }
    }
}

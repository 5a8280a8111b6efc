/*
 * Tracks one named startup step with a success flag and a message, starting as not successful with
 * an empty message; instances come from Create, so the virtual properties gain change notification
 * through ViewModelSource.
 */
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;

namespace AlveTro.ViewModels
{
    [POCOViewModel]
    public class StartupItem : ViewModelBase
    {
        private bool success;

        protected StartupItem(string name)
        {
            Name = name;
            Success = false;
            Message = string.Empty;
        }

        public virtual string Message { get; set; }

        public virtual string Name { get; set; }

        public virtual bool Success
        {
            get => success;
            set
            {
                success = value;
                RaisePropertyChanged(nameof(Success));
            }
        }

        public static StartupItem Create(string name) => ViewModelSource.Create(() => new StartupItem(name));
    }
}

/*
 * Splash-screen view model holding progress, its maximum, an indeterminate flag and a state
 * object. Create builds the instance through ViewModelSource, which is why the constructor is
 * protected. Cancel runs whatever CancelAction the owner assigned and does nothing if none is set.
 */
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;
using System.Linq.Expressions;

namespace AlveTro.ViewModels
{
    [POCOViewModel]
    public class SplashScreenCancelableViewModel : ViewModelBase
    {
        public const double MaxProgressDefaultValue = 100.0;

        public static DevExpress.Xpf.Core.SplashScreenViewModel DesignTimeData { get; }

        public const double ProgressDefaultValue = 0.0;

        public const string StateDefaultValue = "Loading...";

        public Action CancelAction { get; set; }

        public virtual bool IsIndeterminate { get; set; }

        public virtual double MaxProgress { get; set; }

        public virtual double Progress { get; set; }

        public virtual SplashScreenState State { get; set; }

        protected SplashScreenCancelableViewModel()
        {
        }

        public static SplashScreenCancelableViewModel Create()
        {
            // ViewModelSource generates a subclass whose virtual properties raise change
            // notifications.
            return ViewModelSource.Create(() => new SplashScreenCancelableViewModel());
        }

        public void Cancel()
        {
            CancelAction?.Invoke();
        }
    }
}

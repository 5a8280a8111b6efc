/*
 * Menu entry for one application theme, exposing a checked state and the theme name.
 */
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;

namespace AlveTro.Models.Menu
{
	[POCOViewModel]
	public class ApplicationThemeViewModel : ViewModelBase
	{
		private bool isChecked;

		public event EventHandler<bool>? OnIsCheckedChanged;

		/// <summary>
		/// Each set raises PropertyChanged, even if the value is unchanged. OnIsCheckedChanged
		/// fires only when the new value is true, so unchecking raises no event.
		/// </summary>
		public virtual bool IsChecked
		{
			get => isChecked;
			set
			{
				isChecked = value;
				RaisePropertyChanged(nameof(IsChecked));
				if (OnIsCheckedChanged != null && isChecked)
				{
					OnIsCheckedChanged.Invoke(this, value);
				}
			}
		}

		public virtual string ThemeName { get; set; }

		/// <summary>
		/// The field is set directly here, so building the object raises neither a notification nor
		/// OnIsCheckedChanged.
		/// </summary>
		protected ApplicationThemeViewModel(string themeName, bool ischecked = false)
		{
			ThemeName = themeName;
			isChecked = ischecked;
		}

		public static ApplicationThemeViewModel Create(string themeName, bool isChecked = false)
		{
			return ViewModelSource.Create(() => new ApplicationThemeViewModel(themeName, isChecked));
		}
	}
}

/*
 * Holds forty label buttons, created with numbers 0 to 39. Setting the selected index marks every
 * button whose LabelNumber is at or below it as excluded and every later one as included. Create
 * builds the instance through ViewModelSource.
 */
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq.Expressions;

namespace AlveTro.ViewModels
{
	[POCOViewModel]
	public class LabelTypeViewModel : ViewModelBase, IDocumentContent
	{
		/// <summary>
		/// Default is 0
		/// </summary>
		private int _LabelButtonListSelectedIndex = 0;
		protected LabelTypeViewModel()
		{
			LabelButtonList = new();
			for (int i = 0; i <= 39; i++)
			{
				LabelButtonList.Add(LabelButton.Create(i));
			}
		}
		public IDocumentOwner? DocumentOwner { get; set; }

		public virtual ObservableCollection<LabelButton> LabelButtonList { get; set; }

		/// <summary>
		/// This is right index of actually selected 
		/// </summary>
		public virtual int LabelButtonListSelectedIndex
		{
			get { return _LabelButtonListSelectedIndex; }
			set
			{
				_LabelButtonListSelectedIndex = value;
				// Recomputed for every button on each set. For example, index 2 excludes labels 0,
				// 1 and 2 and includes 3 to 39.
				foreach (LabelButton labelButton in LabelButtonList)
				{
					if (labelButton.LabelNumber <= _LabelButtonListSelectedIndex)
					{
						labelButton.Included = false;
					}
					else
					{
						labelButton.Included = true;
					}
				}
			}
		}
		public object? Title { get; set; }

		public void OnClose(CancelEventArgs e)
		{
		}

		public void OnDestroy()
		{
		}

		protected ICurrentWindowService CurrentWindowService
		{
			get { return this.GetService<ICurrentWindowService>(); }
		}

		public static LabelTypeViewModel Create()
		{
			// ViewModelSource builds the POCO form of this class, which is why the constructor is
			// protected.
			return ViewModelSource.Create<LabelTypeViewModel>(() => new LabelTypeViewModel());
		}
	}
}

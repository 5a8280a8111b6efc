/*
 * Collects a comma-separated list of SKUs to add to a group and shows a running count of them. The
 * Skus setter strips spaces, treats null or whitespace-only input as empty and recomputes Message
 * from the stored text. CanSave reports true once Skus holds any text, and Create returns the POCO
 * proxy from ViewModelSource.
 */
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;
using AlveTro.Controls;
using System;

namespace AlveTro.ViewModels
{
    [POCOViewModel]
    public class GroupSkusAddViewModel : ViewModelBase
    {
        protected GroupSkusAddViewModel()
        {
        }

        private string skus = string.Empty;
        public virtual string Message { get; set; } = string.Empty;

        public virtual string Skus
        {
            get => skus;
            set
            {
                if (value == null || value.Trim().Length == 0)
                {
                    skus = string.Empty;
                    Message = string.Empty;
                }
                else
                {
                    // Only space characters are removed, so "A, B" is stored as "A,B", while tabs
                    // or line breaks are kept.
                    skus = value.Replace(" ", string.Empty);
                    Message = GetMessage();
                }
                RaisePropertiesChanged(nameof(Skus), nameof(Message));
            }
        }

		public static GroupSkusAddViewModel Create()
		{
			return ViewModelSource.Create(() => new GroupSkusAddViewModel());
		}
	    
	    /// <summary>
	    /// The setter never stores null, so in practice this is false only for an empty Skus.
	    /// </summary>
	    public bool CanSave()
	    {
		    if (string.IsNullOrEmpty(this.Skus))
		    {
			    return false;
		    }
			return true;
	    }

		private string GetMessage()
		{
			// Empty entries are counted, so "A,B," splits into three parts and gives "Add 3 Skus
			// to Group".
			string[] words = Skus.Split(',');
			int wordCount = words.Length;
			if (wordCount == 0)
			{
				return string.Empty;
			}
            if (wordCount == 1)
            {
				return "Add 1 Sku to Group";
            }
            return $"Add {wordCount} Skus to Group";
        }
	}
}

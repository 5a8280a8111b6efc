/*
 * Represents one numbered entry in the saved-selection list and builds its display label from the
 * number and text.
 */
using System.Text;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;

namespace AlveTro.ViewModels;

[POCOViewModel]
public class SavedSelectionViewModel : ViewModelBase
{
	public virtual string DisplayText
	{
		get
		{
			StringBuilder stringBuilder = new StringBuilder();
			if (!string.IsNullOrEmpty(ItemNumber))
			{
				// The number is right-aligned to width 3, so "7" with text "Base" gives "#  7
				// Base". With no number, only the text is shown.
				stringBuilder.Append($"#{ItemNumber,3}");
			}
			if (stringBuilder.Length > 0)
			{
				stringBuilder.Append(' ');
			}
			stringBuilder.Append(ItemText);
			return stringBuilder.ToString();
		}
	}

	public virtual string ItemNumber { get; set; }

	public virtual string ItemText { get; set; }

	protected SavedSelectionViewModel(string itemNumber, string itemText)
	{
		ItemNumber = itemNumber;
		ItemText = itemText;
	}

	public static SavedSelectionViewModel Create(string itemNumber, string itemText)
	{
		// ViewModelSource builds the DevExpress POCO proxy subclass, which is why the constructor
		// is protected.
		return ViewModelSource.Create(() => new SavedSelectionViewModel(itemNumber, itemText));
	}
}

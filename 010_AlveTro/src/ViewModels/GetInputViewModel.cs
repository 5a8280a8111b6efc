/*
 * Backs a single-field text prompt: a label, an optional mask with its mask type, placeholder text
 * and instruction text, with the typed text in Value. Create builds it through ViewModelSource so
 * the virtual properties raise change notifications. The constructor appends a colon to the label
 * and, when given an initial value, seeds both InitialValue and Value with it.
 */
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;

namespace AlveTro.ViewModels
{
	[POCOViewModel]
	public class GetInputViewModel : ViewModelBase
	{
		protected GetInputViewModel(string textLabel, string maskType, string mask, string initialValue, string nullText, string instructionText)
		{
			TextLabel = textLabel + ":";
			MaskType = maskType;
			Mask = mask;
			// Null or empty initial values leave both properties at string.Empty rather than null.
			if (!string.IsNullOrEmpty(initialValue))
			{
				InitialValue = initialValue;
				Value = initialValue;
			}

			NullText = nullText;
			InstructionText = instructionText;
		}
		public virtual string InitialValue { get; set; } = string.Empty;

		public virtual string Value { get; set; } = string.Empty;


		public virtual string InstructionText { get; set; }   
		  
		public virtual string Mask { get; set; }

		public virtual string MaskType { get; set; }

		public virtual string NullText { get; set; }

		public virtual string TextLabel { get; set; }

		/// <summary>
		/// Every argument except textLabel defaults to an empty string; a null textLabel still
		/// yields the label ":".
		/// </summary>
		public static GetInputViewModel Create( string textLabel, string maskType = "", string mask = "", string initialValue = "", string nullText = "", string instructionText ="")
		{
			return ViewModelSource.Create(() => new GetInputViewModel(textLabel, maskType, mask, initialValue, nullText, instructionText));
		}
	}
}

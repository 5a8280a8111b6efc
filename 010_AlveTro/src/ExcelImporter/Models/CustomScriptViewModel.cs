using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;
using AlveTro.ClassLibraries.ExcelImporter.Helpers;
using Newtonsoft.Json;

namespace ExcelImporter.Models
{
	/// <summary>
	/// One SQL script of an import map, run before or after the import (or never). Script holds the
	/// SQL text, or a file name when IsFileName is set.
	/// </summary>
	[POCOViewModel]
	public class CustomScriptViewModel : ViewModelBase
	{
		protected CustomScriptViewModel(string title)
		{
			Title = title;
		}

		public virtual string FileName { get; set; } = string.Empty;
		public virtual bool IsFileName { get; set; }
		public virtual string Script { get; set; } = string.Empty;
		public virtual ScriptRunTime ScriptRunTime { get; set; }
		public virtual string Title { get; set; }

		/// <summary>
		/// Returns the serializable POCO of this viewmodel.
		/// </summary>
		public CustomScriptPOCO POCO
		{
			get
			{
				return new()
				{
					FileName = FileName,
					IsFileName = IsFileName,
					Script = Script,
					ScriptRunTime = ScriptRunTime,
					Title = Title
				};
			}
		}

		public static CustomScriptViewModel Create(string title)
		{
			return ViewModelSource.Create(() => new CustomScriptViewModel(title));
		}
	}

	public class CustomScriptPOCO
	{
		/// <summary>
		/// Returns the POCO as a POCO viewmodel
		/// </summary>
		[JsonIgnore]
		public CustomScriptViewModel AsCustomScriptViewModel
		{
			get
			{
				var result = CustomScriptViewModel.Create(Title);
				result.FileName = FileName;
				result.IsFileName = IsFileName;
				result.Script = Script;
				result.ScriptRunTime = ScriptRunTime;
				return result;
			}
		}
		public string FileName { get; set; } = string.Empty;
		public bool IsFileName { get; set; }
		public string Script { get; set; } = string.Empty;
		public ScriptRunTime ScriptRunTime { get; set; }
		public string Title { get; set; } = string.Empty;
	}
}

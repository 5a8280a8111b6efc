/*
 * Maps a GlobalFileConfig row whose Value column holds one column's display settings, as JSON or
 * as older '|'-delimited text. The first non-empty Value assigned becomes initialValue, which
 * parses that text into columnConfig. The setting properties then read and write columnConfig, and
 * the Value getter re-serialises it. Changed is true once any setting differs, and also right away
 * when old-format text is read back as JSON.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlveTro.Common.Models.DapperModels;

[Table("GlobalFileConfig")]
public class GlobalFileConfigVIEWS
{
	[Key]
	[DatabaseGenerated(DatabaseGeneratedOption.Identity)]
	public int ID { get; set; }

	public string? Section { get; set; }

	public string? Name { get; set; }

	public string? Key { get; set; }

	private string? iValue;

	private string? initialValue
	{
		get => this.iValue;
		set
		{
			this.iValue = value;
			// Replaces columnConfig with a fresh parse, so any edits made earlier through the
			// setting properties are lost.
			this.columnConfig = ColumnConfig.CreateFromString(this.iValue!);
		}
	}

	[NotMapped]
	[Editable(false)]
	public bool Changed => this.Value != this.initialValue;

	[Newtonsoft.Json.JsonIgnore]
	public string? Value
	{
		// Never returns the stored text; it always serialises the current columnConfig, so a new
		// object reads as the JSON of a default ColumnConfig.
		get => Newtonsoft.Json.JsonConvert.SerializeObject(this.columnConfig);
		set
		{
			// only the first value is kept as the initial value. Otherwise, the Changed property would always be false.
			if (string.IsNullOrEmpty(this.initialValue))
				this.initialValue = value!;
		}
	}

	[NotMapped]
	[Newtonsoft.Json.JsonIgnore]
	public bool ConvertedFromOld
	{
		get => this.columnConfig.ConvertedFromOld;
		set => this.columnConfig.ConvertedFromOld = value;
	}

	/// <summary>
	/// These settings are not columns of their own; they live inside columnConfig and reach the
	/// table only through Value.
	/// </summary>
	[NotMapped]
	[Editable(false)]
	public int VisibleIndex
	{
		get => this.columnConfig.VisibleIndex;
		set => this.columnConfig.VisibleIndex = value;
	}

	[NotMapped]
	[Editable(false)]
	public bool Visible
	{
		get => this.columnConfig.Visible;
		set => this.columnConfig.Visible = value;
	}

	[NotMapped]
	[Editable(false)]
	public bool DefaultVisible
	{
		get => this.columnConfig.DefaultVisible;
		set => this.columnConfig.DefaultVisible = value;
	}

	[NotMapped]
	[Editable(false)]
	public double ColumnWidth
	{
		get => this.columnConfig.ColumnWidth;
		set => this.columnConfig.ColumnWidth = value;
	}

	[NotMapped]
	[Editable(false)]
	public int DefaultVisibleIndex
	{
		get => this.columnConfig.DefaultVisibleIndex;
		set => this.columnConfig.DefaultVisibleIndex = value;
	}

	[NotMapped]
	[Editable(false)]
	public int DefaultColumnWidth
	{
		get => this.columnConfig.DefaultColumnWidth;
		set => this.columnConfig.DefaultColumnWidth = value;
	}

	/// <summary>
	/// Starts as a default ColumnConfig, so the setting properties work before any Value is
	/// assigned.
	/// </summary>
	private ColumnConfig columnConfig { get; set; } = new ColumnConfig();
}

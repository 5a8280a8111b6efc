namespace AlveTro.Common.Models.DapperModels;

public class GlobalFileConfigWithRuleNumber : GlobalFileConfig
{
	public int RuleNumber { get; set; }
	/// <summary>
	/// Exposes the same object typed as its base class.
	/// </summary>
	public GlobalFileConfig GlobalFileConfig => this;
}

public class ColumnConfigDetail : ColumnConfig
{
}

public class ColumnConfig
{
	// value used to persist column order in save file
	public int VisibleIndex { get; set; }
	
	// bool value used to persist column visibility in save file
	public bool Visible { get; set; }

	// used by column chooser to indicate if this column should be automatically shown or hidden
	public bool DefaultVisible { get; set; }

	// width of column in save file
	public double ColumnWidth { get; set; }

	// default value of visible index, for the "reset default" buttons
	public int DefaultVisibleIndex { get; set; }

	// default value of width, for the "reset default" buttons
	public int DefaultColumnWidth { get; set; }

	// set when the config was read from the old delimited format
	public bool ConvertedFromOld { get; set; }

	/// <summary>
	/// Accepts JSON, the old pipe-delimited form or a bare bool; never returns null except when
	/// JSON text is "null".
	/// </summary>
	public static ColumnConfig CreateFromString(string value)
	{
		ColumnConfig? config;
		try
		{
			// A leading brace is taken as JSON; anything else goes through the delimited path.
			if (value.StartsWith('{'))
			{
				// newer format with all fields in order by property declaration order.
				config = Newtonsoft.Json.JsonConvert.DeserializeObject<ColumnConfig>(value);
			}
			else
			{
				// older format, a bunch of delimited existing fields with no NULL support
				var parts = value.Split('|').ToList();
				// Pads to six parts so short old strings read missing fields as empty rather than
				// throwing.
				while (parts.Count < 6)
					parts.Add(string.Empty);
				config = new ColumnConfig();
				if (bool.TryParse(parts[0], out var configVisible))
					config.Visible = configVisible;
				// Width is parsed as int, so an old value like "120.5" is ignored and stays zero.
				if (int.TryParse(parts[1], out var configColumnWidth))
					config.ColumnWidth = configColumnWidth;
				if (int.TryParse(parts[2], out var configVisibleIndex))
					config.VisibleIndex = configVisibleIndex;
				if (bool.TryParse(parts[3], out var configDefaultVisible))
					config.DefaultVisible = configDefaultVisible;
				// Only a true Visible raises DefaultVisible; a false Visible keeps the parsed
				// default.
				if (config.Visible) // if we are persisting this column as visible, let's also make sure that its "DEFAULT" is visible, for reset default
					config.DefaultVisible = configVisible;
				if (int.TryParse(parts[4], out var configDefaultColumnWidth))
					config.DefaultColumnWidth = configDefaultColumnWidth;
				// Example: "true|120|3|false" gives width 120 and default width 120, since part
				// four is empty and parses as zero.
				if (configDefaultColumnWidth == 0 && configColumnWidth > 0) // if we didn't have a default in the old data let's just use our current value as we DO have one
					config.DefaultColumnWidth = configColumnWidth;
				if (int.TryParse(parts[5], out var configDefaultVisibleIndex))
					config.DefaultVisibleIndex = configDefaultVisibleIndex;
				// Same fallback for order: index 3 with no stored default gives a default index of
				// 3.
				if (configDefaultVisibleIndex == 0 && configVisibleIndex > 0) // same as column width, if we DO have an old column index value but don't have an update default, let's just use our current value
					config.DefaultVisibleIndex = configVisibleIndex;

				config.ConvertedFromOld = true;
			}
		}
		catch (Exception)
		{
			// the very early format only persisted "visible" bools. That is the fallback, if we have no delimiter the old way is all we can do.
			config = new ColumnConfig();
			if (bool.TryParse(value, out var configVisible))
				config.Visible = configVisible;
			config.ColumnWidth = 0;
			// 9999 places such columns after all others in ordering.
			config.VisibleIndex = 9999;
			config.DefaultVisible = false;
			config.DefaultColumnWidth = 0;
			config.DefaultVisibleIndex = 9999;
		}

		return config!;
	}
}

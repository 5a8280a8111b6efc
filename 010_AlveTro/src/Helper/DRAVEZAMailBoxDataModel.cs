/*
 * Holds one mailbox's connection settings and converts them to and from a single pipe-delimited
 * config value of the form MM<member>|password|port|URL|POS store, with FromGlobalFileConfigValue
 * parsing it and GlobalFileConfigValue writing it.
 */
namespace AlveTro.Helper;

public class DRAVEZAMailBoxDataModel
{
	/// <summary>
	/// Returns null for an empty value or one without '|'; otherwise missing trailing parts keep
	/// their defaults, so "MM123|pw" gives a member number built from 123 by PaddedMemberNumber,
	/// password pw, and the default Port and URL.
	/// </summary>
	public static DRAVEZAMailBoxDataModel? FromGlobalFileConfigValue(string key, string Value)
	{
		if (!string.IsNullOrEmpty(Value))
		{
			if (Value.Contains('|'))
			{
				var values = Value.Split('|');
				var mbdm = new DRAVEZAMailBoxDataModel() { GlobalFileConfigKey = key };
				if (values.Length > 0)
				{
					mbdm.MemberNumber = DRAVEZA.PaddedMemberNumber(values[0].Replace("MM", string.Empty).Trim());
				}

				if (values.Length > 1)
					mbdm.Password = values[1].Trim();

				if (values.Length > 2)
					mbdm.Port = values[2].Trim();

				if (values.Length > 3)
					mbdm.URL = values[3].Trim();

				if (values.Length > 4)
					mbdm.POSStoreNumber = values[4].Trim();

				return mbdm;
			}
		}

		return null;
	}

	public bool IsValidFormat
	{
		get
		{
			if (string.IsNullOrEmpty(Password))
				return false;

			if (string.IsNullOrEmpty(URL))
				return false;

			if (string.IsNullOrEmpty(Port))
				return false;

			if (string.IsNullOrEmpty(MemberNumber))
				return false;

			// A serialized value containing "nothing" in any letter case is rejected, even when
			// every field is filled.
			if (GlobalFileConfigValue().ToString().Contains("nothing", StringComparison.OrdinalIgnoreCase))
				return false;

			return true;
		}
	}

	public string GlobalFileConfigValue()
	{
		return $"MM{MemberNumber.Trim()}|{Password.Trim()}|{Port.Trim()}|{URL.Trim()}|{POSStoreNumber}";
	}

	private string memberNumber = string.Empty;
	/// <summary>
	/// The stored text is padded on every read, so MailboxName and GlobalFileConfigValue both see
	/// the padded form.
	/// </summary>
	public string MemberNumber { get => DRAVEZA.PaddedMemberNumber(memberNumber); set => memberNumber = value; }
	public string GlobalFileConfigKey { get; set; } = string.Empty;
	public string Password { get; set; } = string.Empty;
	public string URL { get; set; } = @"ftp.edi.vendor.example";
	public string Port { get; set; } = "10021";
	public string GlobalFileSection => @"SETTINGS";
	public string GlobalFileName => @"MAILBOXES";
	public string MailboxName => "MM" + MemberNumber;
	public string POSStoreNumber { get; set; } = string.Empty;
}

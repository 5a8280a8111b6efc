/*
 * Holds an ASN.1 time value in string form: UTCTime (tag 23, two-digit year) or GeneralizedTime
 * (tag 24, four-digit year). Tag checking is off, so either type decodes, and OnDecoded keeps the
 * tag read so encoding writes the same type back. GetFullDateString expands a value to a
 * four-digit-year string without the trailing Z.
 */
using System;
using System.Text;
using System.Globalization;

namespace AeadCiphers {
internal partial class ValidityPeriod : DerValue {
	#region Fields (1) 

	internal string time = "";

	#endregion Fields 

	#region Constructors (2) 

	public ValidityPeriod()
	{
		this.expectedTag = 23;
		// Tag checking is off so GeneralizedTime input is also accepted.
		this.SetVerifyTag(false);
	}

	public ValidityPeriod(string value)
	{
		this.expectedTag = 23;
		this.time = value;
		this.SetVerifyTag(false);
	}

	#endregion Constructors 

	#region Methods (5) 

	public void SetToUtcNow()
	{
		this.time = FormatUtcNow();
		// A 13-character result (yyMMddHHmmss plus Z) is UTCTime; anything else is
		// GeneralizedTime.
		if (this.time.Length == 13)
		{
			this.expectedTag = 23;
		}
		else
		{
			this.expectedTag = 24;
		}
	}


	// Static Methods (1) 

	private static string FormatUtcNow()
	{
		string utcTime = DateTime.UtcNow.ToString("yyMMddHHmmss", DateTimeFormatInfo.InvariantInfo) + "Z";
		string generalizedTime = DateTime.UtcNow.ToString("yyyyMMddHHmmss", DateTimeFormatInfo.InvariantInfo) + "Z";
		// Before year 2050 the two-digit UTCTime form is returned, from 2050 the four-digit form.
		if (DateTime.UtcNow.Year < 2050)
		{
			return utcTime;
		}
		return generalizedTime;
	}


	// Public Methods (2) 

	public string GetFullDateString()
	{
		string result = "";
		if ((this.expectedTag == 23) && (this.time.Length == 13))
		{
			// Two-digit years below 50 get prefix 20 and the rest 19, e.g. 07 becomes 2007 and 75
			// becomes 1975.
			if (int.Parse(BufferHelper.Substring(this.time, 0, 2)) < 50)
			{
				result = "20" + this.time;
			}
			else
			{
				result = "19" + this.time;
			}
		}
		else if (this.expectedTag == 24)
		{
			result = this.time;
		}
		else
		{
			// Tag 23 with a length other than 13, or any tag besides 23 and 24, cannot be
			// expanded.
			throw new EngineException("Could not parse the ASN.1 Date.");
		}
		if (!result.EndsWith("Z", StringComparison.Ordinal))
		{
			return result;
		}
		return BufferHelper.TrimEnd(result, new char[] { 'Z' });
	}

	public override void Encode(DerEncoder encoder)
	{
		encoder.WritePrimitive(BufferHelper.GetBytes(this.time), this.expectedTag);
	}


	// Protected Methods (1) 

	protected internal override void OnDecoded()
	{
		this.time = BufferHelper.GetString(this.content);
		// Keeps the tag actually read, whatever it is, so Encode and GetFullDateString use it.
		this.expectedTag = this.rawTag;
	}

	#endregion Methods 
}
}

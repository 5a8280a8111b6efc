using System;
using System.Text;
using System.Globalization;

namespace AeadCiphers
{
	/// <summary>The names the async half uses for members of ValidityPeriod.</summary>
	partial class ValidityPeriod
	{
		public int Tag { get { return expectedTag; } set { expectedTag = value; } }
		public string Text { get { return TimeValue; } }
	}
}

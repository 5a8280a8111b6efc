/*
 * Holds a string along with an integer sort key. Text that does not parse as an int gets 99999, so
 * "12" sorts as 12 and "A1" as 99999.
 */
namespace AlveTro.Models
{
	public class SortableNumericString
	{
		public SortableNumericString(string value)
		{
			this.SortValueString = value;
			if (int.TryParse(value, out int value2))
			{
				this.SortValueInteger = value2;
			}
			else
			{
				SortValueInteger = 99999;
			}
		}

		public int SortValueInteger { get; set; }
		public string SortValueString { get; set; }
	}
}

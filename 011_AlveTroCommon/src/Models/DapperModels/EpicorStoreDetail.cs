/*
 * Two store models. EpicorStoreDetail holds one store's number in several forms plus its name and
 * address fields, and normalises VendorStoreNumber whenever it is read. EpicorStoreImportHistory
 * maps rows of the EpicorStoreImportHistory table, each with a store number, a count and known or
 * excluded flags.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlveTro.Common.Models.DapperModels;

/// <summary>
/// Carries no Table attribute, unlike EpicorStoreImportHistory below.
/// </summary>
public class EpicorStoreDetail
{
	private string? vendorStoreNumber;

	public int ID { get; set; }

	public char EpicorStoreCHAR { get; set; }

	public int EpicorStoreUnicode { get; set; }

	public int EpicorStoreASCII { get; set; }

	/// <summary>
	/// NULL/empty -> "" and leading '0's stripped.
	/// </summary>
	public string VendorStoreNumber
	{
		get
		{
			// Trace: null, "" and "NULL" give ""; " 0042 " trims to "0042" and then gives "42";
			// "000" gives "" because every character is a zero; the "NULL" match is exact, so "
			// NULL " comes back as "NULL".
			if (string.IsNullOrEmpty(this.vendorStoreNumber)) return string.Empty;
			if (this.vendorStoreNumber == "NULL") return string.Empty;
			return this.vendorStoreNumber.Trim().TrimStart('0');
		}

		// The raw value is stored unchanged, so each read passes through the normalisation again.
		set { this.vendorStoreNumber = value; }
	}

	public string? ThreeDigitStoreNumber { get; set; }

	public string? GroupNameShort { get; set; }

	public string? GroupName { get; set; }

	public string? st_long_name { get; set; }

	public string? st_short_name { get; set; }

	public string? st_addr_line1 { get; set; }

	public string? st_addr_line2 { get; set; }

	public string? st_addr_line3 { get; set; }

	public string? st_zone { get; set; }

	public string? st_area_code { get; set; }

	public string? st_number { get; set; }

	public string? st_resale_number { get; set; }

	public string? st_warehouse_ind { get; set; }

	public string? st_default_cust_num { get; set; }

	public DateTime st_db_update_datetime { get; set; }
}

[Table("EpicorStoreImportHistory")]
public class EpicorStoreImportHistory
{
	[Key]
	[DatabaseGenerated(DatabaseGeneratedOption.Identity)]
	public int Id { get; set; }

	public DateTime ImportDate { get; set; }

	public string? Source { get; set; }

	/// <summary>
	/// Nullable, unlike the integer codes on EpicorStoreDetail, so a history row can be saved
	/// without an ordinal or a count.
	/// </summary>
	public int? PosStoreCharOrdinal { get; set; }

	public string? PosStoreNumber { get; set; }

	public string? VendorStoreNumber { get; set; }

	public int? SkuOrRecordCount { get; set; }

	public bool WasKnown { get; set; }

	public bool WasExcluded { get; set; }

	public DateTime CreateDate { get; set; }
}

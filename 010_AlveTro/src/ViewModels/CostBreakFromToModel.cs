/*
 * Plain data row for one cost break: an amount range from FromAmount to ToAmount with a Level, a
 * TargetMargin, a FixedPrice and the UseFixedPrice switch. It has no logic or validation of its
 * own.
 */
using Microsoft.Extensions.Logging;
using System.Runtime.CompilerServices;
using DevExpress.Data;
using DevExpress.Diagnostics;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;
using DevExpress.Printing;
using DevExpress.Spreadsheet;
using DevExpress.Xpf.Core;
using DevExpress.Xpf.Grid;
using DevExpress.Xpf.Printing;
using DevExpress.XtraReports.UI;
using AlveTro.Common.Models;
using AlveTro.Common.Services;
using AlveTro.Helper;
using AlveTro.Models;
using AlveTro.Services;

namespace AlveTro.ViewModels;

public class CostBreakFromToModel
{
	public decimal FromAmount { get; set; }
	public decimal ToAmount { get; set; }
	public decimal FixedPrice { get; set; }
	public int Level { get; set; }
	public decimal TargetMargin { get; set; }
	public bool UseFixedPrice { get; set; }
}

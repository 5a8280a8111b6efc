/*
 * Holds one selectable price-level choice: its caption, the SetToPriceLevelEnum value it stands
 * for, and a visibility flag. Create goes through a cached ViewModelSource factory, so callers get
 * the DevExpress POCO subclass whose virtual properties raise change notifications, while the
 * protected constructor keeps plain construction out.
 */
using System;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;
using AlveTro.Common.Enums;

namespace AlveTro.ViewModels
{
	[POCOViewModel]
	public class FuturePriceSetToLevel : ViewModelBase
    {
	    private static readonly Func<string, SetToPriceLevelEnum, bool, FuturePriceSetToLevel> PocoFactory =
		    ViewModelSource.Factory((string displayText, SetToPriceLevelEnum priceLevelEnum, bool visible) => new FuturePriceSetToLevel(displayText, priceLevelEnum, visible));

	    protected FuturePriceSetToLevel(string displayText, SetToPriceLevelEnum priceLevelEnum, bool visible)
	    {
		    DisplayText = displayText;
		    PriceLevelEnum = priceLevelEnum;
		    Visible = visible;
	    }
	    
	    public virtual string DisplayText { get; set; }
	    
	    public virtual SetToPriceLevelEnum PriceLevelEnum { get; set; }
	    
	    public virtual bool Visible { get; set; }
		/// <summary>
		/// Visible defaults to false, so an item created without that argument starts hidden.
		/// </summary>
		public static FuturePriceSetToLevel Create(string displayText, SetToPriceLevelEnum priceLevelEnum, bool visible = false)
		{
			return PocoFactory(displayText, priceLevelEnum, visible);
		}
    }
}

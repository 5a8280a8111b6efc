/*
 * Holds two label buttons for one grid row and forwards mouse-over and visibility changes to both.
 */
namespace AlveTro.ViewModels;

public class PriceLabelButtonRow : DevExpress.Mvvm.ViewModelBase
{
    public static PriceLabelButtonRow Create(int row)
    {
        return DevExpress.Mvvm.POCO.ViewModelSource.Create(() => new PriceLabelButtonRow(row));
    }

    protected PriceLabelButtonRow(int row)
    {
        // Rows are 1-based and each row advances eight indices, so row 2 yields buttons 8 and 9.
        var start = (row - 1) * 8;
        C1 = LabelButton.Create(start);
        C2 = LabelButton.Create(start + 1);
    }

    public virtual LabelButton C1 { get; set; }
    public virtual LabelButton C2 { get; set; }

    public void ChangeMouseOver(int cellValue)
    {
        C1.ChangeMouseOver(cellValue);
        C2.ChangeMouseOver(cellValue);
        // Notifies bindings that both buttons may have changed.
        RaisePropertiesChanged(nameof(C1), nameof(C2));
    }

    public void ChangeVisibility(int cellValue)
    {
        C1.ChangeVisibility(cellValue);
        C2.ChangeVisibility(cellValue);
        RaisePropertiesChanged(nameof(C1), nameof(C2));
    }
}

using AlveTro.Common.Helper;
using System.ComponentModel;

namespace AlveTro.Models;

/// <summary>
/// One row per distinct pos_store_char discovered in a vendor sales file, with the
/// (optional) target vendor store number bound by the user.
/// </summary>
public class StoreCharMapping : INotifyPropertyChanged
{
    /// <summary>
    /// The ordinal is the character's code, and PosStoreChar turns it back into that character.
    /// </summary>
    public required int PosStoreOrdinal { get; init; }

    public string PosStoreLabel => PosStoreCharHelper.ToDisplayLabel(PosStoreOrdinal);

    public string PosStoreChar => ((char)PosStoreOrdinal).ToString();

    private string _vendorStoreNumber = string.Empty;
    public string VendorStoreNumber
    {
        get => _vendorStoreNumber;
        set
        {
            // Raises events only when the value really changes. IsMapped is raised as well because
            // it is derived from this value.
            if (_vendorStoreNumber != value)
            {
                _vendorStoreNumber = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VendorStoreNumber)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsMapped)));
            }
        }
    }

    /// <summary>
    /// An empty vendor store number means the row has not been mapped yet.
    /// </summary>
    public bool IsMapped => !string.IsNullOrEmpty(VendorStoreNumber);

    public int SkuCount { get; set; }

    public event PropertyChangedEventHandler? PropertyChanged;
}

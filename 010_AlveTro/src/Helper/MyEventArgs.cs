/*
 * Event arguments carrying a list of grid change details, empty by default.
 */
using AlveTro.Helper;

namespace AlveTro.Helper
{
    public class MyEventArgs : EventArgs
    {
        public List<GridChangeTypeDetail> GridChangeTypeDetails { get; set; } = [];
    }
}

/*
 * Holds a tab name that is set once by the constructor, since its setter is private.
 */
namespace AlveTro.Common.Services
{
    public class SelectionBoxModel(string tabName)
    {
        public string TabName { get; private set; } = tabName;
    }
}

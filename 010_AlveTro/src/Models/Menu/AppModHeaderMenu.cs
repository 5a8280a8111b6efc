namespace AlveTro.Models.Menu
{
    /// <summary>
    /// The header entry of the module menus in the main menu bar; one AppMenu per app follows it.
    /// </summary>
    public class AppModHeaderMenu
    {
    }
}

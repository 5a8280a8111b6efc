/*
 * Declares two parameterless calls: one adds an item and one deletes an item.
 */
namespace AlveTro.Services
{
    public interface INewItemService
    {
        void AddItem();

        void DeleteItem();
    }
}

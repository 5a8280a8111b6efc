/*
 * Gives a model a readable and writable Id whose key type the implementer chooses.
 */
namespace AlveTro.Common.Models
{
    public interface IIdentifiable<TKey>
    {
        TKey Id { get; set; }
    }
}

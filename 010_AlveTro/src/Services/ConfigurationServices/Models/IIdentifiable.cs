/*
 * Generic contract for types that expose a settable key of type TKey.
 */
namespace AlveTro.Services.ConfigurationServices.Models;

public interface IIdentifiable<TKey>
{
    TKey Id { get; set; }
}

/*
 * Saves a DocumentationBundleDTO asynchronously and returns the documentation root path as a plain
 * string.
 */
using AlveTro.Common.Models.DTO;
using System.Threading.Tasks;

namespace AlveTro.Services;

public interface IDocumentationSyncService
{
    Task SaveDocumentationBundleAsync(DocumentationBundleDTO documentation);
    string GetDocumentationRootPath();
}

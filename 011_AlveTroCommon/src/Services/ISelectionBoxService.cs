using System.Collections.Generic;
using System.Threading.Tasks;

namespace AlveTro.Common.Services
{
    /// <summary>
    /// Service interface for managing selection box configuration
    /// </summary>
    public interface ISelectionBoxService
    {
        /// <summary>
        /// Initialize the service when database connection is ready
        /// </summary>
        Task InitializeAsync();

        /// <summary>
        /// Gets the loaded selection box models
        /// </summary>
        List<SelectionBoxModel> SelectionBoxTab { get; }
    }
}

/*
 * Keeps an initially empty list of selection box models, and initialization completes at once
 * without filling it.
 */
using Microsoft.Extensions.Logging;

namespace AlveTro.Common.Services;

public class SelectionBoxService : ISelectionBoxService
{
    private readonly ILogger<SelectionBoxService> logger;

    /// <summary>
    /// The private setter stops outside code from swapping the list, but callers can still add or
    /// remove items in it.
    /// </summary>
    public List<SelectionBoxModel> SelectionBoxTab { get; private set; } = [];

    public SelectionBoxService(
        ILogger<SelectionBoxService> logger)
    {
        this.logger = logger;
    }

    public Task InitializeAsync()
    {
        return Task.CompletedTask;
    }
}

/*
 * Collects every IDiagnosticModule registered with dependency injection into a read-only list.
 */
using AlveTro.DiagnosticTool.Modules.Core;
using Microsoft.Extensions.DependencyInjection;

namespace AlveTro.DiagnosticTool.Services;

/// <summary>
/// Resolves all registered IDiagnosticModules from DI.
/// </summary>
public class DiagnosticModuleRegistry
{
    private readonly IServiceProvider _services;

    public DiagnosticModuleRegistry(IServiceProvider services)
    {
        _services = services;
    }

    public IReadOnlyList<IDiagnosticModule> GetAll()
    {
        var modules = new List<IDiagnosticModule>();
        // Resolved anew on each call, and with no registrations the list is empty.
        modules.AddRange(_services.GetServices<IDiagnosticModule>());
        return modules.AsReadOnly();
    }
}

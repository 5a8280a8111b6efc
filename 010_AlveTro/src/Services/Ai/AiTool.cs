using System.Text.Json.Nodes;

namespace AlveTro.Services.Ai;

/// <summary>
/// One operation the model can call — its name and JSON input schema go out to the
/// provider, and <see cref="ExecuteAsync"/> runs it and returns the tool's text result.
/// </summary>
public sealed record AiTool(
    string Name,
    string Description,
    JsonObject InputSchema,
    Func<JsonObject, Task<string>> ExecuteAsync);

using System.Reflection;
using AlveTro.ViewModels;

namespace AlveTro.Services.Training;

/// <summary>Which main-window commands a lesson may run to open a window.</summary>
public static class LessonWindowPolicy
{
    /// <summary>
    /// Why the command cannot be run by a lesson, or null when it can: it must name a public
    /// method of the main window's view model that takes nothing or one text argument, the same
    /// calls the screenshot and recording runners make.
    /// </summary>
    public static string? WhyNotAllowed(string? command)
    {
        if (string.IsNullOrWhiteSpace(command))
            return "no command is named";

        var type = typeof(MainMMViewModel);
        var method = type.GetMethod(command, BindingFlags.Public | BindingFlags.Instance, Type.EmptyTypes)
                     ?? type.GetMethod(command, BindingFlags.Public | BindingFlags.Instance, [typeof(string)]);

        return method is null
            ? $"the main window has no command '{command}'"
            : null;
    }
}

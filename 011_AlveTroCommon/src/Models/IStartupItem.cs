/*
 * Describes one startup step by its name, message, step type and processing status, plus a
 * read-only Success flag.
 */
using AlveTro.Common.Enums;

namespace AlveTro.Common.Models
{
    public interface IStartupItem
    {
        string Message { get; set; }
        string Name { get; set; }
        bool Success { get; }
        StartupStepTypeEnum StartupStepTypeEnum { get; set; }
        StartupStepProcessingStatus StartupStepProcessingStatus { get; set; }
    }
}

/*
 * Declares a single asynchronous call that clears the log file.
 */
using System.Threading.Tasks;

namespace AlveTro.Services;

public interface ILoggingManagementService
{
    Task ClearLogFileAsync();
}

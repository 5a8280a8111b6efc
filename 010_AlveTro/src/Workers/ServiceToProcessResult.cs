/*
 * A service start or stop request, together with the ExitCode it produced.
 */
using AlveTro.Common.Enums;

namespace AlveTro.Workers
{
  public class ServiceToProcessResult : ServiceToProcess
  {
    public ExitCode ExitCode { get; set; }
  }
}

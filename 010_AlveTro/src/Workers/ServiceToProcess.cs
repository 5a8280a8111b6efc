/*
 * Names a service and says whether it is to be started or stopped.
 */
namespace AlveTro.Workers
{
  public class ServiceToProcess
  {
    public string Name { get; set; }

    public ServiceToProcess.StartStopType StartStop { get; set; }

    public enum StartStopType
    {
      Start,
      Stop,
    }
  }
}

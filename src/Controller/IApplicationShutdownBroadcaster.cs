/*
 * Declares two parameterless delegate types and an interface that publishes intended-shutdown and
 * shutting-down events.
 */
namespace Common.Controller
{
  public delegate void OnApplicationIntendsToShutdown();
  public delegate void OnApplicationShuttingdown();

  public interface IApplicationShutdownBroadcaster
  {
    event OnApplicationIntendsToShutdown IntendingToShutdownEvent;
    event OnApplicationShuttingdown ShuttingdownEvent;
  }
}

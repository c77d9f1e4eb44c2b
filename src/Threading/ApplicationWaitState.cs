/*
 * Outcomes of an application wait: timed out, shutting down or signaled.
 */
namespace Common.Threading
{
  public enum ApplicationWaitState
  {
    Timeout,
    Shutdown,
    Signaled
  }
}

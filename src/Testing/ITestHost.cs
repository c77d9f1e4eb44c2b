/*
 * Starts and stops a test host, and has no other members.
 */
namespace Common.Testing
{
  public interface ITestHost
  {
    void Start();
    void Stop();
  }
}

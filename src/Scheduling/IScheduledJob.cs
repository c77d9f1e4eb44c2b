/*
 * A startable, stoppable, disposable job that reports whether it is currently started.
 */
using System;



namespace Common.Scheduling
{
  public interface IScheduledJob : IDisposable
  {
    void Start();
    void Stop();

    bool IsStarted { get; }
  }
}

using System;
using System.Runtime.InteropServices;



namespace Common.Time
{
  /// <summary>
  /// COM-visible time interval; instances come from ITimeSpanFactory.
  /// </summary>
  [Guid("C45566D9-59BF-4C01-AC01-EE119E0FEE16")]
  [ComVisible(true)]
  public interface ITimeSpan
  {
    int Days { get; }

    int Hours { get; }

    int Milliseconds { get; }

    int Minutes { get; }

    int Seconds { get; }

    long Ticks { get; }

    double TotalDays { get; }

    double TotalHours { get; }

    double TotalMilliseconds { get; }

    double TotalMinutes { get; }

    double TotalSeconds { get; }

    ITimeSpan Add(ITimeSpan ts);

    int CompareTo(ITimeSpan value);

    ITimeSpan Duration();

    bool Equals(ITimeSpan obj);

    ITimeSpan Negate();

    ITimeSpan Subtract(ITimeSpan ts);

    /// <summary>
    /// Hidden from COM, which cannot take a System.TimeSpan.
    /// </summary>
    [ComVisible(false)]
    System.TimeSpan Internal { get; }
  }
}

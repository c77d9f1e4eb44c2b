/*
 * A COM-visible factory for ITimeSpan values with TimeSpan-style members: tick-per-unit constants,
 * limit and zero values, construction from ticks, from parts or from a TimeSpan, From-unit
 * conversions, Parse and TryParse.
 */
using System;
using System.Runtime.InteropServices;



namespace Common.Time
{
  [Guid("70FB83BB-A3D8-48e9-9972-A58571B7FE6A")]  
  [ComVisible(true)]
  public interface ITimeSpanFactory
  {
    long TicksPerDay { get; }

    long TicksPerHour { get; }

    long TicksPerMillisecond { get; }

    long TicksPerMinute { get; }

    long TicksPerSecond { get; }

    ITimeSpan MaxValue { get; }

    ITimeSpan MinValue { get; }

    ITimeSpan Zero { get; }


    /// <summary>
    /// Hidden from COM, so COM clients build values through the tick, component or From overloads
    /// instead.
    /// </summary>
    [ComVisibleAttribute(false)]
    ITimeSpan Construct(System.TimeSpan pTimeSpan);


    ITimeSpan Construct(long ticks);


    ITimeSpan Construct(
      int days, int hours, int minutes, int seconds, int milliseconds
    );

    ITimeSpan FromDays(double value);

    ITimeSpan FromHours(double value);

    ITimeSpan FromMilliseconds(double value);

    ITimeSpan FromMinutes(double value);

    ITimeSpan FromSeconds(double value);

    ITimeSpan FromTicks(long value);

    ITimeSpan Parse(string s);

    bool TryParse(string s, out ITimeSpan result);

  }
}

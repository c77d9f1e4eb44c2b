/*
 * Wraps a System.TimeSpan in a class implementing ITimeSpan. Each property forwards to the wrapped
 * value, and arithmetic returns a new wrapper, so the wrapped value is never changed after
 * construction. Comparison, equality and arithmetic read the other operand through its Internal
 * property.
 */
using System;
using System.Runtime.InteropServices;

namespace Common.Time
{
  /// <summary>Managed implementation of ITimeSpan</summary>
  [ComVisible(false)]
  class TimeSpan : ITimeSpan, IComparable
  {
    /// <summary>
    /// This is the only state, and only the constructors assign it.
    /// </summary>
    private System.TimeSpan mTimeSpan;
 
    /// <summary>Create a TimeSpan to veneer the inner object passed in; the clr type is immutable
    /// but the COM struct is mutable to support the default constructor</summary>
    public TimeSpan(System.TimeSpan pTimeSpan)
    {
      mTimeSpan = pTimeSpan;
    }

    /// <summary>
    /// Ticks are 100-nanosecond units, so 10,000,000 ticks is one second.
    /// </summary>
    public TimeSpan(long ticks)
    {
      mTimeSpan = new System.TimeSpan(ticks);
    }

    /// <summary>
    /// Components may exceed their usual ranges: (0, 25, 0, 0, 0) gives one day and one hour. A
    /// total outside the System.TimeSpan range throws ArgumentOutOfRangeException.
    /// </summary>
    public TimeSpan(int days, int hours, int minutes, int seconds, int milliseconds)
    {
      mTimeSpan = new System.TimeSpan(days, hours, minutes, seconds, milliseconds);
    }

    /// <summary>
    /// This is only the whole-day component: 36 hours gives Days 1 and Hours 12.
    /// </summary>
    public int Days
    {
      get
      {
        return mTimeSpan.Days;
      }
    }

    public int Hours
    {
      get
      {
        return mTimeSpan.Hours;
      }
    }

    public int Milliseconds
    {
      get
      {
        return mTimeSpan.Milliseconds;
      }
    }

		public int Minutes
    {
      get
      {
        return mTimeSpan.Minutes;
      }
    }

    public int Seconds
    {
      get
      {
        return mTimeSpan.Seconds;
      }
    }

    public long Ticks
    {
      get
      {
        return mTimeSpan.Ticks;
      }
    }

    /// <summary>
    /// The Total properties give the whole span as a fraction, so 36 hours gives TotalDays 1.5.
    /// </summary>
    public double TotalDays
    {
      get
      {
        return mTimeSpan.TotalDays;
      }
    }
  
		public double TotalHours
    {
      get
      {
        return mTimeSpan.TotalHours;
      }
    }

    public double TotalMilliseconds
    {
      get
      {
        return mTimeSpan.TotalMilliseconds;
      }
    }

    public double TotalMinutes
    {
      get
      {
        return mTimeSpan.TotalMinutes;
      }
    }

    public double TotalSeconds
    {
      get
      {
        return mTimeSpan.TotalSeconds;
      }
    }

    /// <summary>
    /// A sum outside the System.TimeSpan range throws OverflowException, as does a difference in
    /// Subtract.
    /// </summary>
    public ITimeSpan Add(ITimeSpan ts)
    {
      return new TimeSpan(this.Internal.Add(ts.Internal));
    }

    /// <summary>
    /// A null argument, or one that is not an ITimeSpan, makes the cast yield null, so reading
    /// Internal throws NullReferenceException.
    /// </summary>
    public int CompareTo(object value)
    {
	    return this.Internal.CompareTo((value as Common.Time.ITimeSpan).Internal);
    }

	public int CompareTo(ITimeSpan value)
	{
		return this.Internal.CompareTo(value.Internal);
	}

    /// <summary>
    /// Returns the absolute value, so -5 minutes gives 5 minutes. MinValue throws OverflowException
    /// because no positive span has its magnitude.
    /// </summary>
    public Common.Time.ITimeSpan Duration()
    {
      return new TimeSpan(this.Internal.Duration());
    }

	public bool Equals(Common.Time.ITimeSpan obj)
	{
		return this.Internal.Equals(obj.Internal);
	}

    /// <summary>
    /// Negating MinValue throws OverflowException for the same reason.
    /// </summary>
    public Common.Time.ITimeSpan Negate()
    {
      return new TimeSpan(this.Internal.Negate());
    }

    public Common.Time.ITimeSpan Subtract(Common.Time.ITimeSpan ts)
    {
      return new TimeSpan(this.Internal.Subtract(ts.Internal));
    }

    public System.TimeSpan Internal
    {
      get
      {
        return mTimeSpan;
      }
    }
  }
}

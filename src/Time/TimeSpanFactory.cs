/*
 * A COM-visible singleton factory that produces ITimeSpan wrappers around System.TimeSpan values.
 * It builds them from a given span, from ticks or day-to-millisecond components, from fractional
 * units, or by parsing text. It also forwards the System.TimeSpan ticks-per-unit constants. Shared
 * wrappers for the maximum, minimum and zero spans are created once in static fields and handed
 * out on every request.
 */
using System;
using System.Runtime.InteropServices;

namespace Common.Time
{
	/// <summary>Supports construction of TimeSpan objects from managed code</summary>
	/// <remarks>
	/// <para>Instances of System.TimeSpan are not visible to COM - this class allows a COM-visible
	/// path to construction of a COM-veneer version of TimeSpan, ::::::.Common.Time.TimeSpan.</para>
	/// </remarks>
	[Guid("DB566E3D-6839-41c4-A207-6A626F28F3E1")]
	[ClassInterface(ClassInterfaceType.None)]
	[ComDefaultInterface(typeof(ITimeSpanFactory))]
	[ComVisible(true)]
	public class TimeSpanFactory : ITimeSpanFactory
	{
		/// <summary>
		/// These wrappers are shared by all callers, which works because a wrapper's value is only
		/// set in its constructor.
		/// </summary>
		static private ITimeSpan sMaxValue = new Common.Time.TimeSpan(System.TimeSpan.MaxValue);
		static private ITimeSpan sMinValue = new Common.Time.TimeSpan(System.TimeSpan.MinValue);
		static private ITimeSpan sZeroValue = new Common.Time.TimeSpan(System.TimeSpan.Zero);
		/// <summary>
		/// The class still has an implicit public constructor, so other instances can exist. They
		/// return the same shared MaxValue, MinValue and Zero objects.
		/// </summary>
		static private TimeSpanFactory sInstance = new TimeSpanFactory();

		/// <summary>Obtains a reference to this class' singleton instance</summary>
		public static ITimeSpanFactory Instance
		{
			get
			{
				return sInstance;
			}
		}

		/// <summary>Construct a TimeSpan, supporting COM-visibility</summary>
		/// <param name="pTimeSpan">The managed System.TimeSpan object from which to construct the 
		/// new Common.Time.TimeSpan object</param>
		/// <returns>The new Common.Time.TimeSpan COM-visible instance</returns>
		public ITimeSpan Construct(System.TimeSpan pTimeSpan)
		{
			return new Common.Time.TimeSpan(pTimeSpan);
		}

		/// <summary>
		/// 864,000,000,000 ticks, which is 24 times TicksPerHour (36,000,000,000). A minute is
		/// 600,000,000 ticks, a second 10,000,000 and a millisecond 10,000.
		/// </summary>
		public long TicksPerDay
		{
			get
			{
				return System.TimeSpan.TicksPerDay;
			}
		}

		public long TicksPerHour
		{
			get
			{
				return System.TimeSpan.TicksPerHour;
			}
		}

		public long TicksPerMillisecond
		{
			get
			{
				return System.TimeSpan.TicksPerMillisecond;
			}
		}

		public long TicksPerMinute
		{
			get
			{
				return System.TimeSpan.TicksPerMinute;
			}
		}

		public long TicksPerSecond
		{
			get
			{
				return System.TimeSpan.TicksPerSecond;
			}
		}

		public ITimeSpan MaxValue
		{
			get
			{
				return sMaxValue;
			}
		}

		public ITimeSpan MinValue
		{
			get
			{
				return sMinValue;
			}
		}

		public ITimeSpan Zero
		{
			get
			{
				return sZeroValue;
			}
		}

		/// <summary>
		/// Ticks are used as given, with no range check, so any long value is accepted.
		/// </summary>
		public ITimeSpan Construct(long ticks)
		{
			return new Common.Time.TimeSpan(ticks);
		}

		public ITimeSpan Construct(int days, int hours, int minutes, int seconds, int milliseconds)
		{
			return new Common.Time.TimeSpan(days, hours, minutes, seconds, milliseconds);
		}

		/// <summary>
		/// The From methods take fractional units, so FromHours(1.5) gives 90 minutes. A value
		/// outside the System.TimeSpan range throws OverflowException, and NaN throws
		/// ArgumentException.
		/// </summary>
		public ITimeSpan FromDays(double value)
		{
			return new Common.Time.TimeSpan(System.TimeSpan.FromDays(value));
		}

		public ITimeSpan FromHours(double value)
		{
			return new Common.Time.TimeSpan(System.TimeSpan.FromHours(value));
		}

		public ITimeSpan FromMilliseconds(double value)
		{
			return new Common.Time.TimeSpan(System.TimeSpan.FromMilliseconds(value));
		}

		public ITimeSpan FromMinutes(double value)
		{
			return new Common.Time.TimeSpan(System.TimeSpan.FromMinutes(value));
		}

		public ITimeSpan FromSeconds(double value)
		{
			return new Common.Time.TimeSpan(System.TimeSpan.FromSeconds(value));
		}

		public ITimeSpan FromTicks(long value)
		{
			return new Common.Time.TimeSpan(System.TimeSpan.FromTicks(value));
		}

		/// <summary>
		/// "1.02:03:04" reads as 1 day, 2 hours, 3 minutes and 4 seconds. A null string throws
		/// ArgumentNullException, and bad text throws FormatException.
		/// </summary>
		public ITimeSpan Parse(string s)
		{
			return new Common.Time.TimeSpan(System.TimeSpan.Parse(s));
		}

		/// <summary>
		/// Bad input never throws here: result starts as null, so a failed parse, including a null
		/// s, returns false with result null.
		/// </summary>
		public bool TryParse(string s, out ITimeSpan result)
		{
			result = null;

			System.TimeSpan lTimeSpanResult;

			if (System.TimeSpan.TryParse(s, out lTimeSpanResult))
			{
				// A wrapper is created only when parsing succeeds.
				result = new Common.Time.TimeSpan(lTimeSpanResult);
				return true;
			}

			return false;
		}
	}
}

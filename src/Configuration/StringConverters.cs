/*
 * Wraps standard .NET string parsing behind IStringConverter<T> for int, bool, TimeSpan and enum
 * types, with one shared stateless instance of each for the getters to reuse. Bad text surfaces as
 * the parser's own exception, such as FormatException or OverflowException.
 */
using System;
using System.Configuration;

namespace Common.Configuration
{
  public class StringToIntConverter : IStringConverter<int>
  {

    #region IStringConverter<int> Members

    public int Convert(string pValue)
    {
      return System.Convert.ToInt32(pValue);
    }

    #endregion
  }

  public class StringToBoolConverter : IStringConverter<bool>
  {

    #region IStringConverter<bool> Members

    public bool Convert(string pValue)
    {
      // Accepts only "True" or "False" in any case, with surrounding white space allowed; "1" or
      // "yes" throw FormatException.
      return System.Convert.ToBoolean(pValue);
    }

    #endregion
  }

  public class StringToTimeSpanConverter : IStringConverter<TimeSpan> 
  {

    #region IStringConverter<TimeSpan> Members

    public TimeSpan Convert(string pValue)
    {
      // For example, "00:05:00" gives five minutes and "1.02:00:00" gives one day and two hours.
      return TimeSpan.Parse(pValue);
    }

    #endregion
  }

  public class StringToEnumConverter<T> : IStringConverter<T> 
    where T: struct
  {
    public StringToEnumConverter()
    {
      if (!typeof(T).IsEnum)
      {
        throw new ArgumentException("Parameter T must be of type Enum");
      }
    }

    #region IStringConverter<T> Members

    public T Convert(string pValue)
    {
      // Names are case-sensitive; a comma list such as "A, B" combines flag values, and a numeric
      // string is accepted as it is.
      return (T)Enum.Parse(typeof(T), pValue);
    }

    public static readonly StringToEnumConverter<T> Instance = new StringToEnumConverter<T>();

    #endregion
  }
  

  public static class StringConverters
  {
    public static readonly StringToIntConverter ToInt = new StringToIntConverter();
    public static readonly StringToBoolConverter ToBool = new StringToBoolConverter();
    public static readonly StringToTimeSpanConverter ToTimeSpan = new StringToTimeSpanConverter();
    
  }
}

/*
 * Reads named values from the application's appSettings section through ConfigurationManager and
 * turns them into strings, bools, ints, TimeSpans or enums with the shared converters. Every typed
 * getter ends in one of the two Get<T> overloads. With a default, the default is returned only
 * when the key is missing. Without a default, a missing key throws ArgumentException. A value that
 * is present but malformed fails inside the converter in both cases.
 */
using System;
using System.Configuration;
using System.Text;
using System.Runtime.InteropServices;

namespace Common.Configuration
{
  /// <summary>
  /// With ClassInterfaceType.None, COM clients reach the object only through
  /// IAppSettingsConfigurationMgr, and the Guid gives the class a fixed class id.
  /// </summary>
  [ComDefaultInterface(typeof(IAppSettingsConfigurationMgr))]
  [ComVisible(true)]
  [ClassInterface(ClassInterfaceType.None)]
  [Guid("63E9034F-35DD-4e84-90A7-593EC6231A85")]
  public class AppSettingsConfigurationMgr : IAppSettingsConfigurationMgr
  {
    
    #region IConfigurationMgr Members

    public string Get(string pItemName)
    {
      return InternalGetString(pItemName);
    }

    public bool GetBool(string pItemName)
    {
      return Get<bool>(pItemName, StringConverters.ToBool);
    }

    public bool GetBool(string pItemName, bool pDefaultValue)
    {
      return Get<bool>(pItemName, StringConverters.ToBool, pDefaultValue);
    }

    public int GetInt(string pItemName)
    {
      return Get<int>(pItemName, StringConverters.ToInt);
    }

    public int GetInt(string pItemName, int pDefaultValue)
    {
      return Get<int>(pItemName, StringConverters.ToInt, pDefaultValue);
    }

    public TimeSpan GetTimeSpan(string pItemName, TimeSpan pDefaultValue)
    {
      return Get<TimeSpan>(pItemName, StringConverters.ToTimeSpan, pDefaultValue);
    }

    public TimeSpan GetTimeSpan(string pItemName)
    {
      return Get<TimeSpan>(pItemName, StringConverters.ToTimeSpan);
    }

    public string GetString(string pItemName, string pDefaultValue)
    {
      string item = InternalGetString(pItemName);
      // Only a missing key (null) falls back to the default; an empty value is returned as the
      // empty string.
      if (item != null) { return item; }
      return pDefaultValue;
    }

    public T GetEnum<T>(string pItemName, T pDefaultValue) where T: struct
    {
      // For a struct that is not an enum, the static Instance fails to initialize, so the call
      // throws TypeInitializationException wrapping the constructor's ArgumentException.
      return Get<T>(pItemName, StringToEnumConverter<T>.Instance, pDefaultValue);
    }

    public T GetEnum<T>(string pItemName) where T : struct
    {
      return Get<T>(pItemName, StringToEnumConverter<T>.Instance);
    }

    public void RefreshSection(string pSectionName)
    {
      // Makes the next read of that section reload it from the configuration file, e.g.
      // "appSettings" after the file has changed.
      System.Configuration.ConfigurationManager.RefreshSection(pSectionName);
    }

    #endregion

    protected string InternalGetString(string pItemName)
    {
      // NameValueCollection.Get returns null for a key that is not present, and every getter tests
      // for that null.
      return System.Configuration.ConfigurationManager.AppSettings.Get(pItemName);
    }

    public T Get<T>(string pItemName, IStringConverter<T> pConverter, T pDefault)
    {
      string item = InternalGetString(pItemName);
      if (item != null) { return pConverter.Convert(item); }
      return pDefault;
    }

    public T Get<T>(string pItemName, IStringConverter<T> pConverter)
    {
      string item = InternalGetString(pItemName);
      if (item != null) { return pConverter.Convert(item); }
      // Reached only for a missing key; a present value that fails to convert throws from the
      // converter instead.
      throw new ArgumentException(string.Format("Could not Find Configuration Item {0}", pItemName), "pItemName");
    }

  }
}

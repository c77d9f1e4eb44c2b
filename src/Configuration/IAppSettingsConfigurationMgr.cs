using System;
using System.Configuration;
using System.Runtime.InteropServices;



namespace Common.Configuration
{
  /// <summary>
  /// Fixed Guid, because COM clients bind to this interface by identity.
  /// </summary>
  [Guid("E3ABEACF-C48A-45b8-83AB-91B9BBF7F50B")]  
  [ComVisible(true)]
  public interface IAppSettingsConfigurationMgr
  {
    string Get(string pItemName);
    bool GetBool(string pItemName);
    /// <summary>
    /// The overloads with a default value let callers supply a value for a missing setting.
    /// </summary>
    bool GetBool(string pItemName, bool pDefaultValue);
    int GetInt(string pItemName);
    int GetInt(string pItemName, int pDefaultValue);

    /// <summary>
    /// Reloads the named section, so later reads see edits made while the process runs.
    /// </summary>
    void RefreshSection(string pSectionName);
  }
}

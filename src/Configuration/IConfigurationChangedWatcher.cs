/*
 * Declares a callback that receives the name of a changed configuration section.
 */
namespace Common.Configuration
{
  public interface IConfigurationChangedWatcher
  {
    void onChanged(string pSectionName);
  }
}

/*
 * Lists service recovery actions as fixed integers: none, restart, reboot, or running a command.
 */
using System.Configuration.Install;
using System.Runtime.Remoting;
using System.ServiceProcess;
using System.Windows.Forms;
using System.Security.Cryptography;

namespace Lormedex.ServiceUtils
{
  #region Enumerations and Structs
  public enum RecoverAction
  {
    None = 0,
    Restart = 1,
    Reboot = 2,
    RunCommand = 3
  }
  #endregion
}

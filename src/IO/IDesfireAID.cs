using System;
using System.Runtime.InteropServices;


namespace Common.IO
{
  /// <summary>
  /// This class represents one application on the Desfire smart card.  1 or more FIDs are
  /// retrieved off that application.
  /// </summary>
  [Guid("5569937F-DE24-40B6-A03D-E92B83D7FF79")]
  [ComVisible(true)]
  public interface IDesfireAID{
    /// <summary>
    /// The files read from this application.
    /// </summary>
    IDesfireFID[] DesfireFIDs  { get; set; }
    /// <summary>
    /// Whether writing is allowed, as granted through WritePermission.
    /// </summary>
    bool Permission { get;  set; }
    /// <summary>
    /// Marks the application as changed since it was read.
    /// </summary>
    bool Modified { get; set; }
    int No { get; set; }
    /// <summary>
    /// File size used for this application, the same figure GetFileSize reports.
    /// </summary>
    int FileSize { get; set; }
  }
}

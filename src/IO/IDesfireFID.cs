using System;
using System.Runtime.InteropServices;


namespace Common.IO
{
  /// <summary>
  /// This class represents one block (FID) of data on a Desfire smart card.
  /// Each FID can be treated similar to a file on the Desfire card.
  /// </summary>
  [Guid("5569937F-DE24-40B6-A03D-E92B83D7FF7A")]
  [ComVisible(true)]
  public interface IDesfireFID{
    /// <summary>
    /// Raw file bytes; No is the file number inside its application.
    /// </summary>
    byte [] Data { get; set; }
    int No { get; set; }
  }
}

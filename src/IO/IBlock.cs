/*
 * A COM-visible contract for one numbered card block holding a settable byte array.
 */
using System;
using System.Runtime.InteropServices;


namespace Common.IO
{
  [Guid("E94D3824-583A-4dd1-BD16-685123A08446")]
  [ComVisible (true)]
  public interface IBlock
  {
    byte[] Data { get; set; }
    int No { get; set; }
  }
}

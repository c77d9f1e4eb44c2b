/*
 * A COM-visible enum of two Mifare card sizes: 1K and 4K.
 */
using System;
using System.Runtime.InteropServices;


namespace Common.IO
{
  [ComVisible(true)]
  [Guid("9B5A4D28-03D7-402e-97CC-502AEF4451AD")]
  public enum MifareCardType { 
    Mifare1KCard, 
    Mifare4KCard
  }
}

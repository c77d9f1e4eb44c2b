/*
 * A COM-visible enum listing three Desfire card sizes: 2K, 4K and 8K.
 */
using System;
using System.Runtime.InteropServices;


namespace Common.IO
{
  [Guid("5569937F-DE24-40B6-A03D-E92B83D7FF7C")]
  [ComVisible(true)]
  public enum DesfireCardType{ 
    Desfire2KCard,
    Desfire4KCard,
    Desfire8KCard
  }
}

/*
 * A COM-visible numbered card sector with its blocks, a permission flag and a modified flag.
 */
using System;
using System.Runtime.InteropServices;


namespace Common.IO
{
  [ComVisible(true)]
  [Guid("A790B796-EF59-4cbd-96A7-4138C00569B2")]
  public interface ISector{  
    IBlock[] Blocks { get; set; }
    bool Permission { get;  set; }
    bool Modified { get; set; }
    int No { get; set; }
  }
}

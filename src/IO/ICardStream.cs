using System;
using System.Runtime.InteropServices;


namespace Common.IO
{
  /// <summary>
  /// A smart card's contents seen as a stream; the Desfire and Mifare streams extend it.
  /// </summary>
  [ComVisible(true)]
  [Guid("50F3B7AE-E563-4714-920E-138C06CAC7E0")]
  public interface ICardStream
  {
  }
}

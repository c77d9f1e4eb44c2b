/*
 * Converts a byte array into a value of type T.
 */
using System;



namespace Common.Utility
{
  public interface IByteArrayConverter<T>
  {
    T Convert(byte[] pBytes);
  }
}

using System.Collections.Generic;

namespace Common.Collections.Generic
{
  /// <summary>
  /// A read-only view of a dictionary: it follows the dictionary's changes and refuses its own.
  /// </summary>
  public class ReadOnlyDictionary<TKey, TValue> : System.Collections.ObjectModel.ReadOnlyDictionary<TKey, TValue>
  {
    public ReadOnlyDictionary(IDictionary<TKey, TValue> pDictionary)
      : base(pDictionary)
    {
    }
  }
}

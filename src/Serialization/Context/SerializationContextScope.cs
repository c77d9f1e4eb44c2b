using System;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace Common.Serialization.Context
{
  /// <summary>
  /// Makes itself the current thread's serialization context until disposed; a nested scope puts
  /// the outer one back when disposed.
  /// </summary>
  public class SerializationContextScope : ISerializationContext, IDisposable
  {
    [ThreadStatic]
    private static SerializationContextScope sCurrent;

    private SerializationContextScope mOuterScope;
    private SerializationState mState;
    private Dictionary<object, object> mData = new Dictionary<object, object>();
    /// <summary>
    /// Finalizers by key, kept in the order they were added.
    /// </summary>
    private OrderedDictionary mExitFinalizers = new OrderedDictionary();
    private bool mDisposed;

    public SerializationContextScope(SerializationState pState)
    {
      mState = pState;
      mOuterScope = sCurrent;
      sCurrent = this;
    }

    /// <summary>
    /// The innermost open scope on this thread, or null outside any scope.
    /// </summary>
    public static ISerializationContext Current
    {
      get { return sCurrent; }
    }

    public SerializationState State
    {
      get { return mState; }
    }

    public void SetData<T>(object pKey, T pData)
    {
      mData[pKey] = pData;
    }

    /// <summary>
    /// Gives default(T) when nothing was set under the key.
    /// </summary>
    public T GetData<T>(object pKey)
    {
      object data;
      if (mData.TryGetValue(pKey, out data))
      {
        return (T)data;
      }
      return default(T);
    }

    public void AddExitFinalizer(object pKey, ExitContextScopeFinalizer pFinalizerDelegate)
    {
      mExitFinalizers[pKey] = pFinalizerDelegate;
    }

    public bool RemoveExitFinalizer(object pKey)
    {
      if (!mExitFinalizers.Contains(pKey))
      {
        return false;
      }
      mExitFinalizers.Remove(pKey);
      return true;
    }

    /// <summary>
    /// Runs the exit finalizers in the order they were added, with this scope still current, then
    /// puts the outer scope back.
    /// </summary>
    public void Dispose()
    {
      if (mDisposed)
      {
        return;
      }
      mDisposed = true;

      try
      {
        foreach (ExitContextScopeFinalizer finalizer in mExitFinalizers.Values)
        {
          finalizer();
        }
      }
      finally
      {
        sCurrent = mOuterScope;
      }
    }
  }
}

/*
 * Holds serialization context: State tells whether serializing or deserializing is under way,
 * typed data is stored and fetched by key, and finalizer delegates for the scope's exit are added
 * or removed by key, with removal returning a flag.
 */
namespace Common.Serialization.Context
{
  public delegate void ExitContextScopeFinalizer();

  public enum SerializationState
  {
    eNone,
    eSerializing,
    eDeserializing
  }

  public interface ISerializationContext
  {
    SerializationState State { get; }


    void SetData<T>(object pKey, T pData);
    T GetData<T>(object pKey);


    void AddExitFinalizer(object pKey, ExitContextScopeFinalizer pFinalizerDelegate);
    bool RemoveExitFinalizer(object pKey);
  }
}

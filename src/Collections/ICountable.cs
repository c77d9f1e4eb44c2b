/*
 * Declares a single read-only integer Count for types that report a size.
 */
namespace Common.Collections
{
  public interface ICountable
  {
    int Count { get; }
  }
}

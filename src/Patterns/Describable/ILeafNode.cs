/*
 * A description tree node whose topic carries an untyped data payload.
 */
namespace Common.Patterns.Describable
{
  public interface ILeafNode : INode
  {
    object Data { get; }
  }
}

/*
 * The base node of a description tree, identified by a topic string.
 */
namespace Common.Patterns.Describable
{
  public interface INode
  {
    string Topic { get; }
  }
}

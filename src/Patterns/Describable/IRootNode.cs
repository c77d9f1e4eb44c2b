/*
 * A description tree node whose topic heads a list of child nodes.
 */
using System.Collections.Generic;



namespace Common.Patterns.Describable
{
  public interface IRootNode : INode
  {
    List<INode> Branches { get; }
  }
}

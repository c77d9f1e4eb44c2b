/*
 * Visitor contracts: a generic per-call visit, or a visit fixed to type T.
 */
namespace Common.Patterns.Visitor
{
  public interface IVisitor
  {
    void Visit<T>(T pObj);
  }

  public interface IVisitor<T> : IVisitor
  {
    void Visit(T pObj);
  }
}

/*
 * Accepts a visitor through a base-level entry point, parameterized by T.
 */
namespace Common.Patterns.Visitor
{
  public interface IBaseVisitable<T>
  {
    void BaseAccept(IVisitor pVisitor);
  }
}

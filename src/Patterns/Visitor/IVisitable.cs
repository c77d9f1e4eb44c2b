/*
 * Accept contracts for any IVisitor, or for one specific visitor class.
 */
namespace Common.Patterns.Visitor
{
  public interface IVisitable
  {
    void Accept(IVisitor pVisitor);
  }

  public interface IVisitable<VISITOR_T> where VISITOR_T : class, IVisitor
  {
    void Accept(VISITOR_T pVisitor);
  }
}

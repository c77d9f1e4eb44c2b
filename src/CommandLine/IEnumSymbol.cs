/*
 * Declares an enum symbol with its text, description and value, boxed or typed.
 */
namespace Common.CommandLine
{
  public interface IEnumSymbol
  {
    string Symbol { get; }
    string Description { get; }


    object ValueObj { get; }
  }

  public interface IEnumSymbol<T> : IEnumSymbol
  {
    T Value { get; }
  }
}

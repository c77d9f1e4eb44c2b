/*
 * Delegates that fetch a page from a token and count the items for a token.
 */
namespace Common.Patterns.Paging
{
  public delegate PageResult<TItem, TToken> PageFunc<TItem, TToken>(
    TToken pNextToken, int pCount
  );

  public delegate int CountFunc<TToken>(TToken pToken);
}

/*
 * Writes topic-keyed values, either generic per call or fixed to type T.
 */
namespace Common.Patterns.Describable
{
  public interface IDescriptionWriter
  {
    void Write<T>(string pTopic, T pValue);
  }

  public interface IDescriptionWriter<T> : IDescriptionWriter
  {
    void Write(string pTopic, T pValue);
  }
}

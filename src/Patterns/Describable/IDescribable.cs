/*
 * Lets an object describe itself by writing entries to a description writer.
 */
namespace Common.Patterns.Describable
{
  public interface IDescribable
  {
    void Describe(IDescriptionWriter pWriter);
  }
}

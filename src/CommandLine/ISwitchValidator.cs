/*
 * Declares untyped and typed validators and the switch values they check, each value linked to its
 * owning switch.
 */
namespace Common.CommandLine
{
  public interface ISwitchValidator
  {
    void Validate(ISwitchValue pValue);
  }

  public interface ISwitchValidator<T>
  {
    void Validate(ISwitchValue<T> pValue);
  }

  public interface ISwitchValue
  {
    object ValueObj { get; }
    ISwitch Switch { get; }
  }

  public interface ISwitchValue<T> : ISwitchValue
  {
    T Value { get; }
  }
}

/*
 * Defines the command-line switch contracts: a switch is required or optional, has aliases and a
 * value type, parses text into an ISwitchValue, creates a default and validates values, and
 * describes itself through IDescribable.
 */
using System;
using System.Collections.Generic;
using Common.Patterns.Describable;



namespace Common.CommandLine
{
  public enum SwitchUsage
  {
    Required,
    Optional
  }

  public enum SwitchDescriptionTopic
  {
    Name,
    General,
    Usage,
    DefaultValue,
    Validation,
    Alias,
    Switch
  }

  

  public interface ISwitch : IDescribable
  {
    string Name { get; }
    SwitchUsage Usage { get; }

    
    System.Type SwitchValueType { get; }


    IList<string> Aliases { get; }


    ISwitchValue Parse(string pValue);

    ISwitchValue CreateDefault();

    void Validate(ISwitchValue pValue);
  }

  /// <summary>
  /// A switch whose values are of type T.
  /// </summary>
  public interface ISwitch<T> : ISwitch
  {
  }
}

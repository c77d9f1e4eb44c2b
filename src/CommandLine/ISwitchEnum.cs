/*
 * Narrows a switch to one whose values come from an enum type.
 */
using System;
using Common.Patterns.Describable;



namespace Common.CommandLine
{
  public interface ISwitchEnum : ISwitch, IDescribable
  {
    System.Type EnumType { get; }
  }
}

/*
 * Parses the switch text with int.Parse, so a non-numeric or out-of-range value throws rather than
 * falling back to the default.
 */
namespace Common.CommandLine
{
	/// <summary>
	/// Switch that Holds a Integer
	/// </summary>
	public class SwitchInt : SwitchBase<int>
	{
		public SwitchInt(string pName, SwitchUsage pUsage, int pDefaultValue, string pDescription, System.Collections.Generic.IList<string> pAliases) : base(pName, pUsage, pDefaultValue, pDescription, pAliases) { }

		public override ISwitchValue Parse(string pValue)
		{
			return new SwitchValue<int>(this, int.Parse(pValue));
		}
	}
}

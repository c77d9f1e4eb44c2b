/*
 * Takes any text unchanged as the value, so parsing never fails, and an empty argument stays an
 * empty string.
 */
namespace Common.CommandLine
{
	public class SwitchString : SwitchBase<string>
	{
		public SwitchString(string pName, SwitchUsage pUsage, string pDefaultValue, string pDescription, System.Collections.Generic.IList<string> pAliases) : base(pName, pUsage, pDefaultValue, pDescription, pAliases) { }

		public override ISwitchValue Parse(string pValue)
		{
			return new SwitchValue<string>(this, pValue);
		}
	}
}

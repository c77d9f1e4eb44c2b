using System;

namespace Common.CommandLine
{
	/// <summary>
	/// Switch representing a Bool
	/// </summary>
	public class SwitchBool : SwitchBase<Boolean>
	{
		public SwitchBool(string pName, SwitchUsage pUsage, bool pDefaultValue, string pDescription, System.Collections.Generic.IList<string> pAliases) : base(pName, pUsage, pDefaultValue, pDescription, pAliases) { }

		/// <summary>
		/// Convert a string into a bool. + indicates true, - indicates false, 1 indicates true, 
		/// 0 indicates false.
		/// </summary>
		/// <param name="pValue">The Value</param>
		/// <returns>The conversion of the string into a SwitchValue.</returns>
		public override ISwitchValue Parse(string pValue)
		{
			bool val = false;
			// Any case-insensitive prefix of "True" counts as true, so "t" and "TR" do. Since the
			// true test runs first, an empty string also gives true, and null throws.
			if (pValue == "+" || pValue == "1" || Boolean.TrueString.StartsWith(pValue, true, null))
			{
				val = true;
			}
			else if (pValue == "-" || pValue == "0" || Boolean.FalseString.StartsWith(pValue, true, null))
			{
				val = false;
			}
			else
			{
				throw new FormatException(string.Format("Don't know how to convert {0} into a Bool. Valid values [+,-,1,0,true,false]", pValue));
			}
			return new SwitchValue<bool>(this, val);
		}
	}

}

/*
 * Parses a switch value as one of a fixed list of enum symbols, accepting a full symbol name or
 * any unambiguous leading part of one, ignoring case. The constructor rejects a non-enum T and a
 * null symbol list, Parse scans that list to pick one symbol, and Describe adds each allowed
 * symbol to the base description.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Common.CommandLine
{
	/// <summary>
	/// Switch Value that takes an Enum, requiring one of a set of defined Enum Symbols.
	/// 
	/// </summary>
	/// <typeparam name="T"></typeparam>
	public class SwitchEnum<T> : SwitchBase<T>
	{
		public SwitchEnum(string pName, SwitchUsage pUsage, T pDefaultValue, string pDescription, System.Collections.Generic.IList<string> pAliases, IList<EnumSymbol<T>> pSymbols)
			: base(pName, pUsage, pDefaultValue, pDescription, pAliases) { 
			if (!typeof(T).IsEnum)
			{
				throw new ArgumentException(string.Format("Expecting a Generic Parameter of Type Enum not {0}", typeof(T)));
			}
			if (pSymbols == null)
			{
				throw new ArgumentNullException("pSymbols");
			}
			mSymbols = pSymbols;
		}

		/// <summary>
		/// Case-insensitive prefixes are collected during the scan. For example, with symbols Red,
		/// Reddish and Blue, "b" gives Blue, "re" throws as ambiguous, and "red" returns Red at
		/// once. An empty value is a prefix of every symbol.
		/// </summary>
		public override ISwitchValue Parse(string value)
		{
			List<EnumSymbol<T>> matchingSymbols = new List<EnumSymbol<T>>();
			foreach (EnumSymbol<T> symbol in mSymbols)
			{
				// The full name of a symbol picks it even when other symbols start with it.
				if (string.Equals(symbol.Symbol, value, StringComparison.InvariantCultureIgnoreCase))
				{
					return new SwitchValue<T>(this, symbol.Value);
				}
				if (symbol.Symbol.StartsWith(value, true, CultureInfo.InvariantCulture))
				{
					matchingSymbols.Add(symbol);
				}

			}
			if (matchingSymbols.Count < 1)
			{
				throw new System.ApplicationException(string.Format("Unknown Symbol:{0} for Switch:{1}", value, Name));
			}
			else if (matchingSymbols.Count > 1)
			{
				throw new System.ApplicationException(string.Format("Ambigious Symbol:{0} for Switch:{1}, Matching Symbols: {2}", value, Name, string.Join(",",matchingSymbols.ConvertAll<string>(delegate(EnumSymbol<T> pItem) { return pItem.Symbol; }).ToArray())));
			}
			return new SwitchValue<T>(this, matchingSymbols[0].Value);
		}
		public override void Describe(Common.Patterns.Describable.IDescriptionWriter pWriter)
		{
			base.Describe(pWriter);
			foreach (EnumSymbol<T> symbol in mSymbols)
			{
				pWriter.Write(SwitchDescriptionTopic.Validation.ToString(), symbol as IEnumSymbol);
				// The default is written again here as its symbol, in addition to the plain value
				// that base.Describe already wrote.
				if (symbol.Value.Equals(DefaultValue))
				{
					pWriter.Write(SwitchDescriptionTopic.DefaultValue.ToString(), symbol as IEnumSymbol);
				}
			}
		}

		private IList<EnumSymbol<T>> mSymbols;
	}
}

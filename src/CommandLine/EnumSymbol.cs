using System;

namespace Common.CommandLine
{
	/// <summary>
	/// One of the defined Enum Symbols of a SwitchEnum: the symbol text, its value and a description.
	/// 
	/// </summary>
	/// <typeparam name="T"></typeparam>
	public class EnumSymbol<T> : IEnumSymbol<T>
	{
		public EnumSymbol(string pSymbol, T pValue, string pDescription)
		{
			mSymbol = pSymbol;
			mValue = pValue;
			mDescription = pDescription;
		}
		/// <summary>
		/// With this overload the symbol is the value's ToString text, so an enum member uses its
		/// own name.
		/// </summary>
		public EnumSymbol(T pValue, string pDescription)
			: this(pValue.ToString(), pValue, pDescription)
		{

		}
		public EnumSymbol(T pValue)
			: this(pValue, string.Empty)
		{

		}

		public string Symbol
		{
			get { return mSymbol; }
		}

		public string Description
		{
			get { return mDescription; }
		}

		public T Value
		{
			get { return mValue; }
		}
		public object ValueObj
		{
			get { return Value; }
		}
		/// <summary>
		/// For example, a symbol "Fast" with description "quick" prints as "Fast - quick"; when
		/// there is no description it prints "Fast - ".
		/// </summary>
		public override string ToString()
		{
			return Symbol + " - " + Description;
		}
		private string mSymbol;
		private string mDescription;
		private T mValue;
	}
}

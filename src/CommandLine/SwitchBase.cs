using System;
using System.Collections;
using System.Collections.Generic;
using Common.Patterns.Describable;

namespace Common.CommandLine
{
	/// <summary>
	/// Base class that represents a Command Line Switch and its respective value.
	/// </summary>
	public abstract class SwitchBase<T> : ISwitch<T>
	{
		/// <summary>
		/// Constructs a Switch
		/// </summary>
		/// <param name="pName">Name of the switch (e.g. the text that must follow the switch identifier)</param>
		/// <param name="pUsage">Required or Optional</param>
		/// <param name="pDefaultValue">The Default Value to use if no value is given</param>
		/// <param name="pDescription">The Description of the Switch</param>
		/// <param name="pAliases">A list of other strings that are equivalent to the name. 
		/// Useful for mnemonic variations on the name. e.g. a switch for printer might have the alias of
		/// 'lpt' (as in 'ls'). </param>
		protected SwitchBase(string pName, SwitchUsage pUsage, T pDefaultValue, string pDescription, IList<string> pAliases)
		{
			mName = pName;
			mUsage = pUsage;
			mDefaultValue = pDefaultValue;
			mDescription = pDescription;
			// When null aliases are passed, the empty list from the field initializer is kept.
			if (pAliases != null)
			{
				mAliases = pAliases;
			}
		}

		/// <summary>
		/// The Switch in String Form.
		/// </summary>
		public string Name
		{
			get { return mName; }
		}

		/// <summary>
		/// Optional or Required
		/// </summary>
		public SwitchUsage Usage
		{
			get { return mUsage; }
		}

		/// <summary>
		/// Parse the value, return an ISwitchValue around the appropriate type of value.
		/// Throw exception if can't parse the value.
		/// </summary>
		public abstract ISwitchValue Parse(string value);

		private IList<string> mAliases = new List<string>();

		/// <summary>
		/// the Type of the value that this switch holds as determined by the Generic Parameter.
		/// </summary>
		public Type SwitchValueType
		{
			get { return typeof(T); }
		}

		/// <summary>
		/// An aide-memoire that explains the use of this switch.
		/// </summary>
		public string Description
		{
			get { return mDescription; }
		}

		/// <summary>
		/// Any equivalents to the name of the switch, e.g. a switch for printer, lpt.
		/// 'lpt' would be an Alias.
		/// </summary>
		public IList<string> Aliases
		{
			get { return mAliases; }
		}

		/// <summary>
		/// If the switch is not present, should we default to this value.
		/// </summary>
		public T DefaultValue
		{
			get { return mDefaultValue; }
		}

		/// <summary>
		/// Each call builds a new value that wraps the current default.
		/// </summary>
		public virtual ISwitchValue CreateDefault()
		{
			return new SwitchValue<T>(this, DefaultValue);
		}
		public void Validate(ISwitchValue pValue)
		{
		}
		/// <summary>
		/// Entries are written in a fixed order: name, description, usage, the aliases, then
		/// validation and the default.
		/// </summary>
		public virtual void Describe(IDescriptionWriter pWriter)
		{
			pWriter.Write(SwitchDescriptionTopic.Name.ToString(), Name);
			pWriter.Write(SwitchDescriptionTopic.General.ToString(), Description);
			pWriter.Write(SwitchDescriptionTopic.Usage.ToString(), Usage);
			foreach (string alias in Aliases)
			{
				pWriter.Write(SwitchDescriptionTopic.Alias.ToString(), alias);
			}
			DescribeValidation(pWriter);
			DescribeDefaultValue(pWriter);
		}

		protected virtual void DescribeValidation(IDescriptionWriter pWriter)
		{
		}
		/// <summary>
		/// Writes the default even when it is null; subclasses may override this to change how the
		/// default is described.
		/// </summary>
		protected virtual void DescribeDefaultValue(IDescriptionWriter pWriter)
		{
			pWriter.Write(SwitchDescriptionTopic.DefaultValue.ToString(), mDefaultValue);
		}

		private string mName;
		private string mDescription;
		private T mDefaultValue;
		private SwitchUsage mUsage;
	}
}

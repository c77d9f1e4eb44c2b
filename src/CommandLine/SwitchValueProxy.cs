/*
 * Stands in for a switch value by keeping only the registrar and the switch name, so nothing is
 * read until a property is used.
 */
using System;

namespace Common.CommandLine
{
	/// <summary>
	/// A Proxy for a Switch, whose value can be changed.
	/// </summary>
	internal class SwitchValueProxy<T> : ISwitchValue<T>
	{
		public SwitchValueProxy(CommandLineSwitchRegistrar pRegistrar, string pSwitch) 
		{
			if (pRegistrar == null)
			{
				throw new ArgumentNullException("pRegistrar"); 
			}
			mRegistrar = pRegistrar;
			if (pSwitch == null)
			{
				throw new ArgumentNullException("pSwitch");
			}
			mSwitch = pSwitch;

		}

		public SwitchValueProxy(CommandLineSwitchRegistrar pRegistrar, ISwitch pSwitch)
			: this(pRegistrar, pSwitch.Name)
		{
		}

		/// <summary>
		/// Looked up afresh on every access, so later changes to the registrar's values show
		/// through. A stored value of another type gives null here.
		/// </summary>
		protected ISwitchValue<T> RealSwitchValue
		{
			get
			{
				return mRegistrar.Values[mSwitch] as ISwitchValue<T>;
			}
		}

		public T Value
		{
			get { return RealSwitchValue.Value; }
		}
		public object ValueObj
		{
			get { return RealSwitchValue.ValueObj; }
		}
		public ISwitch Switch
		{
			get { return RealSwitchValue.Switch; }
		}

		private CommandLineSwitchRegistrar mRegistrar;
		private string mSwitch;
	}
}

/*
 * Pairs a parsed or default value with the switch that produced it, and neither can change after
 * construction.
 */
namespace Common.CommandLine
{
	public class SwitchValue<T> : ISwitchValue<T>
	{
		public SwitchValue(ISwitch pSwitch, T pValue)
		{
			mSwitch = pSwitch;
			mValue = pValue;
		}

		public T Value
		{
			get { return mValue; }
		}
		public object ValueObj
		{
			get { return Value; }
		}

		public ISwitch Switch 
		{
			 get { return mSwitch; }
		}
		private ISwitch mSwitch;
		private T mValue;
	}
}

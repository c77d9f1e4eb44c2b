namespace Common.Utility.GenericHelpers
{
    /// <summary>
    /// VB.Net generic class helper
    /// </summary>
    public abstract class Bool
    {
        /// <summary>
        /// Lets a type argument carry a bool value, for code that selects behaviour by generic
        /// parameter.
        /// </summary>
        public abstract bool Value { get; }
    }
    /// <summary>
    /// VB.Net generic class helper
    /// </summary>
    public sealed class True : Bool
    {
        public override bool Value
        {
            get { return true; }
        }
    }
    /// <summary>
    /// VB.Net generic class helper
    /// </summary>
    public sealed class False : Bool
    {
        public override bool Value
        {
            get { return false; }
        }
    }
}

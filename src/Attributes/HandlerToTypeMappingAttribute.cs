namespace Common.Attributes
{
    using System;

    /// <summary>
    /// Maps a handler type to the type that it handles.
    /// </summary>
    [AttributeUsage(System.AttributeTargets.Assembly, AllowMultiple = true, Inherited = false)]
    public class HandlerToTypeMappingAttribute : HandlerToTypeMappingBaseAttribute
    {
        /// <summary>
        /// Allows applying the attribute with named HandlerType and MappedType arguments.
        /// </summary>
        public HandlerToTypeMappingAttribute() { }

        public HandlerToTypeMappingAttribute(System.Type pHandlerType, System.Type pMappedType)
            : base(pHandlerType, pMappedType)
        {
        }
    }
}

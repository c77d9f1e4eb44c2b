namespace Common.Attributes
{
    using System;

    /// <summary>
    /// Created with the <seealso cref="HandlerToTypeMappingAttribute"/> derived attribute
    /// in an assembly will allow to lookup a handler object with
    /// an object that it handles, everything is generic (will not depend
    /// on the specific here.. we'll just simply pass in object) and
    /// use reflection to construct the handler with the type that it 
    /// handles... (this is ultimately resolved at runtime).
    /// </summary>
    [AttributeUsage(System.AttributeTargets.Assembly, AllowMultiple = true, Inherited = false)]
    public abstract class HandlerToTypeMappingBaseAttribute : System.Attribute
    {
        /// <summary>
        /// Filled by the positional constructor or by named arguments through the setters below.
        /// </summary>
        private System.Type mHandlerType;
        private System.Type mMappedType;

        /// <summary>
        /// Parameterless constructor for inheritors
        /// </summary>
        public HandlerToTypeMappingBaseAttribute() { }

        /// <summary>
        /// Constructor with the two types to map.
        /// </summary>
        /// <param name="pHandlerType">The Type that handles the message</param>
        /// <param name="pMappedType">The Type that represents the message</param>
        public HandlerToTypeMappingBaseAttribute(System.Type pHandlerType, System.Type pMappedType)
        {
            mHandlerType = pHandlerType;
            mMappedType = pMappedType;
        }

        /// <summary>
        /// The setters allow the named-argument form used with the parameterless constructor.
        /// </summary>
        public System.Type HandlerType
        {
            get
            {
                return mHandlerType;
            }
            set
            {
                mHandlerType = value;
            }
        }

        public System.Type MappedType
        {
            get
            {
                return mMappedType;
            }
            set
            {
                mMappedType = value;
            }
        }
    }
}

/*
 * Marks a class with the name it is registered under as a service provider. The registry uses Name
 * as the map key, so it must be non-null and unique. With Inherited = false, subclasses do not
 * carry their base class's name.
 */
using System;

namespace Common.Attributes
{
    /// Attribute to flag a class as providing a certain service
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public class ServiceProviderAttribute : Attribute
    {
        /// Constructs an instance using the name parameter
        /// the service provider name
        public ServiceProviderAttribute(String pName)
        {
            mName = pName;
        }

        public String Name
        {
            get { return mName; }
            set { mName = value; }
        }

        private String mName;
    }
}

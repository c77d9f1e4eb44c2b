/*
 * An exception type derived from ApplicationException with the four standard constructors. The
 * protected SerializationInfo constructor lets the runtime rebuild instances when they are
 * deserialized.
 */
using System;
using System.Runtime.Serialization;

namespace Common.ServiceProvider
{
    public class ServiceProviderRegistryException : ApplicationException
    {
        public ServiceProviderRegistryException() : base() { }

        public ServiceProviderRegistryException(string message) : base(message) { }

        protected ServiceProviderRegistryException(SerializationInfo info, StreamingContext context) : base(info, context) { }

        public ServiceProviderRegistryException(string message, Exception innerException) : base(message, innerException) { }
    }

}

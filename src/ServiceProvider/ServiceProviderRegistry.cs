namespace Common.ServiceProvider
{
    public class ServiceProviderRegistry : ServiceProviderRegistryImpl
    {
        /// <summary>
        /// The single instance is created when the type is first touched, so every caller of
        /// GetInstance and Providers shares it and never sees null.
        /// </summary>
        static private ServiceProviderRegistry sProviderManager = new ServiceProviderRegistry(); 

        protected ServiceProviderRegistry()
        {
            DynamicallyRegisterInstancesFromAttributes();
        }

		public static ServiceProviderRegistry GetInstance()
		{
			return ServiceProviderRegistry.Providers;
		}

		public static ServiceProviderRegistry Providers
		{
			get
			{
                return ServiceProviderRegistry.sProviderManager;
			}
		}
	}		
}

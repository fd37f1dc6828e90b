/*
 * Wraps a service collection so provider extension methods can register services on it.
 */
using Microsoft.Extensions.DependencyInjection;

namespace MessageHandler.Encryption
{
    public class KeyProviderConfiguration
    {
        public KeyProviderConfiguration(IServiceCollection services)
        {
            Services = services;
        }

        public IServiceCollection Services { get; }
    }
}

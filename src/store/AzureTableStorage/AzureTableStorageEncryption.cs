/*
 * Registers the Azure table key provider in one of two ways. It is either added to a dependency
 * injection service collection as a singleton, or assigned straight onto a support configuration
 * as its encrypted key provider.
 */
using System.Linq;
using Microsoft.Extensions.DependencyInjection;

namespace MessageHandler.Encryption.AzureTableStorage
{
    public static class AzureTableStorageEncryption
    {
        public static KeyProviderConfiguration AzureTableStorageEncryptionKeyProvider(
            this KeyProviderConfiguration keyProviderConfiguration, string connectionString)
        {
            if (keyProviderConfiguration.Services.Any(x=>x.ServiceType==typeof(AzureTableStorageEncryptionKeyProvider)))
            {
                return keyProviderConfiguration;
            }
                
            // The factory defers building the provider until the service is first resolved.
            // Building it connects to storage and creates the table.
            keyProviderConfiguration.Services.AddSingleton<IProvideEncryptedEncryptionKeys>(sp =>
                new AzureTableStorageEncryptionKeyProvider(connectionString));
            return keyProviderConfiguration;
        }

        public static void AzureTableStorageEncryptionKeyProvider(this SupportConfiguration supportConfiguration,
            string connectionString)
        {
            // The provider is built here at once, so the table is created when this call runs.
            supportConfiguration.EncryptedProvider = new AzureTableStorageEncryptionKeyProvider(connectionString);
        }
    }
}

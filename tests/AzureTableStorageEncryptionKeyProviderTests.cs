/*
 * Integration tests that pair a provider resolved through dependency injection with one built from
 * SupportConfiguration on the same table, so keys written by either must be visible to the other.
 * They check that unknown ids give null and are not cached, that preloaded and added keys outlive
 * their deleted row, and that re-adding an id throws while keeping the first value.
 */
using System;
using System.Threading.Tasks;
using Azure;
using Azure.Data.Tables;
using MessageHandler.Encryption.AzureTableStorage;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace MessageHandler.Encryption.Tests
{
    public class AzureTableStorageEncryptionKeyProviderTests
    {
        /// <summary>
        /// Needs the local storage emulator running; every test reads and writes real table rows.
        /// </summary>
        private const string ConnectionString = "UseDevelopmentStorage=true";

        [Fact]
        public async Task KeyStoredThroughRegisteredProviderIsReadFromTableBySupportProvider()
        {
            var keyId = NewKeyId();
            await RegisteredProvider().AddEncryptedEncryptionKey(keyId, Key("QUJD"));

            // A separate provider instance shows the key reached the table rather than only one
            // provider's cache.
            var key = await SupportProvider().GetEncryptedKey(keyId);

            Assert.Equal("QUJD", key?.Base64EncryptedValue);
            Assert.Equal("SVY=", key?.Base64IV);
        }

        [Fact]
        public async Task UnknownKeyIsNullAndNotCached()
        {
            var keyId = NewKeyId();
            var provider = RegisteredProvider();

            // Checked before the key exists; the later read succeeding shows the miss was not
            // remembered.
            Assert.Null(await provider.GetEncryptedKey(keyId));
            await SupportProvider().AddEncryptedEncryptionKey(keyId, Key("QUJD"));

            Assert.Equal("QUJD", (await provider.GetEncryptedKey(keyId))?.Base64EncryptedValue);
        }

        [Fact]
        public async Task PreloadedAndAddedKeysAreServedFromCacheAfterRowIsDeleted()
        {
            var keyId = NewKeyId();
            var adding = RegisteredProvider();
            var preloaded = SupportProvider();
            await adding.AddEncryptedEncryptionKey(keyId, Key("QUJD"));

            await preloaded.Preload();
            // Removes the row behind both providers' backs, so only cached copies can still
            // answer.
            await new TableClient(ConnectionString, "EncryptionKeys").DeleteEntityAsync("encryptionKeys", keyId);

            Assert.Equal("QUJD", (await preloaded.GetEncryptedKey(keyId))?.Base64EncryptedValue);
            Assert.Equal("QUJD", (await adding.GetEncryptedKey(keyId))?.Base64EncryptedValue);
            // A fresh provider has nothing cached, confirming the row is really gone.
            Assert.Null(await SupportProvider().GetEncryptedKey(keyId));
        }

        [Fact]
        public async Task AddingStoredKeyIdAgainFailsAndKeepsFirstValue()
        {
            var keyId = NewKeyId();
            var provider = RegisteredProvider();
            await provider.AddEncryptedEncryptionKey(keyId, Key("QUJD"));

            // The second add for the same id is expected to throw a storage request failure.
            await Assert.ThrowsAnyAsync<RequestFailedException>(() => provider.AddEncryptedEncryptionKey(keyId, Key("REVG")));

            Assert.Equal("QUJD", (await provider.GetEncryptedKey(keyId))?.Base64EncryptedValue);
            Assert.Equal("QUJD", (await SupportProvider().GetEncryptedKey(keyId))?.Base64EncryptedValue);
        }

        private static IProvideEncryptedEncryptionKeys RegisteredProvider()
        {
            var services = new ServiceCollection();
            new KeyProviderConfiguration(services).AzureTableStorageEncryptionKeyProvider(ConnectionString);
            return services.BuildServiceProvider().GetRequiredService<IProvideEncryptedEncryptionKeys>();
        }

        /// <summary>
        /// Builds the provider without a container; the call below is expected to fill the
        /// property.
        /// </summary>
        private static IProvideEncryptedEncryptionKeys SupportProvider()
        {
            var configuration = new SupportConfiguration();
            configuration.AzureTableStorageEncryptionKeyProvider(ConnectionString);
            return configuration.EncryptedProvider!;
        }

        private static EncryptedValue Key(string value)
        {
            return new EncryptedValue { Base64EncryptedValue = value, Base64IV = "SVY=" };
        }

        private static string NewKeyId()
        {
            // Format N gives 32 hex digits without dashes, so each test gets its own row key.
            return Guid.NewGuid().ToString("N");
        }
    }
}

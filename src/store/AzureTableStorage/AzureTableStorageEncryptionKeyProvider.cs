/*
 * Stores encrypted encryption keys as rows of the "EncryptionKeys" table and keeps a per-instance
 * in-memory cache in front of it. Every row sits in the "encryptionKeys" partition, and its row
 * key is the key id. Reads check the cache first and fall back to a point query, which fills the
 * cache on a hit. Writes persist first and then cache. Preload copies every row into the cache
 * page by page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Azure;
using Azure.Data.Tables;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using MessageHandler.Encryption.AzureTableStorage;

namespace MessageHandler.Encryption
{
    internal class AzureTableStorageEncryptionKeyProvider : IProvideEncryptedEncryptionKeys
    {
        private readonly TableClient _table;
        private readonly ILogger _logger;
        /// <summary>
        /// Entries are set with no expiration options, so they live as long as this instance unless
        /// the cache itself evicts them.
        /// </summary>
        private readonly IMemoryCache _cache = new MemoryCache(new MemoryCacheOptions());

        public AzureTableStorageEncryptionKeyProvider(string connectionString, ILogger<AzureTableStorageEncryptionKeyProvider>? logger = null)
        {
            TableServiceClient tableServiceClient = new TableServiceClient(connectionString);
            _table = tableServiceClient.GetTableClient("EncryptionKeys");
            // This is a blocking call inside the constructor, and it succeeds whether or not the
            // table already exists.
            _table.CreateIfNotExists();
            // The logger may be null, and each log call goes through ?. so a null logger only
            // turns logging off.
            _logger = logger;
        }

        public async Task<EncryptedValue?> GetEncryptedKey(string keyId)
        {
            // Misses are not cached, so a key id absent from storage is queried again on every
            // call.
            if (!_cache.TryGetValue(keyId, out EncryptedValue? key))
            {
                key = await GetEncryptedKeyFromStorage(keyId);
                if (key != null)
                {
                    _cache.Set(keyId, key);
                }
            }
            return key;
        }

        public async Task AddEncryptedEncryptionKey(string keyId, EncryptedValue key)
        {
            // Persisting comes first so the cache is only updated after the transaction succeeds.
            // A failure propagates and leaves the cache untouched.
            await Persist(keyId, key);

            _cache.Set(keyId, key);
        }

        public async Task Preload()
        {
            _logger?.LogInformation("Pre loading encryption keys.");
            AsyncPageable<TableEntity> queryResultsFilter =
                _table.QueryAsync<TableEntity>(entity => entity.PartitionKey == "encryptionKeys", maxPerPage: 1000);
            await using IAsyncEnumerator<Page<TableEntity>> enumerator = queryResultsFilter.AsPages().GetAsyncEnumerator();
            while (await enumerator.MoveNextAsync())
            {
                foreach (var tableEntity in enumerator.Current.Values)
                {
                    EncryptedValue value = new EncryptedValue()
                    {
                        Base64EncryptedValue = tableEntity.GetString("EncryptionKey"),
                        Base64IV = tableEntity.GetString("InitializationVector"),
                    };
                    // The row key serves as the cache key and replaces any entry already cached
                    // for that key id.
                    _cache.Set(tableEntity.RowKey, value);
                }
            }
        }

        public async Task<EncryptedValue?> GetEncryptedKeyFromStorage(string keyId)
        {
            _logger?.LogInformation("Loading encryption key {key}.", keyId);
            EncryptedValue? result = null;
            // Filtering on both partition and row key means at most one entity can match.
            await using (IAsyncEnumerator<Page<TableEntity>> enumerator = _table.QueryAsync<TableEntity>(entity => entity.PartitionKey == "encryptionKeys" && entity.RowKey == keyId).AsPages().GetAsyncEnumerator())
            {
                while (await enumerator.MoveNextAsync())
                {
                    var tableEntity = enumerator.Current.Values.FirstOrDefault();
                    if (tableEntity != null)
                    {
                        result = new EncryptedValue()
                        {
                            Base64EncryptedValue = tableEntity.GetString("EncryptionKey"),
                            Base64IV = tableEntity.GetString("InitializationVector"),
                        };
                    }
                    // Only the first page is examined. If it holds no entity, the result stays
                    // null.
                    break;
                }
            }

            return result;
        }

        public async Task Persist(string keyId, EncryptedValue key)
        {
            _logger?.LogInformation("Persisting encryption key {key}.", keyId);
            string partitionKey = "encryptionKeys";
            List<TableTransactionAction> batch = new List<TableTransactionAction>();
            var entity = new TableEntity()
            {
                PartitionKey = partitionKey,
                RowKey = keyId,
            };
            entity.Add("EncryptionKey", key.Base64EncryptedValue);
            entity.Add("InitializationVector", key.Base64IV);
            // An Add action fails when a row with the same partition and row key already exists.
            // Adding an existing key id therefore throws, and the cache keeps its old value.
            batch.Add(new TableTransactionAction(TableTransactionActionType.Add, entity));
            _logger?.LogInformation("Executing batch for encryption key {key}.", keyId);
            try
            {
                await _table.SubmitTransactionAsync(batch).ConfigureAwait(false);
                _logger?.LogInformation("Batch for encryption key {key} complete without exceptions.", keyId);
            }
            catch (Exception e)
            {
                _logger?.LogInformation("Batch for encryption key {key} complete with exceptions.", keyId);
                _logger?.LogError(e, e.Message);
                // The exception is rethrown after logging so callers such as
                // AddEncryptedEncryptionKey see the failure.
                throw;
            }
        }
    }
}

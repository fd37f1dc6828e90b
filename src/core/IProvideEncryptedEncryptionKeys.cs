/*
 * Declares lookup, storage and preloading of encrypted keys by id; lookup may return null.
 */
using System.Threading.Tasks;

namespace MessageHandler.Encryption
{
    public interface IProvideEncryptedEncryptionKeys
    {
        Task<EncryptedValue?> GetEncryptedKey(string keyId);

        Task AddEncryptedEncryptionKey(string keyId, EncryptedValue key);

        Task Preload();
    }
}

/*
 * Holds a key provider object directly, outside dependency injection.
 */
namespace MessageHandler.Encryption
{
    public class SupportConfiguration
    {
        public IProvideEncryptedEncryptionKeys? EncryptedProvider { get; set; }
    }
}

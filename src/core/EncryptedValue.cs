/*
 * Holds a base64 encrypted value and its base64 initialization vector.
 */
namespace MessageHandler.Encryption
{
    public class EncryptedValue
    {
        public string? Base64EncryptedValue { get; set; }

        public string? Base64IV { get; set; }
    }
}

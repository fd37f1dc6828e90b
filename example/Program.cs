/*
 * Resolves the table-storage key provider from a service collection, optionally stores a key
 * passed as arguments, then prints that key's stored value and IV.
 */
using System;
using MessageHandler.Encryption;
using MessageHandler.Encryption.AzureTableStorage;
using Microsoft.Extensions.DependencyInjection;

if (args.Length == 0)
{
    Console.WriteLine("usage: dotnet run --project example -- <keyId> [<base64Key> <base64IV>]");
    return;
}

// Falls back to the local storage emulator shortcut when the variable is unset.
var connectionString = Environment.GetEnvironmentVariable("ConnectionString") ?? "UseDevelopmentStorage=true";
var services = new ServiceCollection();
new KeyProviderConfiguration(services).AzureTableStorageEncryptionKeyProvider(connectionString);
var provider = services.BuildServiceProvider().GetRequiredService<IProvideEncryptedEncryptionKeys>();
await provider.Preload();

var keyId = args[0];
// Only id, value and IV together add a key; with two arguments the second is ignored and it just
// looks up.
if (args.Length > 2)
{
    await provider.AddEncryptedEncryptionKey(keyId, new EncryptedValue { Base64EncryptedValue = args[1], Base64IV = args[2] });
}
var key = await provider.GetEncryptedKey(keyId);
Console.WriteLine(key == null ? $"{keyId}: not found" : $"{keyId}: {key.Base64EncryptedValue} {key.Base64IV}");

/*
 * Contract for asynchronously encrypting a string and decrypting it back.
 */
namespace GARVIRIO.NET.Core.Interfaces;

public interface IEncryptionService
{
    Task<string> EncryptAsync(string plaintext);
    Task<string> DecryptAsync(string encryptedText);
}

/*
 * Encrypts and decrypts strings with AES-256-GCM under one 32-byte key that is fixed when the
 * service is built. The key comes from the Base64 "Encryption:Key" setting, or is generated at
 * random when that setting is missing or empty. EncryptAsync outputs Base64 of the nonce,
 * ciphertext and tag joined end to end, and DecryptAsync splits that same layout apart, so both
 * must agree on the 12-byte nonce and 16-byte tag. Both methods log any failure and wrap it in
 * InvalidOperationException.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using GARVIRIO.NET.Core.Interfaces;
using System.Security.Cryptography;
using System.Text;

namespace GARVIRIO.NET.Infrastructure.Services;

public class EncryptionService : IEncryptionService
{
    private readonly ILogger<EncryptionService> logger;
    /// <summary>
    /// Used by every call to both methods and never changed after construction.
    /// </summary>
    private readonly byte[] key;

    public EncryptionService(
        ILogger<EncryptionService> logger,
        IConfiguration configuration)
    {
        this.logger = logger;
        
        // Get encryption key from configuration (should be 32 bytes for AES-256)
        var keyString = configuration["Encryption:Key"];
        
        if (string.IsNullOrEmpty(keyString))
        {
            logger.LogWarning("No encryption key configured, generating a temporary key");
            // This key exists only in this instance, so only the same instance can decrypt text
            // encrypted with it.
            key = RandomNumberGenerator.GetBytes(32);
            logger.LogInformation("Generated temporary encryption key");
        }
        else
        {
            try
            {
                key = Convert.FromBase64String(keyString);
                // Any other decoded length, such as 16 bytes, is rejected, and the catch below
                // turns this and malformed Base64 into InvalidOperationException.
                if (key.Length != 32)
                {
                    throw new ArgumentException("Encryption key must be 32 bytes (256 bits)");
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Invalid encryption key format");
                throw new InvalidOperationException("Invalid encryption key format", ex);
            }
        }
    }

    public async Task<string> EncryptAsync(string plaintext)
    {
        // Null and empty both give an empty string, which DecryptAsync maps back to empty.
        if (string.IsNullOrEmpty(plaintext))
            return string.Empty;

        try
        {
            var plaintextBytes = Encoding.UTF8.GetBytes(plaintext);
            // A fresh random nonce on each call makes the same plaintext encrypt differently each
            // time.
            var nonce = RandomNumberGenerator.GetBytes(12); // 96-bit nonce for AES-GCM
            var ciphertext = new byte[plaintextBytes.Length];
            var tag = new byte[16]; // 128-bit authentication tag

            // Use AES-GCM for authenticated encryption
            using var aes = new AesGcm(key);
            aes.Encrypt(nonce, plaintextBytes, ciphertext, tag);

            // Combine nonce + ciphertext + tag
            var combined = new byte[nonce.Length + ciphertext.Length + tag.Length];
            // Example: "hi" is 2 UTF-8 bytes, so the combined buffer is 12 + 2 + 16 = 30 bytes.
            Buffer.BlockCopy(nonce, 0, combined, 0, nonce.Length);
            Buffer.BlockCopy(ciphertext, 0, combined, nonce.Length, ciphertext.Length);
            Buffer.BlockCopy(tag, 0, combined, nonce.Length + ciphertext.Length, tag.Length);

            return await Task.FromResult(Convert.ToBase64String(combined));
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to encrypt data");
            throw new InvalidOperationException("Failed to encrypt data", ex);
        }
    }

    public async Task<string> DecryptAsync(string encryptedText)
    {
        if (string.IsNullOrEmpty(encryptedText))
            return string.Empty;

        try
        {
            var combined = Convert.FromBase64String(encryptedText);

            // Extract nonce, ciphertext, and tag
            var nonce = new byte[12]; // 96-bit nonce
            var tag = new byte[16];   // 128-bit tag
            // For 30 bytes this gives 2. Input shorter than 28 bytes is rejected, and exactly 28
            // bytes decrypts to empty.
            var ciphertextLength = combined.Length - nonce.Length - tag.Length;
            
            if (ciphertextLength < 0)
                throw new ArgumentException("Invalid encrypted data format");

            var ciphertext = new byte[ciphertextLength];

            Buffer.BlockCopy(combined, 0, nonce, 0, nonce.Length);
            Buffer.BlockCopy(combined, nonce.Length, ciphertext, 0, ciphertext.Length);
            Buffer.BlockCopy(combined, nonce.Length + ciphertext.Length, tag, 0, tag.Length);

            var plaintext = new byte[ciphertext.Length];

            using var aes = new AesGcm(key);
            // Throws if the tag does not match, that is, if the data or key differs from what was
            // used to encrypt, and the catch wraps that error.
            aes.Decrypt(nonce, ciphertext, tag, plaintext);

            return await Task.FromResult(Encoding.UTF8.GetString(plaintext));
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to decrypt data");
            throw new InvalidOperationException("Failed to decrypt data", ex);
        }
    }
}

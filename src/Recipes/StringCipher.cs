/*
 * Encrypts and decrypts strings with a password. Encrypt draws a fresh random salt, derives an AES
 * key and IV from the password and that salt, and returns Base64 of the salt followed by the
 * ciphertext. Decrypt splits that same layout and derives the same key and IV from it.
 * DeriveKeyAndIv uses the platform PBKDF2 and falls back to the managed DerivePbkdf2 loop. The two
 * sides share only the SaltSize and Iterations constants, and values stay readable only while both
 * stay unchanged.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace Recipes;

/// <summary>
/// Password-based string encryption: a random salt followed by the AES-CBC-encrypted UTF-8 value,
/// stored as one Base64 string, with key and IV derived by PBKDF2-SHA1.
/// </summary>
public static class StringCipher
{
    /// <summary>
    /// Decrypt a value produced by <see cref="Encrypt"/>; empty input stays empty.
    /// </summary>
    public static string Decrypt(string cipherText, string password)
    {
        // Null and empty ciphertext are returned as they are, before the password is checked.
        if (string.IsNullOrEmpty(cipherText))
        {
            return cipherText;
        }
        if (string.IsNullOrEmpty(password))
        {
            throw new ArgumentNullException(ResourceStrings.Lookup(54877));
        }
        // The first SaltSize bytes are the salt written by Encrypt, and the rest is the padded AES
        // ciphertext. Convert.FromBase64String throws FormatException on input that is not Base64.
        byte[] data = Convert.FromBase64String(cipherText);
        byte[] salt = data.Take(SaltSize).ToArray();
        byte[] encrypted = [.. data
            .Skip(SaltSize)];
        // The same password and salt reproduce the key and IV that Encrypt used.
        var (key, iv) = DeriveKeyAndIv(password, salt);
        using Aes aes = Aes.Create();
        using ICryptoTransform decryptor = aes.CreateDecryptor(key, iv);
        using var input = new MemoryStream(encrypted);
        using var cryptoStream = new CryptoStream(input, decryptor, CryptoStreamMode.Read);
        using var reader = new StreamReader(cryptoStream);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Encrypt; empty input stays empty.
    /// </summary>
    public static string Encrypt(string plainText, string password)
    {
        if (string.IsNullOrEmpty(plainText))
        {
            return plainText;
        }
        if (string.IsNullOrEmpty(password))
        {
            throw new ArgumentNullException(ResourceStrings.Lookup(55285));
        }
        // The salt starts the output buffer, and the ciphertext is appended after it.
        byte[] data = RandomNumberGenerator.GetBytes(SaltSize);
        var (key, iv) = DeriveKeyAndIv(password, data);
        using var output = new MemoryStream();
        using (Aes aes = Aes.Create())
        {
            using ICryptoTransform encryptor = aes.CreateEncryptor(key, iv);
            // The writer and the crypto stream must be disposed before output.ToArray, because
            // disposal flushes the final padded block. MemoryStream.ToArray still works after the
            // crypto stream has closed it.
            using (var cryptoStream = new CryptoStream(output, encryptor, CryptoStreamMode.Write))
            {
                using var writer = new StreamWriter(cryptoStream);
                writer.Write(plainText);
            }
        }
        byte[] encrypted = output.ToArray();
        // Grows the salt array so the ciphertext fits at offset SaltSize. A short value gives 32
        // salt bytes plus 16 ciphertext bytes, 48 bytes in all before Base64.
        System.Array.Resize(ref data, data.Length + encrypted.Length);
        System.Array.Copy(encrypted, 0, data, SaltSize, encrypted.Length);
        return Convert.ToBase64String(data);
    }

    private static (byte[] key, byte[] iv) DeriveKeyAndIv(string password, byte[] salt)
    {
        byte[] derived;
        try
        {
            // 48 bytes are derived and split below into a 32-byte AES-256 key and a 16-byte IV.
            derived = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA1, 48);
        }
        catch (CryptographicException)
        {
            // When the platform call throws CryptographicException, PBKDF2-HMAC-SHA1 is computed
            // by hand over the UTF-8 bytes of the password.
            derived = DerivePbkdf2(System.Text.Encoding.UTF8.GetBytes(password), salt, Iterations, 48);
        }
        return (derived[..32], derived[32..]);
    }

    /// <summary>
    /// PBKDF2 with an HMAC-SHA1 PRF, using IncrementalHash over a reused key.
    /// </summary>
    internal static byte[] DerivePbkdf2(byte[] password, byte[] salt, int iterations, int length)
    {
        using IncrementalHash hmac = IncrementalHash.CreateHMAC(HashAlgorithmName.SHA1, password);
        var result = new byte[length];
        var blockIndexBytes = new byte[4];
        int blockIndex = 1;
        // Each block is one 20-byte HMAC-SHA1 output. For length 48 the loop runs blocks 1, 2 and
        // 3 and copies 20, 20 and 8 bytes.
        for (int offset = 0; offset < length; blockIndex++)
        {
            // The block index is written as a big-endian 32-bit value after the salt, which forms
            // the input for the first round.
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(blockIndexBytes, blockIndex);
            hmac.AppendData(salt);
            hmac.AppendData(blockIndexBytes);
            // GetHashAndReset keeps the HMAC key and clears only the data, so one instance serves
            // every round.
            byte[] hash = hmac.GetHashAndReset();
            var block = (byte[])hash.Clone();
            // Each later round hashes the previous round's output and XORs it into the block. An
            // iteration count below 2 skips this loop and leaves the first round's output.
            for (int iteration = 1; iteration < iterations; iteration++)
            {
                hmac.AppendData(hash);
                hash = hmac.GetHashAndReset();
                for (int i = 0; i < block.Length; i++)
                {
                    block[i] ^= hash[i];
                }
            }
            int count = Math.Min(block.Length, length - offset);
            System.Array.Copy(block, 0, result, offset, count);
            offset += count;
        }
        return result;
    }

    private const int SaltSize = 32;
    private const int Iterations = 1000;
}

/*
 * Encrypts and decrypts strings with AES-256, deriving a fresh key for every message from a
 * constant secret joined with the caller's uid. Encrypt draws a random salt and IV, gets the key
 * from DeriveKey, and packs salt, IV and ciphertext as length-prefixed fields into one Base64
 * string. Decrypt reads those fields back in the same order and has to be given the same uid, or
 * it derives a different key.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

public static class LicenseCrypto
{
    private const string AppSecret = "YOUR_APP_SECRET";

    /// <summary>
    /// PBKDF2 with SHA-256 and 100000 iterations over the secret plus uid; 32 bytes make the
    /// 256-bit AES key, so the same uid and salt always reproduce the same key.
    /// </summary>
    private static byte[] DeriveKey(string uid, byte[] salt)
    {
        using (var pbkdf2 = new Rfc2898DeriveBytes(
            AppSecret + uid,
            salt,
            100000,
            HashAlgorithmName.SHA256))
        {
            return pbkdf2.GetBytes(32);
        }
    }

    public static string Encrypt(string plainText, string uid)
    {
        using (var aes = Aes.Create())
        {
            aes.KeySize = 256;
            aes.GenerateIV();

            // A new 16-byte salt on each call means encrypting the same text twice gives different
            // keys and different output.
            byte[] salt = new byte[16];

            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(salt);
            }

            aes.Key = DeriveKey(uid, salt);

            using (var encryptor = aes.CreateEncryptor())
            {
                byte[] plainBytes = Encoding.UTF8.GetBytes(plainText);
                byte[] cipherBytes = encryptor.TransformFinalBlock(
                    plainBytes,
                    0,
                    plainBytes.Length);

                using (var ms = new MemoryStream())
                using (var writer = new BinaryWriter(ms))
                {
                    // Each field is a 4-byte Int32 length followed by its bytes; Decrypt reads
                    // them in exactly this order.
                    writer.Write(salt.Length);
                    writer.Write(salt);

                    writer.Write(aes.IV.Length);
                    writer.Write(aes.IV);

                    writer.Write(cipherBytes.Length);
                    writer.Write(cipherBytes);

                    return Convert.ToBase64String(ms.ToArray());
                }
            }
        }
    }

    public static string Decrypt(string cipherText, string uid)
    {
        byte[] fullBytes = Convert.FromBase64String(cipherText);

        using (var ms = new MemoryStream(fullBytes))
        using (var reader = new BinaryReader(ms))
        {
            // Lengths come from the data itself, and ReadBytes returns fewer bytes if the stream
            // runs short.
            int saltLength = reader.ReadInt32();
            byte[] salt = reader.ReadBytes(saltLength);

            int ivLength = reader.ReadInt32();
            byte[] iv = reader.ReadBytes(ivLength);

            int cipherLength = reader.ReadInt32();
            byte[] cipherBytes = reader.ReadBytes(cipherLength);

            using (var aes = Aes.Create())
            {
                aes.KeySize = 256;
                aes.Key = DeriveKey(uid, salt);
                aes.IV = iv;

                using (var decryptor = aes.CreateDecryptor())
                {
                    // With the default CBC mode and PKCS7 padding, a wrong uid usually makes this
                    // throw a CryptographicException rather than return text.
                    byte[] plainBytes = decryptor.TransformFinalBlock(
                        cipherBytes,
                        0,
                        cipherBytes.Length);

                    return Encoding.UTF8.GetString(plainBytes);
                }
            }
        }
    }
}

/*
 * Encrypts a byte array under a freshly generated AES key and IV, returning both through out
 * parameters, and builds an RSA object from a PEM public key; the two methods share no state.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.IO;

namespace TeldeVia.Core.Helpers;

internal class EncryptionUtility
{
    // EncryptWithAES generates a session-specific AES key and IV (intentional),
    // so each encrypted payload has a unique symmetric key.
    public static byte[] EncryptWithAES(byte[] dataToEncrypt, out byte[] key, out byte[] iv)
    {
        using (Aes aesAlg = Aes.Create())
        {
            aesAlg.GenerateKey();
            aesAlg.GenerateIV();
            key = aesAlg.Key;
            iv = aesAlg.IV;

            using (MemoryStream msEncrypt = new MemoryStream())
            {
                using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, aesAlg.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    csEncrypt.Write(dataToEncrypt, 0, dataToEncrypt.Length);
                    // FlushFinalBlock writes the padded last block before the buffer is read, so
                    // ToArray returns the full ciphertext.
                    csEncrypt.FlushFinalBlock();
                    return msEncrypt.ToArray();
                }
            }
        }
    }

    public static RSA ImportRsaPublicKey(string pem)
    {
        var lines = pem.Trim().Split("\n");
        // Drops the first and last lines, the PEM header and footer, and joins the rest; a
        // five-line PEM keeps lines two to four.
        var base64 = string.Join("", lines.Skip(1).Take(lines.Length - 2));
        var publicKeyBytes = Convert.FromBase64String(base64);

        var rsa = RSA.Create();
        // The decoded bytes must be SubjectPublicKeyInfo DER.
        rsa.ImportSubjectPublicKeyInfo(publicKeyBytes, out _);

        return rsa;
    }
}

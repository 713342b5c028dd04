/*
 * Hashes a password with SHA-256 over its UTF-8 bytes and returns the digest as 64 lowercase hex
 * characters, after removing the dashes that BitConverter.ToString puts between bytes.
 */
using System.Text;
using System.Security.Cryptography;
using System;
public static class CredentialUtilities
{
    public static string EncodePassword(string password)
    {
        string hashed;
        using (var sha256 = new SHA256Managed())
        {
            byte[] bytes = Encoding.UTF8.GetBytes(password);
            byte[] hash = sha256.ComputeHash(bytes);

            hashed = BitConverter.ToString(hash);
        }

        hashed = hashed.Replace("-", "");
        hashed = hashed.ToLower();
        return hashed;
    }
}

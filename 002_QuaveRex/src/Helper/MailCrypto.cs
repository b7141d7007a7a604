using QuaveRex.DataHelper;
using QuaveRex.Model;
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace QuaveRex.Helper
{
    /// <summary>Encrypted text in the format the online service expects:
    /// TripleDES in ECB mode, the key being MD5 of a shared literal.</summary>
    internal static class MailCrypto
    {
        private const string Key = "<shared-mail-key>";

        /// <summary>Posts the log e-mail request with the encrypted address;
        /// payload rides the body. False when the request fails.</summary>
        internal static async Task<bool> SendLogEmail(string emailaddress, string subject, string body, object payload)
        {
            // The cipher text is Base64, so it can hold '+', '/' and '='; escaping keeps them
            // literal in the query string, where an unescaped '+' would otherwise be read as a
            // space.
            string encryptedEmail = Encrypt(emailaddress);
            Result<SaveResult> emailResult = await BELNERIXDataHelper<SaveResult>
                .Post("/api/BELNERIX/56/?para1=" + Uri.EscapeDataString(encryptedEmail) + "&para2=" + Uri.EscapeDataString(subject) + "&para3=" + Uri.EscapeDataString(body), payload)
                .ConfigureAwait(false);
            // Only IsSuccess reaches the caller; any message carried by the result is dropped
            // here.
            return emailResult.IsSuccess;
        }

        /// <summary>TripleDES, ECB, the key being MD5 of the literal.</summary>
        internal static string Encrypt(string plainText)
        {
            using(MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider())
            using(TripleDESCryptoServiceProvider des = new TripleDESCryptoServiceProvider())
            {
                // MD5 yields 16 bytes, which TripleDES takes as a two-part key. Encrypt and
                // Decrypt must derive it the same way or the text will not round-trip.
                des.Key = md5.ComputeHash(Encoding.UTF8.GetBytes(Key));
                // ECB takes no IV, so the key alone must match on both sides. Padding is left at
                // the provider default, and Decrypt relies on the same default.
                des.Mode = CipherMode.ECB;
                byte[] input = Encoding.UTF8.GetBytes(plainText);
                using(ICryptoTransform encryptor = des.CreateEncryptor())
                {
                    return Convert.ToBase64String(encryptor.TransformFinalBlock(input, 0, input.Length));
                }
            }
        }

        /// <summary>Read-back side of the same format.</summary>
        internal static string Decrypt(string cipherText)
        {
            using(MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider())
            using(TripleDESCryptoServiceProvider des = new TripleDESCryptoServiceProvider())
            {
                des.Key = md5.ComputeHash(Encoding.UTF8.GetBytes(Key));
                des.Mode = CipherMode.ECB;
                // Text that is not Base64 throws FormatException here. Nothing is caught, so the
                // caller sees the exception.
                byte[] input = Convert.FromBase64String(cipherText);
                using(ICryptoTransform decryptor = des.CreateDecryptor())
                {
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(input, 0, input.Length));
                }
            }
        }
    }
}

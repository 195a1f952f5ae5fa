// Stand-in for the maker's encryption class: real AES (System.Security.Cryptography),
// its 256-bit key derived from the key string by PBKDF2 with the constructor's count as iterations.
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Intuit.Applications.ProSeries.Utils.Encryption
{
    public class CryptoUtil
    {
        private readonly int _Count;

        public CryptoUtil(int count)
        {
            _Count = count;
        }

        public MemoryStream EncryptStream(MemoryStream input, string key, string iv)
        {
            using (var aes = CreateAes(key, iv))
            {
                return Transform(input, aes.CreateEncryptor());
            }
        }

        public MemoryStream DecryptStream(MemoryStream input, string key, string iv)
        {
            using (var aes = CreateAes(key, iv))
            {
                return Transform(input, aes.CreateDecryptor());
            }
        }

        private Aes CreateAes(string key, string iv)
        {
            var aes = Aes.Create();
            byte[] ivBytes = Encoding.UTF8.GetBytes(iv);
            aes.Key = Rfc2898DeriveBytes.Pbkdf2(key, ivBytes, _Count, HashAlgorithmName.SHA256, 32);
            aes.IV = ivBytes;
            return aes;
        }

        private static MemoryStream Transform(MemoryStream input, ICryptoTransform transform)
        {
            var output = new MemoryStream();
            using (transform)
            using (var crypto = new CryptoStream(output, transform, CryptoStreamMode.Write, true))
            {
                input.CopyTo(crypto);
            }
            output.Position = 0;
            return output;
        }
    }
}

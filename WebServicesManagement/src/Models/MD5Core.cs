using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace WebServicesManagement.Models
{
    /// <summary>
    /// MD5 hashes for the request signatures of WSAPIKey.
    /// </summary>
    public static class MD5Core
    {
        public static byte[] GetHash(string input, Encoding encoding)
        {
            return MD5.HashData(encoding.GetBytes(input));
        }

        public static byte[] GetHash(Stream input)
        {
            return MD5.HashData(input);
        }
    }
}

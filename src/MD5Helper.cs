/*
 * Hashes the Encoding.Default bytes of a string with MD5 and returns the digest as 32 uppercase
 * hex characters without dashes; used for line signatures.
 */
namespace dradaria.agent.module.glfm
{
    using System;
    using System.Text;
    using System.Security.Cryptography;


    internal class MD5Helper
    {
        public static String encodeString(String original_string)
        {
            MD5 md5 = new MD5CryptoServiceProvider();
            byte[] input = Encoding.Default.GetBytes(original_string);
            byte[] output = md5.ComputeHash(input);
            
            return BitConverter.ToString(output).Replace("-", "");
        }
    }
}

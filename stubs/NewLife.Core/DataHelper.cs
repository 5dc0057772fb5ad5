// Stand-in for the maker's core library (outside code that may not be used), written from its
// callers in 002_NewLifeSSOClient and 003_NewLifeSSOServer: only the members they call.
using System;
using System.Security.Cryptography;
using System.Text;

namespace NewLife.Security
{
    /// <summary>Hashing.</summary>
    public static class DataHelper
    {
        /// <summary>MD5 of the UTF-8 bytes as 32 upper-case hex digits.</summary>
        public static String Hash(String str)
        {
            using (MD5 md5 = MD5.Create())
            {
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(str))).Replace("-", null);
            }
        }
    }
}

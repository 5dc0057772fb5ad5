using System;
using System.Security.Cryptography;
using System.Text;

namespace NewLife.SSO
{
    /// <summary>
    /// Signs and checks SSO data with the key string both sides hold (BizApp.Key on the server,
    /// PrivateKey in the client's SSO.config): HMAC-SHA256 over the UTF-8 data with the UTF-8 key,
    /// written as Base64.
    /// </summary>
    public static class SSORSA
    {
        /// <summary>签名</summary>
        /// <param name="data">数据</param>
        /// <param name="key">密钥</param>
        /// <returns></returns>
        public static String SignData(String data, String key)
        {
            if (String.IsNullOrEmpty(key)) throw new ArgumentNullException("key");

            using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key)))
            {
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(data ?? "")));
            }
        }

        /// <summary>验证签名</summary>
        /// <param name="data">数据</param>
        /// <param name="sign">签名</param>
        /// <param name="key">密钥</param>
        /// <returns></returns>
        public static Boolean VerifyData(String data, String sign, String key)
        {
            if (String.IsNullOrEmpty(sign) || String.IsNullOrEmpty(key)) return false;

            return sign == SignData(data, key);
        }
    }
}

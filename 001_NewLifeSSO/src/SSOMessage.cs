/*
 * Turns a message's fields into one fixed query string, signs it, and parses it back on the other
 * side. GetFields picks the fields by reflection and GetData writes them; SignData, VerifyData and
 * ToUrl all start from that text. The sender sets every field, then calls SignData and then ToUrl.
 * The receiver calls FromCollection and then VerifyData, which rebuilds the text from the parsed
 * values.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Web;

namespace NewLife.SSO
{
    /// <summary>
    /// Base of the request and response packets. Every public property other than Sign is a data
    /// field; fields go out in name order as Name=UrlEncode(value), enums as numbers, and that text
    /// is what the signature covers.
    /// </summary>
    public abstract class SSOMessage
    {
        #region 属性
        private String _Sign;
        /// <summary>签名</summary>
        public String Sign
        {
            get { return _Sign; }
            set { _Sign = value; }
        }
        #endregion

        #region 签名
        /// <summary>用密钥签名全部数据字段</summary>
        /// <param name="key">密钥</param>
        public void SignData(String key)
        {
            Sign = SSORSA.SignData(GetData(), key);
        }

        /// <summary>用密钥验证签名</summary>
        /// <param name="key">密钥</param>
        /// <returns></returns>
        public Boolean VerifyData(String key)
        {
            return SSORSA.VerifyData(GetData(), Sign, key);
        }
        #endregion

        #region 转换
        /// <summary>生成Url参数，包括签名</summary>
        /// <returns></returns>
        public String ToUrl()
        {
            return String.Format("{0}&Sign={1}", GetData(), HttpUtility.UrlEncode(Sign));
        }

        /// <summary>从集合（如查询字符串）读取字段，忽略其它键</summary>
        /// <param name="nvc"></param>
        public void FromCollection(NameValueCollection nvc)
        {
            // A key absent from nvc leaves the field as it was, and GetData still includes it, for
            // example Time=0.
            foreach (PropertyInfo pi in GetFields())
            {
                String value = nvc[pi.Name];
                if (value == null) continue;

                Type type = pi.PropertyType;
                // Enum.Parse accepts the number GetData wrote, or a member name in any letter
                // case.
                if (type.IsEnum)
                    pi.SetValue(this, Enum.Parse(type, value, true), null);
                else
                    pi.SetValue(this, Convert.ChangeType(value, type, CultureInfo.InvariantCulture), null);
            }
            // A missing Sign leaves null here, and VerifyData then returns false.
            Sign = nvc["Sign"];
        }
        #endregion

        #region 辅助
        List<PropertyInfo> GetFields()
        {
            List<PropertyInfo> list = new List<PropertyInfo>();
            foreach (PropertyInfo pi in GetType().GetProperties())
            {
                if (pi.Name != "Sign" && pi.CanRead && pi.CanWrite) list.Add(pi);
            }
            // The ordinal sort gives both sides the same order; an SSORequest yields Action,
            // AppID, ReturnUrl, Time, UserToken.
            list.Sort((x, y) => String.CompareOrdinal(x.Name, y.Name));
            return list;
        }

        String GetData()
        {
            StringBuilder sb = new StringBuilder();
            foreach (PropertyInfo pi in GetFields())
            {
                Object value = pi.GetValue(this, null);
                // Enums go out as numbers, so Action=Logout is written as Action=1.
                if (value is Enum) value = Convert.ToInt64(value);

                if (sb.Length > 0) sb.Append("&");
                // A null string writes Name= just as an empty one does, so a null that comes back
                // as an empty string still verifies.
                sb.AppendFormat("{0}={1}", pi.Name, HttpUtility.UrlEncode(Convert.ToString(value, CultureInfo.InvariantCulture)));
            }
            return sb.ToString();
        }
        #endregion
    }
}

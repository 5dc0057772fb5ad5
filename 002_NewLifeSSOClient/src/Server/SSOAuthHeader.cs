using System;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace NewLife.SSOClient.Server
{
    /// <summary>
    /// The SOAP header of the server's SSOService, data only; UserMember signs it (GetData and
    /// SSORSA) and the server checks the same text.
    /// </summary>
    [XmlType(Namespace = "http://sso.example/")]
    [XmlRoot(Namespace = "http://sso.example/", IsNullable = false)]
    public class SSOAuthHeader : SoapHeader
    {
        /// <summary>应用系统编号</summary>
        public Int32 AppID;

        /// <summary>系统令牌（服务端会话标识）</summary>
        public String Token;

        /// <summary>用户编号</summary>
        public Int32 UserID;

        /// <summary>用户令牌</summary>
        public String UserToken;

        /// <summary>时间</summary>
        public DateTime Time;

        /// <summary>签名</summary>
        public String Sign;
    }
}

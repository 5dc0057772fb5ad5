using System;
using NewLife.Xml;

namespace NewLife.SSO
{
    /// <summary>
    /// Single sign-on settings of a client site, kept as XML (root SSOConfig) in its SSO.config;
    /// the server writes them with ToXml for an application.
    /// </summary>
    public class SSOConfig : XmlEntity<SSOConfig>
    {
        #region 属性
        private Int32 _AppID;
        /// <summary>应用系统编号</summary>
        public Int32 AppID
        {
            get { return _AppID; }
            set { _AppID = value; }
        }

        private String _PrivateKey;
        /// <summary>密钥</summary>
        public String PrivateKey
        {
            get { return _PrivateKey; }
            set { _PrivateKey = value; }
        }

        private String _Server;
        /// <summary>单点登录服务器地址</summary>
        public String Server
        {
            get { return _Server; }
            set { _Server = value; }
        }
        #endregion

        private static SSOConfig _Current;
        /// <summary>当前配置</summary>
        public static SSOConfig Current
        {
            get { return _Current; }
            set { _Current = value; }
        }
    }
}

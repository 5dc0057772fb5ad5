/*
 * Every property here is read-write, so SSOMessage signs and sends all five. Adding another
 * read-write property adds a signed field that both sides must then carry.
 */
using System;

namespace NewLife.SSO
{
    /// <summary>单点登录请求数据包</summary>
    public class SSORequest : SSOMessage
    {
        #region 属性
        private SSOAction _Action;
        /// <summary>动作</summary>
        public SSOAction Action
        {
            get { return _Action; }
            set { _Action = value; }
        }

        private Int32 _AppID;
        /// <summary>应用系统编号</summary>
        public Int32 AppID
        {
            get { return _AppID; }
            set { _AppID = value; }
        }

        private String _UserToken;
        /// <summary>用户令牌（客户端会话标识的哈希）</summary>
        public String UserToken
        {
            get { return _UserToken; }
            set { _UserToken = value; }
        }

        /// <summary>
        /// Int64, so GetData writes the plain digits of the ticks and FromCollection reads them
        /// back with ChangeType.
        /// </summary>
        private Int64 _Time;
        /// <summary>时间（Ticks）</summary>
        public Int64 Time
        {
            get { return _Time; }
            set { _Time = value; }
        }

        /// <summary>
        /// URL-encoded by GetData, so an address containing &amp; or = stays one field.
        /// </summary>
        private String _ReturnUrl;
        /// <summary>返回地址</summary>
        public String ReturnUrl
        {
            get { return _ReturnUrl; }
            set { _ReturnUrl = value; }
        }
        #endregion
    }
}

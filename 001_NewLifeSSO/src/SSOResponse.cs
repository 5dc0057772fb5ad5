/*
 * Response packet whose six read-write properties are all signed fields handled by SSOMessage.
 * GetData writes them in the order Account, Result, Time, Token, UserID, UserToken.
 */
using System;

namespace NewLife.SSO
{
    /// <summary>单点登录响应数据包</summary>
    public class SSOResponse : SSOMessage
    {
        #region 属性
        /// <summary>
        /// Goes out as a number: Success and OK are both 0, AppInvalid is 1 and SignError is 2.
        /// </summary>
        private SSOResult _Result;
        /// <summary>结果</summary>
        public SSOResult Result
        {
            get { return _Result; }
            set { _Result = value; }
        }

        private Int32 _UserID;
        /// <summary>用户编号</summary>
        public Int32 UserID
        {
            get { return _UserID; }
            set { _UserID = value; }
        }

        private String _Account;
        /// <summary>账号</summary>
        public String Account
        {
            get { return _Account; }
            set { _Account = value; }
        }

        /// <summary>
        /// Together with Token, this pairs the client's session value with the server's in one
        /// signed packet.
        /// </summary>
        private String _UserToken;
        /// <summary>用户令牌（原样返回请求中的令牌）</summary>
        public String UserToken
        {
            get { return _UserToken; }
            set { _UserToken = value; }
        }

        private String _Token;
        /// <summary>系统令牌（服务端会话标识）</summary>
        public String Token
        {
            get { return _Token; }
            set { _Token = value; }
        }

        private Int64 _Time;
        /// <summary>时间（Ticks）</summary>
        public Int64 Time
        {
            get { return _Time; }
            set { _Time = value; }
        }
        #endregion
    }
}

using System;
using System.Web.Services.Protocols;

using NewLife.SSO;

namespace NewLife.SSOServer
{
    /// <summary>单点登录服务验证头</summary>
    /// <remarks>
    /// Lives in NewLife.SSOServer, not NewLife.SSO: the client's generated proxy has its own
    /// SSOAuthHeader and would see two. The signed text must stay byte for byte the client's
    /// (002 UserMember.GetData).
    /// </remarks>
    public class SSOAuthHeader : SoapHeader
    {
        #region 属性
        /// <summary>应用系统编号</summary>
        public Int32 AppID;

        /// <summary>系统令牌（服务端会话编号）</summary>
        public String Token;

        /// <summary>用户编号</summary>
        public Int32 UserID;

        /// <summary>用户令牌</summary>
        public String UserToken;

        /// <summary>时间</summary>
        public DateTime Time;

        /// <summary>签名</summary>
        public String Sign;
        #endregion

        #region 签名
        /// <summary>用密钥签名</summary>
        /// <param name="key"></param>
        public void SignData(String key)
        {
            Sign = SSORSA.SignData(GetData(), key);
        }

        /// <summary>用密钥验证签名</summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public Boolean VerifyData(String key)
        {
            return SSORSA.VerifyData(GetData(), Sign, key);
        }

        String GetData()
        {
            return String.Format("AppID={0},Token={1},UserID={2},UserToken={3},Time={4:yyyy-MM-dd HH:mm:ss}", AppID, Token, UserID, UserToken, Time);
        }
        #endregion
    }
}

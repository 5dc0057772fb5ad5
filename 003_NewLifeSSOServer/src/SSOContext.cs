/*
 * Keeps one SSOContext per ASP.NET session, so values stored while handling one request can be
 * read back by a later request of the same session through Current. Those values are the request
 * itself, the server–client clock difference and the source address.
 */
using System;
using System.Web;

using NewLife.SSO;

namespace NewLife.SSOServer
{
    /// <summary>单点登录上下文：BeginAuth收到的请求，保存在会话中，供之后的EndAuth使用</summary>
    public class SSOContext
    {
        #region 属性
        private SSORequest _Request;
        /// <summary>请求</summary>
        public SSORequest Request
        {
            get { return _Request; }
            set { _Request = value; }
        }

        private TimeSpan _TimeSpan;
        /// <summary>服务端与客户端的时间差</summary>
        public TimeSpan TimeSpan
        {
            get { return _TimeSpan; }
            set { _TimeSpan = value; }
        }

        private String _ComeFrom;
        /// <summary>来源地址</summary>
        public String ComeFrom
        {
            get { return _ComeFrom; }
            set { _ComeFrom = value; }
        }
        #endregion

        #region 当前
        private const String SessionKey = "SSOContext";

        /// <summary>当前会话的上下文，没有时创建</summary>
        public static SSOContext Current
        {
            get
            {
                System.Web.SessionState.HttpSessionState session = HttpContext.Current.Session;
                SSOContext context = session[SessionKey] as SSOContext;
                // Any other kind of object stored under the key also gives null here and is
                // replaced. The lookup needs HttpContext.Current and its Session, so it only works
                // inside a request that has session state.
                if (context == null)
                {
                    context = new SSOContext();
                    session[SessionKey] = context;
                }
                return context;
            }
        }
        #endregion
    }
}

/*
 * Runs the client side of a redirect-based single sign-on exchange. Login, Logout and Change build
 * an SSORequest, sign it and send the browser to the server's Auth.ashx with the request in the
 * query string; if an OnRequesting handler is attached, that handler runs instead of the redirect.
 * When the browser comes back, EndAuth rebuilds an SSOResponse from the query string. It accepts
 * the response only if its time is at most ten seconds old, its signature checks against
 * PrivateKey, and its token equals the hash of this session's ID. One Processor is kept per HTTP
 * request.
 */
using System;
using System.Web;
using NewLife.Security;
using NewLife.SSO;
using NewLife.SSOClient.Server;

namespace NewLife.SSOClient
{
    /// <summary>处理器</summary>
    public class Processor
    {
        #region 属性
        /// <summary>
        /// Cached after the first read; when it is empty, the getter falls back to the URL of the
        /// current request, so the server returns the user to the page that started the exchange.
        /// </summary>
        private String _ReturnUrl;
        /// <summary>返回地址</summary>
        public String ReturnUrl
        {
            get
            {
                if (String.IsNullOrEmpty(_ReturnUrl))
                {
                    _ReturnUrl = HttpContext.Current.Request.Url.ToString();
                }
                return _ReturnUrl;
            }
            set { _ReturnUrl = value; }
        }

        private SSORequest _Request;
        /// <summary>请求数据包</summary>
        public SSORequest Request
        {
            get { return _Request; }
            set { _Request = value; }
        }

        private SSOResponse _Response;
        /// <summary>响应数据包</summary>
        public SSOResponse Response
        {
            get { return _Response; }
            set { _Response = value; }
        }

        /// <summary>当前实例</summary>
        public static Processor Current
        {
            get
            {
                // The instance lives in HttpContext.Items, so it is shared within one HTTP request
                // and created fresh for the next one.
                Processor pro = HttpContext.Current.Items[typeof(Processor).FullName] as Processor;
                if (pro == null)
                {
                    pro = new Processor();
                    Current = pro;
                }
                return pro;
            }
            set { HttpContext.Current.Items[typeof(Processor).FullName] = value; }
        }
        #endregion

        #region 方法
        /// <summary>登录</summary>
        public void Login() { BeginAuth(SSOAction.Login); }

        /// <summary>注销</summary>
        public void Logout() { BeginAuth(SSOAction.Logout); }

        /// <summary>修改密码</summary>
        public void Change() { BeginAuth(SSOAction.Change); }

        /// <summary>
        /// Fills every field of the request before signing it, because SignData covers the values
        /// set here and any later change would break the signature.
        /// </summary>
        private void BeginAuth(SSOAction action)
        {
            SSORequest req = new SSORequest();
            Request = req;
            req.Action = action;
            req.AppID = SSOClientConfig.Current.AppID;
            // In ASP.NET an empty session does not keep its SessionID between requests, so storing
            // a value here keeps the ID stable until EndAuth hashes it again on the return trip.
            HttpContext.Current.Session["rnd"] = DateTime.Now.Ticks;
            // The server echoes this hash back, and EndAuth compares it with a fresh hash of the
            // same SessionID.
            req.UserToken = DataHelper.Hash(HttpContext.Current.Session.SessionID);
            req.Time = DateTime.Now.Ticks;
            String returnUrl = ReturnUrl;
            if (!String.IsNullOrEmpty(returnUrl) && !returnUrl.ToLower().StartsWith("http"))
            {
                String url = HttpContext.Current.Request.Url.ToString();
                if (url.Contains("?")) url = url.Substring(0, url.IndexOf("?"));
                Int32 pos = url.LastIndexOf("/");
                if (pos > 6) url = url.Substring(0, pos);
                returnUrl = url + "/" + returnUrl;
            }
            req.ReturnUrl = returnUrl;
            req.SignData(SSOClientConfig.Current.PrivateKey);

            // 事件
            if (OnRequesting != null)
            {
                // When a handler is attached, no redirect happens, and the handler can build the
                // address with ToUrl itself.
                OnRequesting(this, EventArgs.Empty);
            }
            else
            {
                // Response.Redirect ends the current response, so code after a call to Login,
                // Logout or Change does not run on this path.
                HttpContext.Current.Response.Redirect(ToUrl());
            }
        }

        /// <summary>结束认证</summary>
        public SSOResponse EndAuth()
        {
            SSOResponse response = new SSOResponse();
            Response = response;
            // The time check below is based on the Time value read here. For example, a response
            // stamped 12 seconds ago fails because its time plus 10 seconds is still earlier than
            // now, and a time in the future fails as well.
            response.FromCollection(HttpContext.Current.Request.QueryString);
            // 时间校验
            DateTime dt = new DateTime(response.Time);
            // 令牌的有效期不超过10秒，否则超时
            if (dt > DateTime.Now || dt.AddSeconds(10) < DateTime.Now) throw new Exception("令牌超时！");

            // 签名校验
            if (!response.VerifyData(SSOClientConfig.Current.PrivateKey)) throw new Exception("签名不正确！");

            // 令牌校验
            String token = DataHelper.Hash(HttpContext.Current.Session.SessionID);

            if (response.UserToken != token) throw new Exception("令牌错误！");
            // After the check passes, the hash is replaced by the raw SessionID, which UserMember
            // later places in its service header.
            response.UserToken = HttpContext.Current.Session.SessionID;

            return response;
        }
        #endregion

        #region 构造
        /// <summary>根据请求数据包，生成Url地址</summary>
        /// <returns></returns>
        public String ToUrl()
        {
            // Request is only set by BeginAuth, so this method must be called after Login, Logout
            // or Change.
            if (Request == null) throw new ArgumentNullException("Request");

            String url = GetBaseUrl("Auth.ashx");

            url = String.Format("{0}?{1}", url, Request.ToUrl());

            return url;
        }
        #endregion

        #region 事件
        /// <summary>即将请求事件</summary>
        public event EventHandler<EventArgs> OnRequesting;
        #endregion

        #region 辅助
        private static String GetBaseUrl(String fileName)
        {
            String server = SSOClientConfig.Current.Server;
            if (!String.IsNullOrEmpty(server)) server = server.Trim();
            if (!String.IsNullOrEmpty(server))
            {
                if (!server.EndsWith("/")) server += "/";
                server += fileName;
            }
            else
            {
                server = fileName;
            }
            return server;
        }
        #endregion

        /// <summary>获取并初始化服务代理</summary>
        /// <returns></returns>
        public static SSOService GetService()
        {
            // The auth header gets only AppID and the current time here. Callers add the user's
            // fields and the signature afterwards.
            SSOService service = new SSOService();
            service.Url = SSOClientConfig.Current.Server;
            if (!service.Url.EndsWith("/")) service.Url += "/";
            service.Url += "SSOService.asmx";
            service.SSOAuthHeaderValue = new SSOAuthHeader();
            service.SSOAuthHeaderValue.AppID = SSOClientConfig.Current.AppID;
            service.SSOAuthHeaderValue.Time = DateTime.Now;
            return service;
        }
    }
}

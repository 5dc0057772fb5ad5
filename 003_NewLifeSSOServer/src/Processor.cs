/*
 * Handles single sign-on requests on the server side. BeginAuth reads the query string into a
 * request, stores it in SSOContext.Current with the client clock offset and referrer, checks the
 * app and signature, then either redirects to a page or calls EndAuth. EndAuth reads that stored
 * request back, builds a signed response and redirects to the caller. GenConfig emits XML settings
 * for a client app. EndAuth needs SSOContext.Current.Request to be set already.
 */
using System;

namespace NewLife.SSOServer
{
    /// <summary>处理器</summary>
    public class Processor
    {
        #region 单点开始认证
        /// <summary>开始认证</summary>
        public static void BeginAuth()
        {
            var req = new SSO.SSORequest();
            req.FromCollection(System.Web.HttpContext.Current.Request.QueryString);
            SSOContext.Current.Request = req;
            // Offset between the server clock and the client's ticks; EndAuth subtracts it so the
            // response time reads in the client's clock.
            SSOContext.Current.TimeSpan = DateTime.Now - new DateTime(req.Time);
            if (System.Web.HttpContext.Current.Request.UrlReferrer != null)
                SSOContext.Current.ComeFrom = System.Web.HttpContext.Current.Request.UrlReferrer.ToString();

            var bizApp = Entities.BizApp.FindByID(req.AppID);
            if (bizApp == null) { EndAuth(SSO.SSOResult.AppInvalid); return; }

            // The signature is checked with the app's own key before any action runs; an unknown
            // app is rejected first.
            if (!req.VerifyData(bizApp.Key)) { EndAuth(SSO.SSOResult.SignError); return; }
            switch (req.Action)
            {
                // If a member is already signed in, an OK response is sent at once; otherwise the
                // login page takes over.
                case SSO.SSOAction.Login:
                    //如果已经登录，则直接验证票据
                    if (Entities.UserMember.Current != null) EndAuth(SSO.SSOResult.OK);
                    //如果没有登录，必须先登录
                    else System.Web.HttpContext.Current.Response.Redirect("Login.aspx");
                    break;
                case SSO.SSOAction.Logout:
                    // Logout clears the member and returns to the caller unsigned, while ReLogin
                    // clears the member and forces a fresh login.
                    if (Entities.UserMember.Current != null)
                    {
                        Entities.UserMember.Current = null;
                    }
                    System.Web.HttpContext.Current.Response.Redirect(req.ReturnUrl);
                    break;
                case SSO.SSOAction.ReLogin:
                    if (Entities.UserMember.Current != null)
                    {
                        Entities.UserMember.Current = null;
                    }
                    System.Web.HttpContext.Current.Response.Redirect("Login.aspx");
                    break;
                case SSO.SSOAction.Change:
                    System.Web.HttpContext.Current.Response.Redirect("Change.aspx");
                    break;
                // Any action not listed is answered as AppInvalid.
                default:
                    EndAuth(SSO.SSOResult.AppInvalid);
                    break;
            }
        }

        /// <summary>结束认证</summary>
        /// <param name="result">认证结果</param>
        public static void EndAuth(SSO.SSOResult result)
        {
            var req = SSOContext.Current.Request;

            //当前用户
            var user = Entities.UserMember.Current;

            //当前应用
            var bizApp = Entities.BizApp.FindByID(req.AppID);

            var resp = new SSO.SSOResponse();
            var succeeded = result == SSO.SSOResult.OK;
            // UserID and Account are filled only when the result is OK and both the member and the
            // app exist.
            if (user == null || bizApp == null || !succeeded)
                resp.Result = result;
            else
            {
                resp.Result = result;
                resp.UserID = user.ID;
                resp.Account = user.Account;
            }
            resp.UserToken = req.UserToken;
            // The session ID is sent as the token only on success.
            if (succeeded && System.Web.HttpContext.Current != null && System.Web.HttpContext.Current.Session != null) resp.Token = System.Web.HttpContext.Current.Session.SessionID;
            // Example: offset 10, server now 1005 ticks, so Time is 995.
            resp.Time = DateTime.Now.Ticks - SSOContext.Current.TimeSpan.Ticks;
            // Without a known app the response goes back unsigned.
            if (bizApp != null) resp.SignData(bizApp.Key);

            string url = resp.ToUrl();

            string returnurl = req.ReturnUrl;
            // With no return URL, the referrer's directory plus Auth.ashx is used, e.g.
            // ".../b/page.aspx" becomes ".../b/Auth.ashx".
            if (String.IsNullOrEmpty(returnurl))
            {
                returnurl = SSOContext.Current.ComeFrom;
                if (!String.IsNullOrEmpty(returnurl))
                {
                    returnurl = returnurl.Substring(0, returnurl.LastIndexOf("/"));
                    returnurl += "/Auth.ashx";
                }
            }
            // Appends with "&" if a query already exists, else "?".
            if (!String.IsNullOrEmpty(returnurl) && returnurl.Contains("?"))
                returnurl += "&";
            else
                returnurl += "?";
            returnurl += url;

            // Passing false leaves the current response running after the redirect.
            System.Web.HttpContext.Current.Response.Redirect(returnurl, false);
        }
        #endregion

        #region 配置生成
        /// <summary>生成配置</summary>
        /// <param name="app"></param>
        /// <returns></returns>
        public static String GenConfig(Entities.BizApp app)
        {
            var cfg = new SSO.SSOConfig();
            cfg.AppID = app.ID;
            cfg.PrivateKey = app.Key;
            var uri = System.Web.HttpContext.Current.Request.Url;
            // Server address is the scheme, host with port, and the application's virtual path.
            cfg.Server = String.Format("{0}://{1}{2}", uri.Scheme, uri.Authority, System.Web.HttpContext.Current.Request.ApplicationPath);

            return cfg.ToXml().Trim();
        }
        #endregion
    }
}

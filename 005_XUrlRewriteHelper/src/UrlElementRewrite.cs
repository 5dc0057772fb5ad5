/*
 * Rewrites a request path from one configured URL element: Rewrite picks a matcher by the
 * element's Type, runs it against app.Request.Path, and treats a null result as no match. A
 * matched target gets a leading '/' added if missing. Its part before any '?' is mapped under
 * config.Directory, and the request's query string is only read when that file exists.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Web;
using XUrlRewrite.Configuration;

namespace XUrlRewrite.Helper
{
    [System.Obsolete("已经将具体的操作写在UrlElement中")]
    public class UrlElementRewrite
    {
        /// <summary>
        /// Shared signature of both matchers; returning null means the element does not apply.
        /// </summary>
        private delegate string ProcessRewriteURL(HttpApplication currentUrl, UrlElement url);

        private static string ProcessRegexpRewriteURL(HttpApplication app, UrlElement url)
        {
            // When the pattern does not match, Replace returns the path unchanged, so the
            // comparison below yields null.
            string new_url = url.Regex.Replace(app.Request.Path, url.To);
            if (app.Request.Path != new_url)
            {
                return new_url;
            }
            return null;
        }

        private static string ProcessNormalRewriteURL(HttpApplication app, UrlElement url)
        {
            // Exact, case-sensitive equality; the target is returned as written in To.
            if (url.Url == app.Request.Path)
            {
                return url.To;
            }
            return null;
        }

        /// <summary>
        /// 重写URL地址
        /// </summary>
        /// <param name="url">URL地址项</param>
        /// <param name="app">当前HttpApplication</param>
        /// <param name="config">URL重写配置</param>
        /// <returns>如果URL地址被重写则返回ture，否则返回false。</returns>
        [System.Obsolete("已经将具体的操作写在UrlElement中")]
        public static bool Rewrite(UrlElement url, HttpApplication app, UrlRewriteConfig config)
        {
            bool dealed = false;
            ProcessRewriteURL process = null;
            // An unrecognised Type leaves process null, so actual_url stays null and no further
            // steps run.
            switch (url.Type)
            {
                case "normal":
                    process = new ProcessRewriteURL(ProcessNormalRewriteURL);
                    break;
                case "regex":
                case "regexp":
                    process = new ProcessRewriteURL(ProcessRegexpRewriteURL);
                    break;
            }

            string actual_url = process != null ? process(app, url) : null;

            if (actual_url != null)
            {
                if (actual_url[0] != '/')
                {
                    actual_url = "/" + actual_url;
                }
                // Only the text before the first '?' is mapped, e.g. "/b?id=5" gives i = 2 and
                // maps Directory + "/b".
                int i = actual_url.IndexOf("?");
                string path = app.Server.MapPath(config.Directory + (i != -1 ? actual_url.Substring(0, i) : actual_url));
                if (System.IO.File.Exists(path))
                {
                    string query = (i != -1 ? "?" : "&");
                    string query1 = app.Request.QueryString.ToString();
                    query = (query1.Length > 0 ? query + query1 : "");
                }
            }
            return dealed;
        }
    }
}

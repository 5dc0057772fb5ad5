<%@ WebHandler Language="C#" Class="RewriteExample" %>
using System.Web;
using XUrlRewrite.Configuration;
using XUrlRewrite.Helper;

// Builds one rule from the query (type, url, to; by default a "normal" rule for this page)
// and a config, calls UrlElementRewrite.Rewrite with the current HttpApplication and writes the result.
public class RewriteExample : IHttpHandler
{
    public bool IsReusable { get { return false; } }

    public void ProcessRequest(HttpContext context)
    {
        UrlElement rule = new UrlElement();
        rule.Type = context.Request.QueryString["type"] ?? "normal";
        rule.Url = context.Request.QueryString["url"] ?? context.Request.Path;
        rule.To = context.Request.QueryString["to"] ?? "Rewrite.ashx";
        UrlRewriteConfig config = new UrlRewriteConfig();
        config.Directory = "~";

        bool rewritten = UrlElementRewrite.Rewrite(rule, context.ApplicationInstance, config);

        context.Response.ContentType = "text/plain";
        context.Response.Write(rule.Type + " " + rule.Url + " -> " + rule.To + ": " + rewritten);
    }
}

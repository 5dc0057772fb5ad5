<%@ WebHandler Language="C#" Class="Auth" %>
using System.Web;
using System.Web.SessionState;

/// <summary>单点登录认证入口</summary>
public class Auth : IHttpHandler, IRequiresSessionState
{
    public void ProcessRequest(HttpContext context) { NewLife.SSOServer.Processor.BeginAuth(); }

    public bool IsReusable { get { return false; } }
}

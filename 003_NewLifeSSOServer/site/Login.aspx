<%@ Page Language="C#" %>
<%@ Import Namespace="NewLife.SSO" %>
<%@ Import Namespace="NewLife.SSOServer" %>
<%@ Import Namespace="NewLife.SSOServer.Entities" %>
<script runat="server">
    String Message;

    void Page_Load(Object sender, EventArgs e)
    {
        if (Request.HttpMethod != "POST") return;

        SSORequest req = SSOContext.Current.Request;
        Int32 appID = req != null ? req.AppID : 0;
        UserMember user;
        try
        {
            if (Request.Form["reg"] != null)
                user = UserMember.Reg(Request.Form["account"], Request.Form["password"], Request.Form["nickname"], appID);
            else
                user = UserMember.Login(Request.Form["account"], Request.Form["password"], 0, appID);
        }
        catch (Exception ex) { Message = ex.Message; return; }
        if (user == null) { Message = "账号或密码不对！"; return; }

        UserMember.Current = user;
        // 有待完成的单点登录请求时，带着结果回到应用系统
        if (req != null) Processor.EndAuth(SSOResult.OK);
        else Message = "已登录：" + user.Account;
    }
</script>
<html>
<head><title>登录</title></head>
<body>
<p><%= HttpUtility.HtmlEncode(Message) %></p>
<form method="post" action="Login.aspx">
  账号 <input name="account" /><br />
  密码 <input name="password" type="password" /><br />
  昵称（注册时） <input name="nickname" /><br />
  <input type="submit" name="login" value="登录" />
  <input type="submit" name="reg" value="注册" />
</form>
</body>
</html>

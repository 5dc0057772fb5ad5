<%@ Page Language="C#" %>
<%@ Import Namespace="NewLife.SSO" %>
<%@ Import Namespace="NewLife.SSOServer" %>
<%@ Import Namespace="NewLife.SSOServer.Entities" %>
<%@ Import Namespace="NewLife.Security" %>
<script runat="server">
    String Message;

    void Page_Load(Object sender, EventArgs e)
    {
        if (UserMember.Current == null) Response.Redirect("Login.aspx");
        if (Request.HttpMethod != "POST") return;

        UserMember user = UserMember.FindByID(UserMember.Current.ID);
        if (user == null || user.Password != DataHelper.Hash(Request.Form["old"] ?? "")) { Message = "原密码不对！"; return; }
        if (String.IsNullOrEmpty(Request.Form["password"])) { Message = "新密码不能为空！"; return; }

        user.Password = DataHelper.Hash(Request.Form["password"]);
        user.Save();
        UserMember.Current = user;
        // 有待完成的单点登录请求时，带着结果回到应用系统
        if (SSOContext.Current.Request != null) Processor.EndAuth(SSOResult.OK);
        else Message = "密码已修改";
    }
</script>
<html>
<head><title>修改密码</title></head>
<body>
<p><%= HttpUtility.HtmlEncode(Message) %></p>
<form method="post" action="Change.aspx">
  原密码 <input name="old" type="password" /><br />
  新密码 <input name="password" type="password" /><br />
  <input type="submit" value="修改" />
</form>
</body>
</html>

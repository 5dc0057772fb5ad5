<%@ Page Language="C#" %>
<%@ Import Namespace="NewLife.SSOClient" %>
<script runat="server">
    UserMember Member;
    String Message;

    void Page_Load(Object sender, EventArgs e)
    {
        String action = Request.Form["do"];
        // 注销：清除当前用户，并到单点登录服务器注销
        if (action == "logout") UserMember.Current = null;

        // 没有登录时转到单点登录服务器，从那里回来时验证结果
        Member = UserMember.Current;
        if (Member == null) return;

        try
        {
            switch (action)
            {
                case "change": UserMember.SSOChange(); break;
                case "reg": Message = "注册：" + UserMember.Reg(Request.Form["account"], Request.Form["password"], Request.Form["nickname"], Request.Form["truename"], SSOClientConfig.Current.AppID); break;
                case "refresh": Member.SSORefresh(); Message = "已刷新"; break;
                case "update": Member.NickName = Request.Form["nickname"]; Message = "更新：" + Member.SSOUpdate(); break;
                case "delete": Message = "删除：" + Member.SSODelete(Int32.Parse(Request.Form["id"])); break;
            }
        }
        catch (System.Threading.ThreadAbortException) { throw; }
        catch (Exception ex) { Message = "错误：" + ex.Message; }
    }

    static String Enc(Object value) { return HttpUtility.HtmlEncode(Convert.ToString(value)); }
</script>
<html>
<head><title>单点登录示例</title></head>
<body>
<p><%= Enc(Message) %></p>
<% if (Member == null) { %>
<p>未登录</p>
<% } else { %>
<p>当前用户：编号 <span id="id"><%= Member.ID %></span>，账号 <span id="account"><%= Enc(Member.Account) %></span>，昵称 <span id="nickname"><%= Enc(Member.NickName) %></span>，姓名 <span id="truename"><%= Enc(Member.TrueName) %></span></p>
<form method="post" action="Default.aspx"><input type="hidden" name="do" value="logout" /><input type="submit" value="注销" /></form>
<form method="post" action="Default.aspx"><input type="hidden" name="do" value="change" /><input type="submit" value="修改密码" /></form>
<form method="post" action="Default.aspx"><input type="hidden" name="do" value="refresh" /><input type="submit" value="刷新资料" /></form>
<form method="post" action="Default.aspx"><input type="hidden" name="do" value="update" />昵称 <input name="nickname" value="<%= Enc(Member.NickName) %>" /><input type="submit" value="更新资料" /></form>
<form method="post" action="Default.aspx"><input type="hidden" name="do" value="reg" />账号 <input name="account" /> 密码 <input name="password" type="password" /> 昵称 <input name="nickname" /> 姓名 <input name="truename" /><input type="submit" value="注册" /></form>
<form method="post" action="Default.aspx"><input type="hidden" name="do" value="delete" />编号 <input name="id" /><input type="submit" value="删除用户" /></form>
<% } %>
</body>
</html>

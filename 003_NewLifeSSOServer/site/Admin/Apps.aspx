<%@ Page Language="C#" %>
<%@ Import Namespace="NewLife.SSOServer" %>
<%@ Import Namespace="NewLife.SSOServer.Entities" %>
<script runat="server">
    BizApp App;

    void Page_Load(Object sender, EventArgs e)
    {
        // 没有登录时转到../Login.aspx
        if (Administrator.Current == null) { Response.StatusCode = 403; Response.Write("不是管理员！"); Response.End(); }

        Int32 id;
        Int32.TryParse(Request.Form["id"] ?? Request.QueryString["id"], out id);
        if (Request.HttpMethod == "POST")
        {
            if (Request.Form["delete"] != null)
            {
                BizApp.DeleteByKey(id);
                id = 0;
            }
            else
            {
                BizApp app = BizApp.FindByKeyForEdit(id);
                app.Name = Request.Form["name"];
                app.Key = Request.Form["key"];
                app.IsEnable = Request.Form["enable"] != null;
                app.Save();
                id = app.ID;
            }
        }
        App = BizApp.FindByKeyForEdit(id);
        // 新应用系统给一个随机密钥
        if (App.ID == 0) App.Key = Guid.NewGuid().ToString("N");
    }
</script>
<html>
<head><title>应用系统</title></head>
<body>
<table border="1">
  <tr><th>编号</th><th>名称</th><th>启用</th></tr>
<% foreach (BizApp item in BizApp.FindAll(null, "ID", null, 0, 0)) { %>
  <tr><td><a href="Apps.aspx?id=<%= item.ID %>"><%= item.ID %></a></td><td><%= HttpUtility.HtmlEncode(item.Name) %></td><td><%= item.IsEnable %></td></tr>
<% } %>
</table>
<p><a href="Apps.aspx">新增</a></p>
<form method="post" action="Apps.aspx">
  <input type="hidden" name="id" value="<%= App.ID %>" />
  名称 <input name="name" value="<%= HttpUtility.HtmlEncode(App.Name) %>" /><br />
  密钥 <input name="key" size="60" value="<%= HttpUtility.HtmlEncode(App.Key) %>" /><br />
  启用 <input name="enable" type="checkbox" <%= App.ID == 0 || App.IsEnable ? "checked" : "" %> /><br />
  <input type="submit" name="save" value="保存" />
<% if (App.ID > 0) { %>
  <input type="submit" name="delete" value="删除" />
</form>
<p>应用系统的SSO.config：</p>
<pre><%= HttpUtility.HtmlEncode(Processor.GenConfig(App)) %></pre>
<% } else { %>
</form>
<% } %>
</body>
</html>

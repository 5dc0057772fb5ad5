/*
 * Client-side SOAP proxy: each method packs its arguments in order and calls Invoke with the web
 * method name. It then casts the first element of the result array to its return type.
 * SSOAuthHeaderValue goes out with every call and, being InOut, is replaced by the header the
 * server sends back, so callers fill it before a call and may read it afterwards. The inherited
 * Url must point to the service before any call, as no member here sets it.
 */
using System;
using System.ComponentModel;
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;

namespace NewLife.SSOClient.Server
{
    /// <summary>
    /// Proxy of the server's SSOService.asmx (SOAP namespace http://sso.example/), for the web
    /// methods the client calls. Every call sends SSOAuthHeaderValue and reads back the header the
    /// server returns.
    /// </summary>
    [WebServiceBinding(Name = "SSOServiceSoap", Namespace = Ns)]
    [DesignerCategory("code")]
    public class SSOService : SoapHttpClientProtocol
    {
        /// <summary>
        /// Used in every attribute, so the binding, request, response and SOAP action share one
        /// namespace; a method's action is this value followed by its name.
        /// </summary>
        const String Ns = "http://sso.example/";

        /// <summary>验证头</summary>
        public SSOAuthHeader SSOAuthHeaderValue;

        /// <summary>登录，返回用户Xml</summary>
        [SoapHeader("SSOAuthHeaderValue", Direction = SoapHeaderDirection.InOut)]
        [SoapDocumentMethod(Ns + "Login", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public String Login(String account, String password, Int32 hashTimes)
        {
            // hashTimes tells the server how many hash rounds password has already had; the reply
            // is user XML carried as a string.
            return (String)Invoke("Login", new Object[] { account, password, hashTimes })[0];
        }

        /// <summary>注册，返回用户Xml</summary>
        [SoapHeader("SSOAuthHeaderValue", Direction = SoapHeaderDirection.InOut)]
        [SoapDocumentMethod(Ns + "Reg", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public String Reg(String account, String password, String nickName, Int32 appID)
        {
            // Parameter names here become element names in the SOAP body, so renaming account,
            // password, nickName or appID breaks the call even if the order stays the same.
            return (String)Invoke("Reg", new Object[] { account, password, nickName, appID })[0];
        }

        /// <summary>注册2，返回用户编号</summary>
        [SoapHeader("SSOAuthHeaderValue", Direction = SoapHeaderDirection.InOut)]
        [SoapDocumentMethod(Ns + "Regist", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public Int32 Regist(String account, String password, String nickName, String truename, Int32 appID)
        {
            // Unlike Reg, the reply is the new user's number, unboxed straight to Int32.
            return (Int32)Invoke("Regist", new Object[] { account, password, nickName, truename, appID })[0];
        }

        /// <summary>用户获取自身的详细信息</summary>
        [SoapHeader("SSOAuthHeaderValue", Direction = SoapHeaderDirection.InOut)]
        [SoapDocumentMethod(Ns + "FindUserDetail", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public String FindUserDetail()
        {
            // Takes no arguments, so the user is identified only by the header.
            return (String)Invoke("FindUserDetail", new Object[0])[0];
        }

        /// <summary>保存用户详细信息</summary>
        [SoapHeader("SSOAuthHeaderValue", Direction = SoapHeaderDirection.InOut)]
        [SoapDocumentMethod(Ns + "UpdateUser", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public Int32 UpdateUser(String data)
        {
            return (Int32)Invoke("UpdateUser", new Object[] { data })[0];
        }

        /// <summary>删除账户</summary>
        [SoapHeader("SSOAuthHeaderValue", Direction = SoapHeaderDirection.InOut)]
        [SoapDocumentMethod(Ns + "DeleteUser", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public Int32 DeleteUser(Int32 id)
        {
            // The id goes as the only body element; the Int32 reply is unboxed from the first
            // result element.
            return (Int32)Invoke("DeleteUser", new Object[] { id })[0];
        }
    }
}

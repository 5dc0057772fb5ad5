/*
 * Exposes single sign-on operations as a SOAP web service, where each web method first checks the
 * calling application's signed SOAP header and then works through UserMember. A finally block then
 * re-signs the header that goes back to the caller. CheckAuth stores the gap between the server
 * clock and the header time in a field, and SetAuth reuses it, so CheckAuth must run first in each
 * request. Methods that act on the current user also call CheckUserAuth, which matches the
 * header's token against the cached user session. Results come back as XML strings or integers.
 */
using System;
using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;

using NewLife.SSO;
using NewLife.SSOServer.Entities;
using NewLife.Web;

namespace NewLife.SSOServer
{
    [WebService(Description = "单点登录服务", Namespace = "http://sso.example/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    public class SSOService : System.Web.Services.WebService
    {
#region 身份验证
        /// <summary>
        /// Bound both ways by the SoapHeader attributes: it is filled from the request and written
        /// back into the response after SetAuth re-signs it.
        /// </summary>
        public SSOAuthHeader AuthHeader;
        /// <summary>
        /// Server time minus header time, set by CheckAuth. For example, server 10:00:05 and header
        /// 10:00:00 gives 5 seconds.
        /// </summary>
        TimeSpan timeSpan;

        /// <summary>
        /// Rejects the request unless the header names an existing BizApp and verifies against that
        /// app's key. It throws before any method's try block, so a failed check skips SetAuth.
        /// </summary>
        void CheckAuth()
        {
            if (AuthHeader == null) throw new SSOException("没有验证头！");

            if (AuthHeader.AppID <= 0) throw new SSOException("没有设置应用系统！");

            BizApp app = BizApp.FindByID(AuthHeader.AppID);
            if (app == null) throw new SSOException("没有找到应用系统！");

            if (!AuthHeader.VerifyData(app.Key)) throw new SSOException("身份验证失败！");

            timeSpan = DateTime.Now - AuthHeader.Time;
        }

        /// <summary>
        /// Uses the offset from CheckAuth to convert server time back to the caller's clock. In the
        /// 5-second example, the header gets server now minus 5 seconds and is then signed with the
        /// app key.
        /// </summary>
        void SetAuth()
        {
            if (AuthHeader == null) throw new SSOException("没有验证头！");

            if (AuthHeader.AppID <= 0) throw new SSOException("没有设置应用系统！");

            BizApp app = BizApp.FindByID(AuthHeader.AppID);
            if (app == null) throw new SSOException("没有找到应用系统！");

            AuthHeader.Time = DateTime.Now.Subtract(timeSpan);
            AuthHeader.SignData(app.Key);
        }
#endregion

#region 用户
        /// <summary>
        /// Reads AuthHeader without a null check, so it relies on CheckAuth having run first. The
        /// cached session found by the token must belong to the same UserID as the header.
        /// </summary>
        void CheckUserAuth()
        {
            if (AuthHeader.UserID <= 0) throw new SSOException("没有设置用户编号！");

            // 验证用户
            String token = AuthHeader.Token;
            if (String.IsNullOrEmpty(token)) throw new SSOException("没有系统令牌！");

            UserMember um = UserMember.HttpState.GetCache(token);
            if (um == null) throw new SSOException("用户身份验证失败！");
            if (um.ID != AuthHeader.UserID) throw new SSOException("用户身份验证失败！");
        }
#endregion

#region Login and Reg

        [WebMethod(Description = "登录")]
        [SoapHeader("AuthHeader", Direction = SoapHeaderDirection.InOut)]
        public String Login(String account, String password, Int32 hashTimes)
        {
            CheckAuth();
            try
            {
                // Returns null when the login fails. The header is still re-signed in the finally
                // block.
                UserMember um = UserMember.Login(account, password, hashTimes, AuthHeader.AppID);
                if (um == null) return null;

                // 剔除敏感信息
                um.CutNotSafe();

                // 返回Xml格式
                return um.ToXml();
            }
            finally
            {
                // 设置验证
                SetAuth();
            }
        }

        [WebMethod(Description = "注册")]
        [SoapHeader("AuthHeader", Direction = SoapHeaderDirection.InOut)]
        public String Reg(String account, String password, String nickName, Int32 appID)
        {
            CheckAuth();
            try
            {
                UserMember um = UserMember.Reg(account, password, nickName, appID);
                if (um == null) return null;

                // 返回Xml格式
                return um.ToXml();
            }
            finally
            {
                // 设置验证
                SetAuth();
            }
        }

        /// <summary>
        /// 判断一个字符串是否为合法数字(指INT类型)
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        static Boolean isNumber(String s)
        {
            Int32 n = 0;
            foreach (Char var in s.ToCharArray())
            {
                if (Char.IsNumber(var)) n++;
                else
                {
                    n = -1;
                    break;
                }
            }
            if (n <= 0) return false; else return true;
        }

        [WebMethod(Description = "注册2")]
        [SoapHeader("AuthHeader", Direction = SoapHeaderDirection.InOut)]
        public Int32 Regist(String account, String password, String nickName, String truename, Int32 appID)
        {
            CheckAuth();

            UserMember um = null;
            string name = string.Empty;
            try
            {
                // A 15- or 18-char account that is all digits, or that ends in x or X, is looked
                // up as an ID card number. Any other account is looked up as a user name. The
                // chosen label is passed on to Reg.
                if (account.Length == 15 || account.Length == 18)
                {
                    if (isNumber(account) || account.EndsWith("x", StringComparison.OrdinalIgnoreCase))
                    {
                        um = UserMember.FindByIDCardNumber(account);
                        name = "身份证";
                    }
                }
                if (String.IsNullOrEmpty(name))
                {
                    um = UserMember.FindByAccount(account);
                    name = "用户名";
                }

                if (um != null) return um.ID;
                return UserMember.Reg(account, password, nickName, truename, appID, name).ID;
            }
            finally
            {
                // 设置验证
                SetAuth();
            }
        }

#endregion

#region 用户操作

        [WebMethod(Description= "用户获取自身的详细信息")]
        [SoapHeader("AuthHeader", Direction = SoapHeaderDirection.InOut)]
        public String FindUserDetail()
        {
            CheckAuth();
            CheckUserAuth();

            try
            {
                UserMember um = UserMember.FindByID(AuthHeader.UserID );

                if (um == null) return null;

                um.CutNotSafe();

                return um.ToXml();
            }
            finally
            {
                // 设置验证
                SetAuth();
            }
        }

        [WebMethod(Description = "保存用户详细信息")]
        [SoapHeader("AuthHeader", Direction = SoapHeaderDirection.InOut)]
        public Int32 UpdateUser(String data)
        {
            CheckAuth();
            CheckUserAuth();

            try
            {
            // Returns 0 if the XML doesn't parse, if it names a different user than the header, or
            // if the stored user is missing.
            UserMember um = UserMember.FromXml(data);
            if (um == null) return 0;

            // 只能修改当前用户
            if (um.ID != AuthHeader.UserID) return 0;

            UserMember cur = UserMember.FindByID(AuthHeader.UserID);
            if (cur == null) return 0;

                // The change is applied to the stored record rather than to the parsed object.
                return UserMember.CompareAndUpdateUserInfo(cur, um);
            }
            finally
            {
                // 设置验证
                SetAuth();
            }
        }

        [WebMethod(Description = "删除账户")]
        [SoapHeader("AuthHeader", Direction = SoapHeaderDirection.InOut)]
        public Int32 DeleteUser(Int32 id)
        {
            CheckAuth();
            CheckUserAuth();

            try
            {
                // The id parameter must equal the header's user ID. Otherwise 0 is returned and
                // nothing is deleted.
                UserMember um = UserMember.FindByKey(id);
                if (um == null) return 0;

                // 只能删除当前用户
                if (um.ID != AuthHeader.UserID) return 0;

                return um.Delete();
            }
            finally
            {
                // 设置验证
                SetAuth();
            }
        }
#endregion
    }
}

/*
 * Represents a user account stored on a remote SSO server and keeps the signed-in user for the
 * current web request. Current first looks in HttpState. Otherwise it either starts a Processor
 * login or, when the server has sent the browser back with a Result parameter, checks the reply
 * with Processor.EndAuth and stores a user built from it. Remote operations go through
 * RemoteInvoke, which gets a SOAP proxy whose header carries this user's ID and tokens, signed
 * with PrivateKey. The indexer and GetProperties let SSORefresh copy the DataObjectField
 * properties from a freshly loaded copy.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.ComponentModel;
using System.Web;
using System.Xml.Serialization;
using NewLife.SSO;
using NewLife.Log;
using NewLife.Configuration;
using NewLife.Web;
using NewLife.Xml;
using System.Web.Services.Protocols;
using NewLife.SSOClient.Server;

namespace NewLife.SSOClient
{
    /// <summary>用户</summary>
    [Serializable]
    [Description("用户")]
    [DataObject]
    public class UserMember : XmlEntity<UserMember>, IUserMember
    {
        #region 属性
        /// <summary>
        /// Set only by GetLoginState after a successful EndAuth. It supplies the tokens that
        /// GetUserService puts in the header.
        /// </summary>
        private SSOResponse _Response;
        /// <summary>
        /// XmlIgnore keeps the response out of XmlSerializer output, so it is not sent with the
        /// user data.
        /// </summary>
        [XmlIgnore]
        public SSOResponse Response
        {
            get { return _Response; }
            set { _Response = value; }
        }
        #endregion

        #region 方法
        #region 登录检查

        /// <summary>注册</summary>
        /// <param name="account">账号</param>
        /// <param name="password">明文密码</param>
        /// <param name="nickName">昵称</param>
        /// <returns></returns>
        public static UserMember Reg(String account, String password, String nickName)
        {
            if (String.IsNullOrEmpty(account)) throw new ArgumentNullException("account");
            if (String.IsNullOrEmpty(password)) throw new ArgumentNullException("password");

            // The callback runs synchronously inside RemoteInvoke, so xml is filled in before Load
            // reads it. The throwaway user has ID 0 and no Response, so the header carries no user
            // identity.
            String xml = null;
            new UserMember().RemoteInvoke((service) => { xml = service.Reg(account, password, nickName, SSOClientConfig.Current.AppID); });

            return Load(xml);
        }

        /// <summary>注册</summary>
        /// <param name="account"></param>
        /// <param name="password"></param>
        /// <param name="nickName"></param>
        /// <param name="truename"></param>
        /// <returns></returns>
        public static Int32 Reg(String account, String password, String nickName, String truename, Int32 appID)
        {
            // Unlike the other remote calls, this one uses the proxy directly instead of
            // RemoteInvoke, so a SoapException reaches the caller without conversion or logging.
            // An appID below 1 is rejected before any call is made.
            if (String.IsNullOrEmpty(account)) throw new ArgumentNullException("account", "账号信息不能为空！");
            if (String.IsNullOrEmpty(password)) throw new ArgumentNullException("password", "账号信息不能为空！");
            if (appID < 1) throw new ArgumentOutOfRangeException("appID", "引用程序编号无效！");

            UserMember user = new UserMember();
            return user.GetUserService().Regist(account, password, nickName, truename, appID);
        }

        private static UserMember Login(String account, String password, Int32 hashTimes)
        {
            if (String.IsNullOrEmpty(account)) throw new ArgumentNullException("account");
            if (String.IsNullOrEmpty(password)) throw new ArgumentNullException("password");

            // Forwards to the public overload with the AppID from the configuration.
            return Login(account, password, hashTimes, SSOClientConfig.Current.AppID);
        }

        /// <summary>登录</summary>
        /// <param name="account"></param>
        /// <param name="password"></param>
        /// <param name="hashTimes"></param>
        /// <returns></returns>
        public static UserMember Login(String account, String password, Int32 hashTimes, Int32 appID)
        {
            // The account, password and hashTimes are passed to the server unchanged. The XML the
            // server returns is loaded into a new UserMember, which has no Response set.
            String xml = null;
            UserMember user = new UserMember();
            user.RemoteInvoke((service) =>
            {
                // The server takes the application from the header, so the header is signed again for appID.
                SSOAuthHeader header = service.SSOAuthHeaderValue;
                header.AppID = appID;
                // GetUserService has already signed the header with the configured AppID. Because
                // the signed text includes AppID, the signature must be computed again after the
                // change or the server would reject it.
                header.Sign = SSORSA.SignData(user.GetData(header), SSOClientConfig.Current.PrivateKey);
                xml = service.Login(account, password, hashTimes);
            });

            return Load(xml);
        }
        #endregion
        #endregion

        #region 静态当前对象
        private const String CurrentKey = "SSOUser";
        private static HttpState<UserMember> _httpState;
        /// <summary>Http状态</summary>
        public static HttpState<UserMember> HttpState
        {
            get
            {
                if (_httpState != null) return _httpState;

                _httpState = new HttpState<UserMember>(CurrentKey);
                // Whatever else HttpState does with this delegate, passing null to it starts an
                // SSO logout, so clearing the current user also signs the user out at the server.
                // The delegate always returns true.
                _httpState.Save = (entity) =>
                {
                    if (entity == null) Processor.Current.Logout();
                    return true;
                };

                return _httpState;
            }
            set { _httpState = value; }
        }

        /// <summary>当前用户</summary>
        public static UserMember Current
        {
            // A user already stored, or the debug user, wins. Only when neither exists does the
            // getter start or finish the SSO exchange, which may redirect the browser.
            get { return CurrentNoSSO ?? GetLoginState(); }
            // Goes through HttpState, so assigning null triggers the logout set up in its Save
            // callback.
            set { HttpState.Current = value; }
        }

        /// <summary>获取当前已登录用户，不激发OAuth</summary>
        public static UserMember CurrentNoSSO
        {
            get
            {
                UserMember user = HttpState.Get();
                if (user != null) return user;

                // Debug fallback: with XTrace.Debug on and NewLife.DebugSSOUserID set to, for
                // example, 5, a user with ID 5 and account "Test" is created and stored without
                // contacting the server. An ID of 0 or below disables this.
                if (XTrace.Debug)
                {
                    Int32 id = Config.GetConfig<Int32>("NewLife.DebugSSOUserID");
                    if (id > 0)
                    {
                        user = new UserMember();
                        user.ID = id;
                        user.Account = "Test";
                        HttpState.Set(user);
                        return user;
                    }
                }

                return null;
            }
        }

        static UserMember GetLoginState()
        {
            // The SSO server adds Result to the return address, so its absence means this request
            // has not yet been through the server.
            String result = HttpContext.Current.Request.QueryString["Result"];
            if (String.IsNullOrEmpty(result))
            {
                // The redirect ends the response, so this returns null only when an OnRequesting
                // handler takes over instead.
                Processor.Current.Login();
            }
            else
            {
                SSOResponse response = null;
                try
                {
                    response = Processor.Current.EndAuth();
                }
                catch
                {
                    // Any failure in EndAuth, such as a timeout, a bad signature or a token
                    // mismatch, is treated as not logged in instead of being reported.
                    return null;
                }
                if (response.Result == SSOResult.Success)
                {
                    UserMember user = new UserMember();
                    user.ID = response.UserID;
                    user.Account = response.Account;
                    user.Response = response;
                    // Stores the user through HttpState, so later reads of Current in this session
                    // find it without another round trip.
                    Current = user;
                    return user;
                }
                else
                {
                    String msg = String.Format("SSO错误：{0}", result);
                    XTrace.WriteLine(msg);
                    // A response that passed every check but reports a result other than Success
                    // is logged and thrown, with the raw Result parameter in the message.
                    throw new Exception(msg);
                }
            }
            return null;
        }

        /// <summary>发起请求登录</summary>
        public static void SSOLogin()
        {
            Processor.Current.Login();
        }

        /// <summary>发起请求注销</summary>
        public static void SSOLogout()
        {
            Processor.Current.Logout();
        }

        /// <summary>发起请求修改密码</summary>
        public static void SSOChange()
        {
            Processor.Current.Change();
        }
        #endregion

        #region 辅助
        /// <summary>哈希字符串</summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static String Hash(String str)
        {
            // A null str makes GetBytes throw.
            Byte[] buf = Encoding.UTF8.GetBytes(str);

            MD5 md5 = new MD5CryptoServiceProvider();
            buf = md5.ComputeHash(buf);
            // MD5 gives 16 bytes. BitConverter writes them as pairs such as "0A-1B-…", and
            // removing the dashes leaves 32 uppercase hex characters.
            return BitConverter.ToString(buf).Replace("-", null);
        }
        #endregion

        #region 远程用户操作服务
        private List<PropertyInfo> GetProperties()
        {
            PropertyInfo[] ps = this.GetType().GetProperties();
            List<PropertyInfo> list = new List<PropertyInfo>();
            foreach (PropertyInfo item in ps)
            {
                // Only properties marked DataObjectField are copied by SSORefresh, so Response and
                // the indexer are excluded.
                if (Attribute.IsDefined(item, typeof(DataObjectFieldAttribute))) list.Add(item);
            }

            return list;
        }

        private SSOService GetUserService()
        {
            SSOService service = Processor.GetService();
            SSOAuthHeader header = service.SSOAuthHeaderValue;
            // ID is 0 on a user that has not been loaded. The tokens are only present when the
            // user came from a successful EndAuth, where UserToken holds the raw SessionID.
            header.UserID = ID;
            if (Response != null)
            {
                header.UserToken = Response.UserToken;
                header.Token = Response.Token;
            }
            // Signing comes last, because the signed text covers AppID, Token, UserID, UserToken
            // and Time as set above.
            header.Sign = SSORSA.SignData(GetData(header), SSOClientConfig.Current.PrivateKey);

            return service;
        }

        private String GetData(SSOAuthHeader header)
        {
            // String.Format writes null as an empty string, so a missing token gives "Token=,".
            // Time is formatted to whole seconds, so its fractional part is not covered by the
            // signature.
            String src = String.Format("AppID={0},Token={1},UserID={2},UserToken={3},Time={4:yyyy-MM-dd HH:mm:ss}", header.AppID, header.Token, header.UserID, header.UserToken, header.Time);

            return src;
        }

        private delegate void ServiceCallback(SSOService service);

        private void RemoteInvoke(ServiceCallback callback)
        {
            // A new proxy with a freshly timed and signed header is built for each call.
            SSOService service = GetUserService();
            try
            {
                // With a null callback the header is still built, but no call is made.
                if (callback != null) callback(service);
            }
            catch (SoapException ex)
            {
                Exception ex2 = SoapHelper.CreateRawException(ex);
                if (ex2 == null) ex2 = ex;
                XTrace.WriteLine(ex2.ToString());
                // Only SoapException is converted. Any other exception from the callback
                // propagates unchanged and is not logged here.
                throw ex2;
            }
        }

        /// <summary>刷新数据</summary>
        public void SSORefresh()
        {
            String xml = null;

            RemoteInvoke(
                (service) =>
                {
                    xml = service.FindUserDetail();
                }
            );

            // An empty reply or one that does not load leaves this object unchanged.
            if (String.IsNullOrEmpty(xml)) return;

            UserMember entity = Load(xml);
            if (entity == null) return;

            // 遍历属性，然后赋值给当前对象
            List<PropertyInfo> props = this.GetProperties();
            foreach (PropertyInfo pi in props)
            {
                String name = pi.Name;
                // Values pass through the indexer's setter, which writes the backing fields
                // through Convert. ID is copied as well, so this object takes the server's ID.
                this[name] = entity[name];
            }
        }

        /// <summary>更新当前数据</summary>
        /// <returns></returns>
        public Int32 SSOUpdate()
        {
            // The whole object is serialized, so fields that were never loaded are sent with their
            // default values.
            String xml = ToXml();

            Int32 rs = 0;

            RemoteInvoke(
                (service) =>
                {
                    // rs stays 0 only if the call throws, in which case the exception leaves this
                    // method first.
                    rs = service.UpdateUser(xml);
                }
            );

            return rs;
        }

        /// <summary>删除指定编号的实体</summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public Int32 SSODelete(Int32 id)
        {
            // The id to delete is the argument, not this object's ID. The header still identifies
            // the caller by this object's ID.
            if (id < 1) throw new ArgumentOutOfRangeException("SSOUserID", "无效的登录编号！");

            Int32 rs = 0;

            RemoteInvoke(
                (service) =>
                {
                    rs = service.DeleteUser(id);
                }
            );

            return rs;
        }
        #endregion

        #region 属性
        /// <summary>
        /// ID is the only field marked as primary key and identity in DataObjectField. Every other
        /// data field is marked nullable with the length given in its attribute.
        /// </summary>
        private Int32 _ID;
        ///<summary>编号</summary>
        [Description("编号")]
        [DataObjectField(true, true, false, 10)]
        public Int32 ID
        {
            get { return _ID; }
            set { _ID = value; }
        }

        private String _Account;
        ///<summary>账号</summary>
        [Description("账号")]
        [DataObjectField(false, false, true, 50)]
        public String Account
        {
            get { return _Account; }
            set { _Account = value; }
        }

        private String _Password;
        ///<summary>密码</summary>
        [Description("密码")]
        [DataObjectField(false, false, true, 50)]
        public String Password
        {
            get { return _Password; }
            set { _Password = value; }
        }

        private String _NickName;
        ///<summary>昵称</summary>
        [Description("昵称")]
        [DataObjectField(false, false, true, 50)]
        public String NickName
        {
            get { return _NickName; }
            set { _NickName = value; }
        }

        private String _TrueName;
        ///<summary>真实姓名</summary>
        [Description("真实姓名")]
        [DataObjectField(false, false, true, 50)]
        public String TrueName
        {
            get { return _TrueName; }
            set { _TrueName = value; }
        }

        private Boolean _Sex;
        ///<summary>性别</summary>
        [Description("性别")]
        [DataObjectField(false, false, true, 1)]
        public Boolean Sex
        {
            get { return _Sex; }
            set { _Sex = value; }
        }

        private DateTime _Birthday;
        ///<summary>生日</summary>
        [Description("生日")]
        [DataObjectField(false, false, true, 23)]
        public DateTime Birthday
        {
            get { return _Birthday; }
            set { _Birthday = value; }
        }

        private String _IDCard;
        ///<summary>身份证</summary>
        [Description("身份证")]
        [DataObjectField(false, false, true, 50)]
        public String IDCard
        {
            get { return _IDCard; }
            set { _IDCard = value; }
        }

        private String _Mail;
        ///<summary>邮箱</summary>
        [Description("邮箱")]
        [DataObjectField(false, false, true, 50)]
        public String Mail
        {
            get { return _Mail; }
            set { _Mail = value; }
        }

        private String _Phone;
        ///<summary>电话</summary>
        [Description("电话")]
        [DataObjectField(false, false, true, 50)]
        public String Phone
        {
            get { return _Phone; }
            set { _Phone = value; }
        }

        private String _QQ;
        ///<summary>QQ</summary>
        [Description("QQ")]
        [DataObjectField(false, false, true, 50)]
        public String QQ
        {
            get { return _QQ; }
            set { _QQ = value; }
        }

        private Boolean _IsEnable;
        ///<summary>启用</summary>
        [Description("启用")]
        [DataObjectField(false, false, true, 1)]
        public Boolean IsEnable
        {
            get { return _IsEnable; }
            set { _IsEnable = value; }
        }

        private DateTime _StartTime;
        ///<summary>开始时间</summary>
        [Description("开始时间")]
        [DataObjectField(false, false, true, 23)]
        public DateTime StartTime
        {
            get { return _StartTime; }
            set { _StartTime = value; }
        }

        private DateTime _EndTime;
        ///<summary>结束时间</summary>
        [Description("结束时间")]
        [DataObjectField(false, false, true, 23)]
        public DateTime EndTime
        {
            get { return _EndTime; }
            set { _EndTime = value; }
        }

        private DateTime _RegTime;
        ///<summary>注册时间</summary>
        [Description("注册时间")]
        [DataObjectField(false, false, true, 23)]
        public DateTime RegTime
        {
            get { return _RegTime; }
            set { _RegTime = value; }
        }

        private Int32 _Logins;
        ///<summary>登录次数</summary>
        [Description("登录次数")]
        [DataObjectField(false, false, true, 10)]
        public Int32 Logins
        {
            get { return _Logins; }
            set { _Logins = value; }
        }

        private DateTime _LastLogin;
        ///<summary>最后登录时间</summary>
        [Description("最后登录时间")]
        [DataObjectField(false, false, true, 23)]
        public DateTime LastLogin
        {
            get { return _LastLogin; }
            set { _LastLogin = value; }
        }

        private String _LastLoginIP;
        ///<summary>最后登录IP</summary>
        [Description("最后登录IP")]
        [DataObjectField(false, false, true, 50)]
        public String LastLoginIP
        {
            get { return _LastLoginIP; }
            set { _LastLoginIP = value; }
        }

        private String _Quertion;
        ///<summary>问题</summary>
        [Description("问题")]
        [DataObjectField(false, false, true, 50)]
        public String Quertion
        {
            get { return _Quertion; }
            set { _Quertion = value; }
        }

        private String _Answer;
        ///<summary>答案</summary>
        [Description("答案")]
        [DataObjectField(false, false, true, 50)]
        public String Answer
        {
            get { return _Answer; }
            set { _Answer = value; }
        }

        private String _Description;
        ///<summary>描述</summary>
        [Description("描述")]
        [DataObjectField(false, false, true, 2000)]
        public String Description
        {
            get { return _Description; }
            set { _Description = value; }
        }
        #endregion

        #region 获取/设置 字段值
        /// <summary>获取/设置 字段值</summary>
        /// <param name="name">字段名</param>
        /// <returns></returns>
        public Object this[String name]
        {
            get
            {
                // Names must match exactly, including case, and any unknown name returns null.
                switch (name)
                {
                    case "ID": return ID;
                    case "Account": return Account;
                    case "Password": return Password;
                    case "NickName": return NickName;
                    case "TrueName": return TrueName;
                    case "Sex": return Sex;
                    case "Birthday": return Birthday;
                    case "IDCard": return IDCard;
                    case "Mail": return Mail;
                    case "Phone": return Phone;
                    case "QQ": return QQ;
                    case "IsEnable": return IsEnable;
                    case "StartTime": return StartTime;
                    case "EndTime": return EndTime;
                    case "RegTime": return RegTime;
                    case "Logins": return Logins;
                    case "LastLogin": return LastLogin;
                    case "LastLoginIP": return LastLoginIP;
                    case "Quertion": return Quertion;
                    case "Answer": return Answer;
                    case "Description": return Description;
                    default: return null;
                }
            }
            set
            {
                // Unknown names are ignored. A null value becomes 0, false, DateTime.MinValue or,
                // for strings, String.Empty rather than null, because that is what Convert returns
                // for null. A value that cannot be converted throws.
                switch (name)
                {
                    case "ID": _ID = Convert.ToInt32(value); break;
                    case "Account": _Account = Convert.ToString(value); break;
                    case "Password": _Password = Convert.ToString(value); break;
                    case "NickName": _NickName = Convert.ToString(value); break;
                    case "TrueName": _TrueName = Convert.ToString(value); break;
                    case "Sex": _Sex = Convert.ToBoolean(value); break;
                    case "Birthday": _Birthday = Convert.ToDateTime(value); break;
                    case "IDCard": _IDCard = Convert.ToString(value); break;
                    case "Mail": _Mail = Convert.ToString(value); break;
                    case "Phone": _Phone = Convert.ToString(value); break;
                    case "QQ": _QQ = Convert.ToString(value); break;
                    case "IsEnable": _IsEnable = Convert.ToBoolean(value); break;
                    case "StartTime": _StartTime = Convert.ToDateTime(value); break;
                    case "EndTime": _EndTime = Convert.ToDateTime(value); break;
                    case "RegTime": _RegTime = Convert.ToDateTime(value); break;
                    case "Logins": _Logins = Convert.ToInt32(value); break;
                    case "LastLogin": _LastLogin = Convert.ToDateTime(value); break;
                    case "LastLoginIP": _LastLoginIP = Convert.ToString(value); break;
                    case "Quertion": _Quertion = Convert.ToString(value); break;
                    case "Answer": _Answer = Convert.ToString(value); break;
                    case "Description": _Description = Convert.ToString(value); break;
                    default: break;
                }
            }
        }
        #endregion
    }
}

/*
 * Database entity for a user account, bound by XCode to the UserMember table on the SSO
 * connection, with login, registration and profile-update rules in static methods. Login and Reg
 * look the account up with FindByAccount, hash passwords with DataHelper.Hash, record each attempt
 * through WriteLog and save the row; Login also updates the login counters.
 * CompareAndUpdateUserInfo copies only EditableFields across through the string indexer, whose
 * names come from the nested _ class. CutNotSafe strips the password and answer from an instance
 * about to leave the server, and the signed-in user is kept in HttpState and read or replaced
 * through Current.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.ComponentModel;

using XCode;
using XCode.Configuration;

using NewLife.SSO;
using NewLife.Security;
using NewLife.Web;

namespace NewLife.SSOServer.Entities
{
    /// <summary>UserMember</summary>
    /// <remarks>Same property names as the client's UserMember (002), so the XML of one loads into the other.</remarks>
    [Serializable]
    [DataObject]
    [Description("用户")]
    [BindTable("UserMember", Description = "用户", ConnName = "SSO")]
    public class UserMember : Entity<UserMember>
    {
        #region 当前用户
        /// <summary>
        /// One static instance shared by all requests; Current reads and writes through it, so both
        /// always refer to the same store.
        /// </summary>
        private static HttpState<UserMember> _HttpState = new HttpState<UserMember>("SSOUser");
        /// <summary>Http状态：按会话保存当前用户，GetCache按服务端会话编号找回该会话的用户</summary>
        public static HttpState<UserMember> HttpState
        {
            get { return _HttpState; }
        }

        /// <summary>当前登录用户</summary>
        public static UserMember Current
        {
            // Both accessors pass straight through to HttpState, so this property keeps no state
            // of its own.
            get { return HttpState.Current; }
            set { HttpState.Current = value; }
        }
        #endregion

        #region 登录/注册
        /// <summary>登录</summary>
        /// <param name="account">账号</param>
        /// <param name="password">密码，调用方已做过hashTimes次Hash</param>
        /// <param name="hashTimes">密码已做过的Hash次数，0为明文</param>
        /// <param name="appID">应用系统编号，记入日志</param>
        /// <returns>账号不存在、已禁用或密码不对时为null</returns>
        public static UserMember Login(String account, String password, Int32 hashTimes, Int32 appID)
        {
            // An empty account or password is an error here, not a failed login: the caller gets
            // ArgumentNullException and no log entry is written.
            if (String.IsNullOrEmpty(account)) throw new ArgumentNullException("account");
            if (String.IsNullOrEmpty(password)) throw new ArgumentNullException("password");

            // An unknown account returns null before anything is logged, because WriteLog needs a
            // user row.
            UserMember user = FindByAccount(account);
            if (user == null) return null;

            // 库里的密码做过一次Hash（与客户端UserMember.Hash同一MD5），两边补到同样的次数再比较
            String pwd = user.Password;
            // Evens out the hash counts against the stored Hash(plain), which has had one round.
            // With hashTimes 0, the first loop gives password one round and pwd gets none, so both
            // are Hash(plain). With hashTimes 3, the first loop does nothing and pwd gets two more
            // rounds, so both are Hash(Hash(Hash(plain))).
            for (Int32 i = hashTimes; i < 1; i++) password = DataHelper.Hash(password);
            for (Int32 i = 1; i < hashTimes; i++) pwd = DataHelper.Hash(pwd);

            // A disabled account fails even with the right password, and the attempt is still
            // logged as failed.
            Boolean ok = user.IsEnable && pwd == password;
            // Logged before the counters change, for successes and failures alike.
            WriteLog(user, appID, "登录", ok);
            if (!ok) return null;

            // Only a successful login reaches here; the counter, the server's current time and
            // WebHelper.UserHost for this request are stored in one Save call.
            user.Logins++;
            user.LastLogin = DateTime.Now;
            user.LastLoginIP = WebHelper.UserHost;
            user.Save();

            return user;
        }

        /// <summary>注册</summary>
        /// <param name="account">账号</param>
        /// <param name="password">明文密码</param>
        /// <param name="nickName">昵称</param>
        /// <param name="appID">应用系统编号</param>
        /// <returns></returns>
        public static UserMember Reg(String account, String password, String nickName, Int32 appID)
        {
            // Plain user-name registration: no real name is given, and kind 用户名 leaves IDCard
            // unset.
            return Reg(account, password, nickName, null, appID, "用户名");
        }

        /// <summary>注册</summary>
        /// <param name="account">账号</param>
        /// <param name="password">明文密码</param>
        /// <param name="nickName">昵称</param>
        /// <param name="trueName">真实姓名</param>
        /// <param name="appID">应用系统编号</param>
        /// <param name="kind">账号类别：用户名，或身份证（账号即身份证号）</param>
        /// <returns></returns>
        public static UserMember Reg(String account, String password, String nickName, String trueName, Int32 appID, String kind)
        {
            if (String.IsNullOrEmpty(account)) throw new ArgumentNullException("account");
            if (String.IsNullOrEmpty(password)) throw new ArgumentNullException("password");
            // Duplicates are refused before anything is built; SSOException carries the message
            // back to the caller.
            if (FindByAccount(account) != null) throw new SSOException("账号已存在！");

            UserMember user = new UserMember();
            user.Account = account;
            // Stored after one round of DataHelper.Hash, the form Login compares against; the
            // plain password is not kept.
            user.Password = DataHelper.Hash(password);
            user.NickName = nickName;
            user.TrueName = trueName;
            // For an ID-card registration the account itself is the card number, so
            // FindByIDCardNumber can then find the user by it; any other kind leaves IDCard null.
            if (kind == "身份证") user.IDCard = account;
            // New accounts start enabled, which Login requires; Logins and the last-login fields
            // keep their defaults until the first successful login.
            user.IsEnable = true;
            user.RegTime = DateTime.Now;
            // Saved before logging, so the log entry refers to the row as stored.
            user.Save();

            WriteLog(user, appID, "注册", true);

            return user;
        }

        static void WriteLog(UserMember user, Int32 appID, String action, Boolean isSuccess)
        {
            // Builds one log entry from the user, the application found by appID, the action text
            // and the outcome, and saves it at once.
            Log.Create(user, BizApp.FindByID(appID), action, isSuccess).Save();
        }
        #endregion

        #region 资料
        /// <summary>用户自己可改的资料；密码和答案（CutNotSafe剔除的）、账号、状态与登录记录不在其中</summary>
        static readonly String[] EditableFields = { _.NickName, _.TrueName, _.Sex, _.Birthday, _.IDCard, _.Mail, _.Phone, _.QQ, _.Quertion, _.Description };

        /// <summary>比较并把changed中用户可改的资料更新到cur，有改动才保存</summary>
        /// <param name="cur">库中的用户</param>
        /// <param name="changed">客户端提交的用户</param>
        /// <returns>保存的行数，没有改动时为0</returns>
        public static Int32 CompareAndUpdateUserInfo(UserMember cur, UserMember changed)
        {
            // n counts the fields that differ; it only decides whether Save is called.
            Int32 n = 0;
            foreach (String name in EditableFields)
            {
                // Object.Equals compares the boxed values, so equal strings, booleans and dates
                // count as unchanged, and two nulls are equal too.
                if (Object.Equals(cur[name], changed[name])) continue;

                // Goes through the indexer setter, which writes the backing field directly rather
                // than through the property setter.
                cur[name] = changed[name];
                n++;
            }
            // Example: only Mail and Phone differ, so n is 2 and the result is whatever Save
            // reports; if nothing differs, the database is not touched and 0 comes back.
            return n > 0 ? cur.Save() : 0;
        }

        /// <summary>剔除敏感信息（密码与答案），发给客户端之前调用</summary>
        public void CutNotSafe()
        {
            // Nulls the two fields on this instance only, through their setters; the stored row
            // keeps its values unless this instance is saved.
            Password = null;
            Answer = null;
        }
        #endregion

        #region 属性
        /// <summary>
        /// Primary key; DataObjectField marks it as key, identity and not nullable. FindByID treats
        /// 0 and below as no user.
        /// </summary>
        private Int32 _ID;
        /// <summary>编号</summary>
        [Description("编号")]
        [DataObjectField(true, true, false, 10)]
        [BindColumn("ID", Description = "编号", DefaultValue = "", Order = 1)]
        public Int32 ID
        {
            get { return _ID; }
            set { if (OnPropertyChange("ID", value)) _ID = value; }
        }

        /// <summary>
        /// Looked up by FindByAccount in Login and Reg, and Reg refuses a second row with the same
        /// value. It is not in EditableFields, so CompareAndUpdateUserInfo never changes it.
        /// </summary>
        private String _Account;
        /// <summary>账号</summary>
        [Description("账号")]
        [DataObjectField(false, false, true, 50)]
        [BindColumn("Account", Description = "账号", DefaultValue = "", Order = 2)]
        public String Account
        {
            get { return _Account; }
            set { if (OnPropertyChange("Account", value)) _Account = value; }
        }

        /// <summary>
        /// Holds DataHelper.Hash of the plain password; it is set by Reg, compared in Login and
        /// cleared by CutNotSafe.
        /// </summary>
        private String _Password;
        /// <summary>密码</summary>
        [Description("密码")]
        [DataObjectField(false, false, true, 50)]
        [BindColumn("Password", Description = "密码", DefaultValue = "", Order = 3)]
        public String Password
        {
            get { return _Password; }
            set { if (OnPropertyChange("Password", value)) _Password = value; }
        }

        private String _NickName;
        /// <summary>昵称</summary>
        [Description("昵称")]
        [DataObjectField(false, false, true, 50)]
        [BindColumn("NickName", Description = "昵称", DefaultValue = "", Order = 4)]
        public String NickName
        {
            get { return _NickName; }
            set { if (OnPropertyChange("NickName", value)) _NickName = value; }
        }

        private String _TrueName;
        /// <summary>真实姓名</summary>
        [Description("真实姓名")]
        [DataObjectField(false, false, true, 50)]
        [BindColumn("TrueName", Description = "真实姓名", DefaultValue = "", Order = 5)]
        public String TrueName
        {
            get { return _TrueName; }
            set { if (OnPropertyChange("TrueName", value)) _TrueName = value; }
        }

        /// <summary>
        /// A Boolean, so only two states are stored; a null written through the indexer becomes
        /// false.
        /// </summary>
        private Boolean _Sex;
        /// <summary>性别</summary>
        [Description("性别")]
        [DataObjectField(false, false, true, 1)]
        [BindColumn("Sex", Description = "性别", DefaultValue = "", Order = 6)]
        public Boolean Sex
        {
            get { return _Sex; }
            set { if (OnPropertyChange("Sex", value)) _Sex = value; }
        }

        private DateTime _Birthday;
        /// <summary>生日</summary>
        [Description("生日")]
        [DataObjectField(false, false, true, 23)]
        [BindColumn("Birthday", Description = "生日", DefaultValue = "", Order = 7)]
        public DateTime Birthday
        {
            get { return _Birthday; }
            set { if (OnPropertyChange("Birthday", value)) _Birthday = value; }
        }

        /// <summary>
        /// Filled from the account when Reg runs with kind 身份证, searched by FindByIDCardNumber, and
        /// editable through CompareAndUpdateUserInfo.
        /// </summary>
        private String _IDCard;
        /// <summary>身份证</summary>
        [Description("身份证")]
        [DataObjectField(false, false, true, 50)]
        [BindColumn("IDCard", Description = "身份证", DefaultValue = "", Order = 8)]
        public String IDCard
        {
            get { return _IDCard; }
            set { if (OnPropertyChange("IDCard", value)) _IDCard = value; }
        }

        private String _Mail;
        /// <summary>邮箱</summary>
        [Description("邮箱")]
        [DataObjectField(false, false, true, 50)]
        [BindColumn("Mail", Description = "邮箱", DefaultValue = "", Order = 9)]
        public String Mail
        {
            get { return _Mail; }
            set { if (OnPropertyChange("Mail", value)) _Mail = value; }
        }

        private String _Phone;
        /// <summary>电话</summary>
        [Description("电话")]
        [DataObjectField(false, false, true, 50)]
        [BindColumn("Phone", Description = "电话", DefaultValue = "", Order = 10)]
        public String Phone
        {
            get { return _Phone; }
            set { if (OnPropertyChange("Phone", value)) _Phone = value; }
        }

        private String _QQ;
        /// <summary>QQ</summary>
        [Description("QQ")]
        [DataObjectField(false, false, true, 50)]
        [BindColumn("QQ", Description = "QQ", DefaultValue = "", Order = 11)]
        public String QQ
        {
            get { return _QQ; }
            set { if (OnPropertyChange("QQ", value)) _QQ = value; }
        }

        /// <summary>
        /// Login rejects the account while this is false; Reg sets it true, and it is not in
        /// EditableFields.
        /// </summary>
        private Boolean _IsEnable;
        /// <summary>启用</summary>
        [Description("启用")]
        [DataObjectField(false, false, true, 1)]
        [BindColumn("IsEnable", Description = "启用", DefaultValue = "", Order = 12)]
        public Boolean IsEnable
        {
            get { return _IsEnable; }
            set { if (OnPropertyChange("IsEnable", value)) _IsEnable = value; }
        }

        /// <summary>
        /// Neither Login nor Reg sets or reads StartTime or EndTime; they change only through their
        /// properties or the indexer.
        /// </summary>
        private DateTime _StartTime;
        /// <summary>开始时间</summary>
        [Description("开始时间")]
        [DataObjectField(false, false, true, 23)]
        [BindColumn("StartTime", Description = "开始时间", DefaultValue = "", Order = 13)]
        public DateTime StartTime
        {
            get { return _StartTime; }
            set { if (OnPropertyChange("StartTime", value)) _StartTime = value; }
        }

        private DateTime _EndTime;
        /// <summary>结束时间</summary>
        [Description("结束时间")]
        [DataObjectField(false, false, true, 23)]
        [BindColumn("EndTime", Description = "结束时间", DefaultValue = "", Order = 14)]
        public DateTime EndTime
        {
            get { return _EndTime; }
            set { if (OnPropertyChange("EndTime", value)) _EndTime = value; }
        }

        private DateTime _RegTime;
        /// <summary>注册时间</summary>
        [Description("注册时间")]
        [DataObjectField(false, false, true, 23)]
        [BindColumn("RegTime", Description = "注册时间", DefaultValue = "", Order = 15)]
        public DateTime RegTime
        {
            get { return _RegTime; }
            set { if (OnPropertyChange("RegTime", value)) _RegTime = value; }
        }

        /// <summary>
        /// Raised by one on each successful login and saved along with LastLogin and LastLoginIP.
        /// </summary>
        private Int32 _Logins;
        /// <summary>登录次数</summary>
        [Description("登录次数")]
        [DataObjectField(false, false, true, 10)]
        [BindColumn("Logins", Description = "登录次数", DefaultValue = "", Order = 16)]
        public Int32 Logins
        {
            get { return _Logins; }
            set { if (OnPropertyChange("Logins", value)) _Logins = value; }
        }

        private DateTime _LastLogin;
        /// <summary>最后登录时间</summary>
        [Description("最后登录时间")]
        [DataObjectField(false, false, true, 23)]
        [BindColumn("LastLogin", Description = "最后登录时间", DefaultValue = "", Order = 17)]
        public DateTime LastLogin
        {
            get { return _LastLogin; }
            set { if (OnPropertyChange("LastLogin", value)) _LastLogin = value; }
        }

        private String _LastLoginIP;
        /// <summary>最后登录IP</summary>
        [Description("最后登录IP")]
        [DataObjectField(false, false, true, 50)]
        [BindColumn("LastLoginIP", Description = "最后登录IP", DefaultValue = "", Order = 18)]
        public String LastLoginIP
        {
            get { return _LastLoginIP; }
            set { if (OnPropertyChange("LastLoginIP", value)) _LastLoginIP = value; }
        }

        /// <summary>
        /// Users may edit the question, but Answer is not in EditableFields, so
        /// CompareAndUpdateUserInfo never copies it, and CutNotSafe blanks it.
        /// </summary>
        private String _Quertion;
        /// <summary>问题</summary>
        [Description("问题")]
        [DataObjectField(false, false, true, 50)]
        [BindColumn("Quertion", Description = "问题", DefaultValue = "", Order = 19)]
        public String Quertion
        {
            get { return _Quertion; }
            set { if (OnPropertyChange("Quertion", value)) _Quertion = value; }
        }

        private String _Answer;
        /// <summary>答案</summary>
        [Description("答案")]
        [DataObjectField(false, false, true, 50)]
        [BindColumn("Answer", Description = "答案", DefaultValue = "", Order = 20)]
        public String Answer
        {
            get { return _Answer; }
            set { if (OnPropertyChange("Answer", value)) _Answer = value; }
        }

        /// <summary>
        /// The longest column, at 2000 characters, and user-editable.
        /// </summary>
        private String _Description;
        /// <summary>描述</summary>
        [Description("描述")]
        [DataObjectField(false, false, true, 2000)]
        [BindColumn("Description", Description = "描述", DefaultValue = "", Order = 21)]
        public String Description
        {
            get { return _Description; }
            set { if (OnPropertyChange("Description", value)) _Description = value; }
        }
        #endregion

        #region 获取/设置 字段值
        /// <summary>
        /// 获取/设置 字段值
        /// </summary>
        /// <param name="name">字段名</param>
        /// <returns></returns>
        public override Object this[String name]
        {
            // Maps each column name to its property; a name this class does not know goes to the
            // base entity's indexer. CompareAndUpdateUserInfo reads both users through here.
            get
            {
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
                    default: return base[name];
                }
            }
            // Assigns the backing fields directly, so the property setters' OnPropertyChange is
            // not called. Each value goes through Convert, so a null becomes an empty string, 0,
            // false or DateTime.MinValue, and a value that cannot be converted throws.
            set
            {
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
                    default: base[name] = value; break;
                }
            }
        }
        #endregion

        #region 查找/删除
        /// <summary>
        /// 根据主键查找
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [DataObjectMethod(DataObjectMethodType.Select, false)]
        public static UserMember FindByKey(Int32 id)
        {
            // Queries with one field and one value; the first row wins if several match, and a
            // null or empty list gives null.
            IList<UserMember> list = FindAll(new String[] { _.ID }, new Object[] { id });
            if (list != null && list.Count > 0) return list[0];
            return null;
        }

        /// <summary>根据编号查找</summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public static UserMember FindByID(Int32 id)
        {
            // IDs start above zero, so 0 and negative values return null without a query.
            if (id <= 0) return null;

            return Find(_.ID, id);
        }

        /// <summary>根据账号查找</summary>
        /// <param name="account"></param>
        /// <returns></returns>
        public static UserMember FindByAccount(String account)
        {
            // An empty account returns null without a query.
            if (String.IsNullOrEmpty(account)) return null;

            return Find(_.Account, account);
        }

        /// <summary>根据身份证号查找</summary>
        /// <param name="number"></param>
        /// <returns></returns>
        public static UserMember FindByIDCardNumber(String number)
        {
            if (String.IsNullOrEmpty(number)) return null;

            return Find(_.IDCard, number);
        }
        #endregion

        #region 字段名
        /// <summary>取得用户字段名的快捷方式</summary>
        public class _
        {
            /// <summary>
            /// Each constant equals its property name and the string in the indexer switch.
            /// Renaming a property means changing all three together, or EditableFields and the
            /// finders stop matching.
            /// </summary>
            public const String ID = "ID";
            public const String Account = "Account";
            public const String Password = "Password";
            public const String NickName = "NickName";
            public const String TrueName = "TrueName";
            public const String Sex = "Sex";
            public const String Birthday = "Birthday";
            public const String IDCard = "IDCard";
            public const String Mail = "Mail";
            public const String Phone = "Phone";
            public const String QQ = "QQ";
            public const String IsEnable = "IsEnable";
            public const String StartTime = "StartTime";
            public const String EndTime = "EndTime";
            public const String RegTime = "RegTime";
            public const String Logins = "Logins";
            public const String LastLogin = "LastLogin";
            public const String LastLoginIP = "LastLoginIP";
            public const String Quertion = "Quertion";
            public const String Answer = "Answer";
            public const String Description = "Description";
        }
        #endregion
    }
}

/*
 * Maps the Log table on the SSO connection to an XCode entity that records one action by a user
 * against an application, with its success flag, IP and time. Create builds an unsaved entry by
 * copying ID and name from the given UserMember and BizApp, so a log row keeps those names as they
 * were at logging time. Save fills in the time and the IP when they are unset, then persists. The
 * caller must call Save after Create, because Create writes nothing. Key lookups and deletes build
 * their conditions from the nested _ class.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.ComponentModel;

using XCode;
using XCode.Configuration;

using NewLife.Web;

namespace NewLife.SSOServer.Entities
{
    /// <summary>Log</summary>
    [Serializable]
    [DataObject]
    [Description("日志")]
    [BindTable("Log", Description = "日志", ConnName = "SSO")]
    public class Log : Entity<Log>
    {
        #region 功能

        /// <summary>
        /// Defaults are applied here rather than in Create, so an entry built any other way also
        /// gets a time and an IP when it is saved.
        /// </summary>
        public override int Save()
        {
            // A new DateTime equals DateTime.MinValue, so an OccurTime that was never set is
            // replaced with the local current time, while an explicit time is kept.
            if (OccurTime <= DateTime.MinValue) OccurTime = DateTime.Now;
            // Only a null or empty IP is filled, from WebHelper.UserHost; an IP set by the caller
            // is kept.
            if (String.IsNullOrEmpty(IP)) IP = WebHelper.UserHost;

            // The defaults are assigned before base.Save so that they are written with the row.
            return base.Save();
        }
        #endregion

        #region 获取/设置 字段值
        /// <summary>
        /// 获取编缉使用的日志数据实体
        /// </summary>
        /// <param name="ID"></param>
        /// <returns></returns>
        [DataObjectMethod(DataObjectMethodType.Select, false)]
        public static Log FindByKeyForEdit(Int32 ID)
        {
            Log entity = Log.FindByKey(ID);
            // A missing ID gives a new, unsaved Log instead of null.
            if (entity == null) entity = new Log();

            return entity;
        }

        /// <summary>
        /// 获取/设置 字段值
        /// </summary>
        /// <param name="name">字段名</param>
        /// <returns></returns>
        public override Object this[String name]
        {
            get
            {
                // All ten columns are mapped by name; any other name goes to the base indexer.
                switch (name)
                {
                    case "ID": return ID;
                    case "UserID": return UserID;
                    case "Account": return Account;
                    case "AppID": return AppID;
                    case "AppName": return AppName;
                    case "Action": return Action;
                    case "IsSuccess": return IsSuccess;
                    case "IP": return IP;
                    case "OccurTime": return OccurTime;
                    case "Remark": return Remark;
                    default: return base[name];
                }
            }
            set
            {
                switch (name)
                {
                    // These assignments write the fields directly, so OnPropertyChange is skipped,
                    // unlike the property setters; Convert throws when a value cannot be
                    // converted.
                    case "ID": _ID = Convert.ToInt32(value); break;
                    case "UserID": _UserID = Convert.ToInt32(value); break;
                    case "Account": _Account = Convert.ToString(value); break;
                    case "AppID": _AppID = Convert.ToInt32(value); break;
                    case "AppName": _AppName = Convert.ToString(value); break;
                    case "Action": _Action = Convert.ToString(value); break;
                    case "IsSuccess": _IsSuccess = Convert.ToBoolean(value); break;
                    case "IP": _IP = Convert.ToString(value); break;
                    case "OccurTime": _OccurTime = Convert.ToDateTime(value); break;
                    case "Remark": _Remark = Convert.ToString(value); break;
                    default: base[name] = value; break;
                }
            }
        }
        #endregion

        #region 创建日志
        /// <summary>
        /// 创建日志
        /// </summary>
        /// <param name="user"></param>
        /// <param name="app"></param>
        /// <param name="action"></param>
        /// <param name="isSuccess"></param>
        /// <returns></returns>
        public static Log Create(UserMember user, BizApp app, String action, Boolean isSuccess)
        {
            // The new entity is not saved here; OccurTime and IP stay unset until Save fills them.
            Log entity = new Log();

            // 用户
            if (user != null)
            {
                entity.UserID = user.ID;
                entity.Account = user.Account;
            }

            // 应用
            if (app != null)
            {
                entity.AppID = app.ID;
                entity.AppName = app.Name;
            }

            // Action and the success flag are always set, whatever the user and app arguments are.
            entity.Action = action;
            entity.IsSuccess = isSuccess;

            return entity;
        }
        #endregion

        #region 属性
        /// <summary>
        /// DataObjectField marks ID as the primary key and an identity column, not nullable.
        /// </summary>
        private Int32 _ID;
        /// <summary>编号</summary>
        [Description("编号")]
        [DataObjectField(true, true, false, 10)]
        [BindColumn("ID", Description = "编号", DefaultValue = "", Order = 1)]
        public Int32 ID
        {
            get { return _ID; }
            // The field changes only when OnPropertyChange returns true; every property below uses
            // the same gate.
            set { if (OnPropertyChange("ID", value)) _ID = value; }
        }

        /// <summary>
        /// Holds the user's ID as it was at logging time; a Log with no user keeps the value 0.
        /// </summary>
        private Int32 _UserID;
        /// <summary>用户编号</summary>
        [Description("用户编号")]
        [DataObjectField(false, false, true, 10)]
        [BindColumn("UserID", Description = "用户编号", DefaultValue = "", Order = 2)]
        public Int32 UserID
        {
            get { return _UserID; }
            set { if (OnPropertyChange("UserID", value)) _UserID = value; }
        }

        /// <summary>
        /// Copied from UserMember.Account by Create; the column allows 50 characters.
        /// </summary>
        private String _Account;
        /// <summary>用户账号</summary>
        [Description("用户账号")]
        [DataObjectField(false, false, true, 50)]
        [BindColumn("Account", Description = "用户账号", DefaultValue = "", Order = 3)]
        public String Account
        {
            get { return _Account; }
            set { if (OnPropertyChange("Account", value)) _Account = value; }
        }

        /// <summary>
        /// Holds the application's ID as it was at logging time; 0 when Create got no app.
        /// </summary>
        private Int32 _AppID;
        /// <summary>应用编号</summary>
        [Description("应用编号")]
        [DataObjectField(false, false, true, 10)]
        [BindColumn("AppID", Description = "应用编号", DefaultValue = "", Order = 4)]
        public Int32 AppID
        {
            get { return _AppID; }
            set { if (OnPropertyChange("AppID", value)) _AppID = value; }
        }

        /// <summary>
        /// A copy of BizApp.Name taken by Create, so the row still shows the name even if the app
        /// is later renamed or removed.
        /// </summary>
        private String _AppName;
        /// <summary>应用名称</summary>
        [Description("应用名称")]
        [DataObjectField(false, false, true, 50)]
        [BindColumn("AppName", Description = "应用名称", DefaultValue = "", Order = 5)]
        public String AppName
        {
            get { return _AppName; }
            set { if (OnPropertyChange("AppName", value)) _AppName = value; }
        }

        /// <summary>
        /// Create stores the caller's string here unchanged.
        /// </summary>
        private String _Action;
        /// <summary>动作</summary>
        [Description("动作")]
        [DataObjectField(false, false, true, 50)]
        [BindColumn("Action", Description = "动作", DefaultValue = "", Order = 6)]
        public String Action
        {
            get { return _Action; }
            set { if (OnPropertyChange("Action", value)) _Action = value; }
        }

        private Boolean _IsSuccess;
        /// <summary>是否成功</summary>
        [Description("是否成功")]
        [DataObjectField(false, false, true, 1)]
        [BindColumn("IsSuccess", Description = "是否成功", DefaultValue = "", Order = 7)]
        public Boolean IsSuccess
        {
            get { return _IsSuccess; }
            set { if (OnPropertyChange("IsSuccess", value)) _IsSuccess = value; }
        }

        /// <summary>
        /// Filled by Save from WebHelper.UserHost when it is empty.
        /// </summary>
        private String _IP;
        /// <summary>IP地址</summary>
        [Description("IP地址")]
        [DataObjectField(false, false, true, 50)]
        [BindColumn("IP", Description = "IP地址", DefaultValue = "", Order = 8)]
        public String IP
        {
            get { return _IP; }
            set { if (OnPropertyChange("IP", value)) _IP = value; }
        }

        /// <summary>
        /// Declared length 23; Save sets it to DateTime.Now when it is still DateTime.MinValue.
        /// </summary>
        private DateTime _OccurTime;
        /// <summary>发生时间</summary>
        [Description("发生时间")]
        [DataObjectField(false, false, true, 23)]
        [BindColumn("OccurTime", Description = "发生时间", DefaultValue = "", Order = 9)]
        public DateTime OccurTime
        {
            get { return _OccurTime; }
            set { if (OnPropertyChange("OccurTime", value)) _OccurTime = value; }
        }

        /// <summary>
        /// Create never sets Remark; it is written only through this property or the indexer.
        /// </summary>
        private String _Remark;
        /// <summary>备注</summary>
        [Description("备注")]
        [DataObjectField(false, false, true, 500)]
        [BindColumn("Remark", Description = "备注", DefaultValue = "", Order = 10)]
        public String Remark
        {
            get { return _Remark; }
            set { if (OnPropertyChange("Remark", value)) _Remark = value; }
        }
        #endregion

        #region 查找/删除
        /// <summary>
        /// 根据主键查找
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [DataObjectMethod(DataObjectMethodType.Select, false)]
        public static Log FindByKey(Int32 id)
        {
            // Builds the condition ID = id from the parallel arrays and returns the first row, or
            // null when nothing matches.
            IList<Log> list = FindAll(new String[] { _.ID }, new Object[] { id });
            if (list != null && list.Count > 0) return list[0];
            return null;
        }

        /// <summary>
        /// 根据主键删除
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [DataObjectMethod(DataObjectMethodType.Delete, false)]
        public static Int32 DeleteByKey(Int32 id)
        {
            // Returns the Int32 that Delete reports for the condition ID = id.
            return Delete(new String[] { _.ID }, new Object[] { id });
        }
        #endregion

        #region 字段名
        /// <summary>取得日志字段名的快捷方式</summary>
        public class _
        {
            /// <summary>
            /// One constant per column, each equal to its column name, for use in query conditions.
            /// </summary>
            public const String ID = "ID";
            public const String UserID = "UserID";
            public const String Account = "Account";
            public const String AppID = "AppID";
            public const String AppName = "AppName";
            public const String Action = "Action";
            public const String IsSuccess = "IsSuccess";
            public const String IP = "IP";
            public const String OccurTime = "OccurTime";
            public const String Remark = "Remark";
        }
        #endregion
    }
}

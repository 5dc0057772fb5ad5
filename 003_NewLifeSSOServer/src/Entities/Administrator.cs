/*
 * Maps the Administrator table on the SSO connection to an XCode entity, and links each admin row
 * to a UserMember through UserID. When the type is first touched and users exist but no admins do,
 * the static constructor promotes the lowest-ID user to an enabled admin. Current takes the
 * signed-in UserMember, finds that user's enabled admin row with FindByUserID and caches it in
 * httpState. Key lookups and deletes build their conditions from the column-name constants in the
 * nested _ class.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.ComponentModel;

using XCode;
using XCode.Configuration;

namespace NewLife.SSOServer.Entities
{
    /// <summary>Administrator</summary>
    [Serializable]
    [DataObject]
    [Description("管理员")]
    [BindTable("Administrator", Description = "管理员", ConnName = "SSO")]
    public class Administrator : Entity<Administrator>
    {
        #region 初始化
        /// <summary>
        /// Backing store for Current: the getter reads it first, and only a found, enabled record
        /// is written into it.
        /// </summary>
        static NewLife.Web.HttpState<Administrator> httpState = new NewLife.Web.HttpState<Administrator>();

        /// <summary>
        /// A static constructor runs once per application domain, before the type's first use, so
        /// the seeding check is not repeated for users added later.
        /// </summary>
        static Administrator()
        {
            // 用户表有数据而管理员表没有数据时，自动添加第一个用户作为管理员
            if (Meta.Count < 1 && UserMember.Meta.Count > 0)
            {
                Administrator entity = new Administrator();
                // Passes no condition and no select list, orders by ID, starts at row 0 and takes
                // 1 row, so list[0] is the first user by ID; the Count check above is what makes
                // that index valid.
                List<UserMember> list = UserMember.FindAll(null, "ID", null, 0, 1);

                entity.UserID = list[0].ID;
                entity.Account = list[0].Account;
                entity.IsEnable = true;

                entity.Save();
            }
        }

        /// <summary>
        /// 获取编缉使用的管理员数据实体
        /// </summary>
        /// <param name="ID"></param>
        /// <returns></returns>
        [DataObjectMethod(DataObjectMethodType.Select, false)]
        public static Administrator FindByKeyForEdit(Int32 ID)
        {
            Administrator entity = Administrator.FindByKey(ID);
            // An edit form gets a blank, unsaved entity instead of null when the ID does not
            // exist.
            if (entity == null) entity = new Administrator();

            return entity;
        }

        /// <summary>
        /// 当前管理员
        /// </summary>
        public static Administrator Current
        {
            get
            {
                // Cache hit: skips both the sign-in check and the database query.
                Administrator entity = httpState.Current;
                if (entity != null) return entity;
                // Response.Redirect with one argument ends the response, so the lookup below is
                // reached only when a UserMember is signed in.
                if (UserMember.Current == null) System.Web.HttpContext.Current.Response.Redirect("../Login.aspx");

                entity = FindByUserID(UserMember.Current.ID);
                // A missing or disabled admin gives null and is not cached, so each later access
                // queries again.
                if (entity == null || !entity.IsEnable) return null;

                httpState.Current = entity;

                return entity;
            }
            // Assigning null clears the cache, and the next get reloads from the database.
            set { httpState.Current = value; }
        }

        /// <summary>
        /// 根据用户编号查找管理员
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public static Administrator FindByUserID(Int32 id)
        {
            // Matches the UserID column against id and returns a single entity.
            return Entity<Administrator>.Find(_.UserID, id);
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
            // The field changes only when OnPropertyChange returns true; the other properties use
            // the same gate.
            set { if (OnPropertyChange("ID", value)) _ID = value; }
        }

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

        private String _Account;
        /// <summary>用户名</summary>
        [Description("用户名")]
        [DataObjectField(false, false, true, 50)]
        [BindColumn("Account", Description = "用户名", DefaultValue = "", Order = 3)]
        public String Account
        {
            get { return _Account; }
            set { if (OnPropertyChange("Account", value)) _Account = value; }
        }

        /// <summary>
        /// Current treats false here the same as having no admin row.
        /// </summary>
        private Boolean _IsEnable;
        /// <summary>是否使用</summary>
        [Description("是否使用")]
        [DataObjectField(false, false, true, 1)]
        [BindColumn("IsEnable", Description = "是否使用", DefaultValue = "", Order = 4)]
        public Boolean IsEnable
        {
            get { return _IsEnable; }
            set { if (OnPropertyChange("IsEnable", value)) _IsEnable = value; }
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
            get
            {
                // Maps each known column name to its property; any other name goes to the base
                // indexer.
                switch (name)
                {
                    case "ID": return ID;
                    case "UserID": return UserID;
                    case "Account": return Account;
                    case "IsEnable": return IsEnable;
                    default: return base[name];
                }
            }
            set
            {
                switch (name)
                {
                    // The setter writes backing fields directly and so skips the OnPropertyChange
                    // gate that the property setters use.
                    case "ID": _ID = Convert.ToInt32(value); break;
                    case "UserID": _UserID = Convert.ToInt32(value); break;
                    case "Account": _Account = Convert.ToString(value); break;
                    case "IsEnable": _IsEnable = Convert.ToBoolean(value); break;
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
        public static Administrator FindByKey(Int32 id)
        {
            // The name and value arrays are parallel, so this builds the single condition ID = id;
            // the first match is returned, or null when there is none.
            IList<Administrator> list = FindAll(new String[] { _.ID }, new Object[] { id });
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
        /// <summary>取得管理员字段名的快捷方式</summary>
        public class _
        {
            /// <summary>
            /// Each constant equals its column name, so queries need no string literals.
            /// </summary>
            public const String ID = "ID";
            public const String UserID = "UserID";
            public const String Account = "Account";
            public const String IsEnable = "IsEnable";
        }
        #endregion
    }
}

/*
 * Maps the BizApp table on the SSO connection to an XCode entity holding an application's name,
 * key and enabled flag. Reads go either through FindByKey, which queries by primary key, or
 * through FindByID, which reads XCode's single-entity cache. FindByKeyForEdit wraps FindByKey so
 * that an edit form always gets an object back. The indexer and the nested _ class cover only ID
 * and Name.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.ComponentModel;

using XCode;
using XCode.Cache;
using XCode.Configuration;

namespace NewLife.SSOServer.Entities
{
    /// <summary>BizApp</summary>
    [Serializable]
    [DataObject]
    [Description("应用系统")]
    [BindTable("BizApp", Description = "应用系统", ConnName = "SSO")]
    public class BizApp : Entity<BizApp>
    {
        #region 属性
        /// <summary>
        /// DataObjectField marks ID as the primary key and an identity column, not nullable;
        /// FindByID relies on real IDs being positive.
        /// </summary>
        private Int32 _ID;
        /// <summary>编号</summary>
        [Description("编号")]
        [DataObjectField(true, true, false, 10)]
        [BindColumn("ID", Description = "编号", DefaultValue = "", Order = 1)]
        public Int32 ID
        {
            get { return _ID; }
            // The field changes only when OnPropertyChange returns true.
            set { if (OnPropertyChange("ID", value)) _ID = value; }
        }

        private String _Name;
        /// <summary>名称</summary>
        [Description("名称")]
        [DataObjectField(false, false, true, 50)]
        [BindColumn("Name", Description = "名称", DefaultValue = "", Order = 2)]
        public String Name
        {
            get { return _Name; }
            set { if (OnPropertyChange("Name", value)) _Name = value; }
        }

        /// <summary>
        /// Declared length 2000, far longer than the 50 allowed for Name.
        /// </summary>
        private String _Key;
        /// <summary>密钥</summary>
        [Description("密钥")]
        [DataObjectField(false, false, true, 2000)]
        [BindColumn("Key", Description = "密钥", DefaultValue = "", Order = 3)]
        public String Key
        {
            get { return _Key; }
            set { if (OnPropertyChange("Key", value)) _Key = value; }
        }

        private Boolean _IsEnable;
        /// <summary>启用</summary>
        [Description("启用")]
        [DataObjectField(false, false, true, 1)]
        [BindColumn("IsEnable", Description = "启用", DefaultValue = "", Order = 4)]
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
                // Only ID and Name are mapped here; Key, IsEnable and any other name go to the
                // base indexer.
                switch (name)
                {
                    case "ID": return ID;
                    case "Name": return Name;
                    default: return base[name];
                }
            }
            set
            {
                switch (name)
                {
                    // Writes the field directly, so OnPropertyChange is skipped, unlike the
                    // property setter.
                    case "ID": _ID = Convert.ToInt32(value); break;
                    case "Name": _Name = Convert.ToString(value); break;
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
        public static BizApp FindByKey(Int32 id)
        {
            // Builds the condition ID = id from the parallel arrays and returns the first row, or
            // null when nothing matches.
            IList<BizApp> list = FindAll(new String[] { _.ID }, new Object[] { id });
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

        /// <summary>
        /// 获取编缉使用的应用系统数据实体
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [DataObjectMethod(DataObjectMethodType.Select, false)]
        public static BizApp FindByKeyForEdit(Int32 id)
        {
            BizApp entity = FindByKey(id);
            // A missing ID gives a new, unsaved BizApp instead of null.
            if (entity == null) entity = new BizApp();

            return entity;
        }

        /// <summary>
        /// 根据编号从缓存查找应用系统
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public static BizApp FindByID(Int32 id)
        {
            // Zero and negative IDs return null without touching the cache; FindByID(0) gives
            // null, while FindByID(5) goes on to the cache.
            if (id <= 0) return null;

            // The cast throws InvalidCastException unless Meta.SingleCache is a
            // SingleEntityCache<Object, BizApp>; the Int32 id is boxed to Object as the cache key.
            return ((SingleEntityCache<Object, BizApp>)Meta.SingleCache)[id];
        }
        #endregion

        #region 字段名
        /// <summary>取得应用系统字段名的快捷方式</summary>
        public class _
        {
            /// <summary>
            /// Field-name constants exist here only for ID and Name.
            /// </summary>
            public const String ID = "ID";
            public const String Name = "Name";
        }
        #endregion
    }
}

// Stands in for the maker's ORM (outside code that may not be used), written from its callers in
// 003_NewLifeSSOServer: only the members they call.
// Storage: one XML file per entity type, <table>.xml (table from [BindTable]), in the folder that
// the connection string named by BindTable.ConnName gives ("Data Source=App_Data" or just
// "App_Data"), relative to the app's base directory; with no such connection string, a folder
// named like the ConnName. A table is loaded on first use and written whole on each Save/Delete.
// Columns are the properties marked [DataObjectField]; the one marked primary key is the key, and
// if it is also marked identity a new row gets the next free number.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using XCode.Cache;
using XCode.Configuration;

namespace XCode
{
    /// <summary>A list of entities.</summary>
    public class EntityList<T> : List<T> { }

    /// <summary>Base of the entities: row access by reflection over the [DataObjectField] properties.</summary>
    [Serializable]
    public class Entity<T> where T : Entity<T>, new()
    {
        /// <summary>Called by each property setter; the value is always taken.</summary>
        protected Boolean OnPropertyChange(String field, Object value) { return true; }

        /// <summary>Field value by property name; entities override it for their own fields.</summary>
        public virtual Object this[String name]
        {
            get { return Meta.Property(name).GetValue(this, null); }
            set { PropertyInfo pi = Meta.Property(name); pi.SetValue(this, Meta.ToType(value, pi.PropertyType), null); }
        }

        /// <summary>Inserts the row (a new key for an identity key of 0) or updates it; returns rows written.</summary>
        public virtual Int32 Save()
        {
            lock (Meta.SyncRoot)
            {
                List<T> rows = Meta.Rows;
                Object key = Meta.Key.GetValue(this, null);
                Boolean isNew = Object.Equals(key, Meta.ToType(null, Meta.Key.PropertyType));
                Int32 i = isNew ? -1 : rows.FindIndex(r => Object.Equals(Meta.Key.GetValue(r, null), key));
                if (i >= 0)
                    rows[i] = Meta.Copy((T)this);
                else
                {
                    if (isNew && Meta.Identity)
                        Meta.Key.SetValue(this, Meta.ToType(rows.Count == 0 ? 1 : rows.Max(r => Convert.ToInt64(Meta.Key.GetValue(r, null))) + 1, Meta.Key.PropertyType), null);
                    rows.Add(Meta.Copy((T)this));
                }
                Meta.Write();
                return 1;
            }
        }

        /// <summary>Deletes this row by its key; returns rows deleted.</summary>
        public Int32 Delete()
        {
            return Delete(new String[] { Meta.Key.Name }, new Object[] { Meta.Key.GetValue(this, null) });
        }

        /// <summary>The entity as XML (UTF-8 declaration, root named like the class).</summary>
        public String ToXml()
        {
            using (MemoryStream ms = new MemoryStream())
            {
                using (XmlWriter writer = XmlWriter.Create(ms, new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true }))
                    new XmlSerializer(typeof(T)).Serialize(writer, this);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        /// <summary>An entity read from XML written by ToXml; null for empty text.</summary>
        public static T FromXml(String xml)
        {
            if (String.IsNullOrEmpty(xml)) return null;
            using (StringReader reader = new StringReader(xml))
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
        }

        /// <summary>Rows whose fields equal the values (all of them); copies, not the stored rows.</summary>
        public static EntityList<T> FindAll(String[] names, Object[] values)
        {
            PropertyInfo[] props = names.Select(n => Meta.Property(n)).ToArray();
            EntityList<T> list = new EntityList<T>();
            lock (Meta.SyncRoot)
            {
                foreach (T row in Meta.Rows)
                    if (Meta.Match(row, props, values)) list.Add(Meta.Copy(row));
            }
            return list;
        }

        /// <summary>All rows, sorted by order ("Field" or "Field desc"), from start, at most max (0: all). No where clause.</summary>
        public static EntityList<T> FindAll(String where, String order, String selects, Int32 start, Int32 max)
        {
            if (!String.IsNullOrEmpty(where)) throw new NotSupportedException("where clauses are not supported: " + where);

            IEnumerable<T> rows = FindAll(new String[0], new Object[0]);
            if (!String.IsNullOrEmpty(order))
            {
                String[] parts = order.Trim().Split(' ');
                PropertyInfo pi = Meta.Property(parts[0]);
                if (parts.Length > 1 && parts[parts.Length - 1].Equals("desc", StringComparison.OrdinalIgnoreCase))
                    rows = rows.OrderByDescending(r => pi.GetValue(r, null));
                else
                    rows = rows.OrderBy(r => pi.GetValue(r, null));
            }
            rows = rows.Skip(start);
            if (max > 0) rows = rows.Take(max);

            EntityList<T> list = new EntityList<T>();
            list.AddRange(rows);
            return list;
        }

        /// <summary>The first row whose field equals the value, or null.</summary>
        public static T Find(String name, Object value)
        {
            EntityList<T> list = FindAll(new String[] { name }, new Object[] { value });
            return list.Count > 0 ? list[0] : null;
        }

        /// <summary>Deletes the rows whose fields equal the values; returns rows deleted.</summary>
        public static Int32 Delete(String[] names, Object[] values)
        {
            PropertyInfo[] props = names.Select(n => Meta.Property(n)).ToArray();
            lock (Meta.SyncRoot)
            {
                Int32 count = Meta.Rows.RemoveAll(row => Meta.Match(row, props, values));
                if (count > 0) Meta.Write();
                return count;
            }
        }

        /// <summary>The table of this entity type.</summary>
        public static class Meta
        {
            internal static readonly Object SyncRoot = new Object();
            internal static readonly PropertyInfo[] Fields = typeof(T).GetProperties().Where(p => p.IsDefined(typeof(DataObjectFieldAttribute), true)).ToArray();
            internal static readonly PropertyInfo Key = Fields.First(p => Attr(p).PrimaryKey);
            internal static readonly Boolean Identity = Attr(Key).IsIdentity;
            private static readonly SingleEntityCache<Object, T> _SingleCache = new SingleEntityCache<Object, T>(key => Find(Key.Name, key));
            private static List<T> _Rows;

            /// <summary>Number of rows.</summary>
            public static Int32 Count { get { lock (SyncRoot) return Rows.Count; } }

            /// <summary>Entities by key.</summary>
            public static SingleEntityCache<Object, T> SingleCache { get { return _SingleCache; } }

            /// <summary>The stored rows (call under SyncRoot); read from the file on first use.</summary>
            internal static List<T> Rows
            {
                get
                {
                    if (_Rows != null) return _Rows;
                    String file = FilePath;
                    if (File.Exists(file))
                        using (StreamReader reader = new StreamReader(file, Encoding.UTF8))
                            _Rows = (List<T>)new XmlSerializer(typeof(List<T>)).Deserialize(reader);
                    else
                        _Rows = new List<T>();
                    return _Rows;
                }
            }

            /// <summary>Writes all rows to the file (call under SyncRoot).</summary>
            internal static void Write()
            {
                String file = FilePath;
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                using (StreamWriter writer = new StreamWriter(file, false, new UTF8Encoding(false)))
                    new XmlSerializer(typeof(List<T>)).Serialize(writer, Rows);
            }

            static String FilePath
            {
                get
                {
                    BindTableAttribute table = (BindTableAttribute)Attribute.GetCustomAttribute(typeof(T), typeof(BindTableAttribute));
                    String conn = table != null && !String.IsNullOrEmpty(table.ConnName) ? table.ConnName : "Common";
                    ConnectionStringSettings setting = ConfigurationManager.ConnectionStrings[conn];
                    String dir = setting != null ? setting.ConnectionString : conn;
                    if (dir.Contains("=")) dir = dir.Substring(dir.IndexOf('=') + 1);
                    dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, dir.Trim().TrimEnd(';').Trim());
                    return Path.Combine(dir, (table != null ? table.Name : typeof(T).Name) + ".xml");
                }
            }

            internal static PropertyInfo Property(String name)
            {
                PropertyInfo pi = Fields.FirstOrDefault(p => p.Name == name);
                if (pi == null) throw new ArgumentException(typeof(T).Name + " has no field " + name, "name");
                return pi;
            }

            internal static Boolean Match(T row, PropertyInfo[] props, Object[] values)
            {
                for (Int32 i = 0; i < props.Length; i++)
                    if (!Object.Equals(props[i].GetValue(row, null), ToType(values[i], props[i].PropertyType))) return false;
                return true;
            }

            internal static T Copy(T src)
            {
                T entity = new T();
                foreach (PropertyInfo pi in Fields) pi.SetValue(entity, pi.GetValue(src, null), null);
                return entity;
            }

            internal static Object ToType(Object value, Type type)
            {
                if (value == null) return type.IsValueType ? Activator.CreateInstance(type) : null;
                return type.IsInstanceOfType(value) ? value : Convert.ChangeType(value, type);
            }

            static DataObjectFieldAttribute Attr(PropertyInfo pi)
            {
                return (DataObjectFieldAttribute)Attribute.GetCustomAttribute(pi, typeof(DataObjectFieldAttribute));
            }
        }
    }
}

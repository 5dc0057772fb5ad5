// Stands in for the maker's ORM (outside code that may not be used), written from its callers in
// 003_NewLifeSSOServer: the table and column bindings the entities carry.
using System;

namespace XCode.Configuration
{
    /// <summary>Binds an entity class to a table; ConnName names the connection string.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class BindTableAttribute : Attribute
    {
        public BindTableAttribute(String name) { Name = name; }

        public String Name { get; set; }
        public String Description { get; set; }
        public String ConnName { get; set; }
    }

    /// <summary>Binds a property to a column.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class BindColumnAttribute : Attribute
    {
        public BindColumnAttribute(String name) { Name = name; }

        public String Name { get; set; }
        public String Description { get; set; }
        public String DefaultValue { get; set; }
        public Int32 Order { get; set; }
    }
}

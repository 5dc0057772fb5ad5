/*
 * A configuration section whose one setting, directory, names the virtual folder that rewrite
 * targets live in; it is empty by default.
 */
using System;
using System.Configuration;

namespace XUrlRewrite.Configuration
{
    /// <summary>
    /// URL重写配置
    /// </summary>
    public class UrlRewriteConfig : ConfigurationSection
    {
        /// <summary>重写目标所在的虚拟目录</summary>
        [ConfigurationProperty("directory", DefaultValue = "")]
        public string Directory
        {
            get { return (string)this["directory"]; }
            set { this["directory"] = value; }
        }
    }
}

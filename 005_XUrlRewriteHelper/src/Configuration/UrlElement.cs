/*
 * Reads one URL rewrite rule from configuration: the required url is the rule's key and the path
 * or pattern to match, to is the target, and type falls back to normal when the attribute is
 * absent. Regex builds a compiled regular expression from url on first read and keeps it until url
 * changes.
 */
using System;
using System.Configuration;
using System.Text.RegularExpressions;

namespace XUrlRewrite.Configuration
{
    /// <summary>
    /// URL重写规则：匹配的路径或正则表达式、目标地址、类型（normal、regex或regexp）
    /// </summary>
    public class UrlElement : ConfigurationElement
    {
        private Regex regex;

        /// <summary>匹配的路径（normal）或正则表达式（regex、regexp）</summary>
        [ConfigurationProperty("url", IsRequired = true, IsKey = true)]
        public string Url
        {
            get { return (string)this["url"]; }
            set { this["url"] = value; }
        }

        /// <summary>目标地址</summary>
        [ConfigurationProperty("to", IsRequired = true)]
        public string To
        {
            get { return (string)this["to"]; }
            set { this["to"] = value; }
        }

        /// <summary>规则类型：normal、regex或regexp</summary>
        [ConfigurationProperty("type", DefaultValue = "normal")]
        public string Type
        {
            get { return (string)this["type"]; }
            set { this["type"] = value; }
        }

        /// <summary>Url编译后的正则表达式</summary>
        public Regex Regex
        {
            get
            {
                // Regex.ToString returns the pattern the object was built from, so the cached
                // regex is rebuilt only when Url no longer equals it, for example after the setter
                // assigns a new url. An invalid pattern throws ArgumentException here, on read.
                if (regex == null || regex.ToString() != Url) regex = new Regex(Url, RegexOptions.Compiled);
                return regex;
            }
        }
    }
}

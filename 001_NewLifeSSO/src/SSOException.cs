using System;

namespace NewLife.SSO
{
    /// <summary>单点登录异常</summary>
    public class SSOException : Exception
    {
        /// <summary>实例化一个单点登录异常</summary>
        public SSOException() { }

        /// <summary>实例化一个单点登录异常</summary>
        /// <param name="message">错误消息</param>
        public SSOException(String message) : base(message) { }

        /// <summary>实例化一个单点登录异常</summary>
        /// <param name="message">错误消息</param>
        /// <param name="innerException">内部异常</param>
        public SSOException(String message, Exception innerException) : base(message, innerException) { }
    }
}

using System;

namespace NewLife.SSO
{
    /// <summary>单点登录结果</summary>
    public enum SSOResult
    {
        /// <summary>成功</summary>
        Success,

        /// <summary>成功（服务端用此名，与Success同值）</summary>
        OK = Success,

        /// <summary>应用系统无效</summary>
        AppInvalid,

        /// <summary>签名错误</summary>
        SignError
    }
}

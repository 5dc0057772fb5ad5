using System;

namespace NewLife.SSO
{
    /// <summary>单点登录动作</summary>
    public enum SSOAction
    {
        /// <summary>登录</summary>
        Login,

        /// <summary>注销</summary>
        Logout,

        /// <summary>修改密码</summary>
        Change,

        /// <summary>重新登录</summary>
        ReLogin
    }
}

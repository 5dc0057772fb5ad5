using System;

namespace NewLife.SSO
{
    /// <summary>用户接口</summary>
    public interface IUserMember
    {
        /// <summary>编号</summary>
        Int32 ID { get; }

        /// <summary>账号</summary>
        String Account { get; }
    }
}

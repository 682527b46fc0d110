namespace PrileVex.Finance.Server.Common
{
    /// <summary>
    /// 枚举：加锁级别
    /// </summary>
    public enum LockLevelEnum
    {
        /// <summary>
        /// 0 is the default value of the enum, so an unset level means single-user.
        /// </summary>
        SingleUser = 0, //加锁用户只自己使用
        Share = 1       //所有用户可以使用
    }
}

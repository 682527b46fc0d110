/*
 * Counts failed logins for one user name; callers update the count and the time themselves.
 */
using System;

namespace PrileVex.Finance.Common
{
    /// <summary>
    /// 一个用户名的无效登录记录
    /// </summary>
    public class TUseLoginParamsInfo
    {
        public readonly string UserName;
        public DateTime CurFailTime;
        public int FailLoginCount;

        public TUseLoginParamsInfo(string userName)
        {
            UserName = userName;
        }

        /// <summary>
        /// 超过三次无效登录即锁定
        /// </summary>
        public bool LockState
        {
            // A count of 3 is still unlocked; the fourth failure locks.
            get { return FailLoginCount > 3; }
        }
    }
}

/*
 * Keeps an in-memory table of logged-in sessions: each session ID maps both to its login details,
 * entered modules and last-activity time, and to the user's numeric ID. Callers add a session at
 * login and keep it alive with UpdateUserTime or ExistsUser(string). They record which modules and
 * functions it has entered, and remove it by session, by user and module name, or by leaving its
 * last module. A timer also drops sessions idle past the timeout. Every removal path frees the
 * user's locks through LockManager, and the RemoveLoginInfo overloads also lower the licence count
 * through TLicensesManger.
 */
using System;
using System.Collections.Generic;
using PrileVex.Finance.Common;
using System.Data;
using System.Timers;

namespace PrileVex.Finance.Server.Common
{
    public delegate void UserListUpdated(DataSet dsUser);
    /// <summary>
    /// Receives the login details of a session that the timer sweep is about to drop for being
    /// idle.
    /// </summary>
    public delegate void UserListOverTimeUpdated(UserLoginInfo userLoginInfo);

    public class OnlineUserManager
    {
        #region singleton
        private static OnlineUserManager _Instance;
        /// <summary>
        /// Idle limit in minutes, read by OnlineUserInfo.OverTime through AddMinutes.
        /// </summary>
        private static int OvertimeOut;
        private OnlineUserManager()
        {
            // The field initializers have already created the dictionaries and the timer, so the
            // constructor can configure the timer straight away.
            OvertimeOut = 30;

            // Sweep period of 15 minutes against a 30-minute idle limit. A session last active at
            // minute 0 becomes overtime after minute 30 and is dropped at the next tick, so at
            // most by minute 45.
            timer.Interval = 15 * 60 * 1000;
            if ((OvertimeOut > 0) && (timer.Interval > 0.0))
            {
                timer.Elapsed += new ElapsedEventHandler(timer_Elapsed);
                timer.Enabled = true;
            }
        }

        /// <summary>
        /// Handlers are invoked inside the sweep while _UserList is still locked, so a handler that
        /// waits on another thread using this manager will stall the sweep.
        /// </summary>
        public event UserListOverTimeUpdated OnUserListOverTimeUpdated;
        private void timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Expired keys are gathered first because removing entries while enumerating a
            // Dictionary throws InvalidOperationException.
            List<string> keyToDel = new List<string>();
            lock (_UserList)
            {
                foreach (string sessionID in _UserList.Keys)
                {
                    if (_UserList[sessionID].OverTime)
                    {
                        keyToDel.Add(sessionID);
                    }
                }

                // Each expired session is logged, reported through the event, stripped of its
                // user's locks and then removed from both dictionaries. Unlike the RemoveLoginInfo
                // overloads, no licence count is changed here.
                foreach (string sessionID in keyToDel)
                {
                    OnlineUserManager.OnlineUserInfo value = null;

                    if (_UserList.TryGetValue(sessionID, out value))
                    {
                        //写日志
                        PrileVex.Finance.Common.FinanceLog.writeInformationLog(_UserList[sessionID].LoginInfo.UserName + "退出登录，是因为超时。时间：" + System.DateTime.Now.ToString());

                        if(OnUserListOverTimeUpdated!=null)
                            OnUserListOverTimeUpdated(value.LoginInfo);
                    }


                    //删除所有本人,当前session的加锁
                    LockManager.GetInstance().RemoveLockByUser(_UserIDList[sessionID]);
                    // Both dictionaries are removed in step so they keep the same set of session
                    // keys.
                    _UserList.Remove(sessionID);
                    _UserIDList.Remove(sessionID);
                }
            }
        }

        /// <summary>
        /// Lazy creation under a lock, so only one instance and one timer are ever made.
        /// </summary>
        public static OnlineUserManager GetInstance()
        {
            lock (typeof(OnlineUserManager))
            {
                if (_Instance == null)
                    _Instance = new OnlineUserManager();
            }
            return _Instance;
        }
        #endregion

        #region 公共接口

        /// <summary>
        /// Linear scan over the user-ID values; true if any session, in any module, belongs to this
        /// user.
        /// </summary>
        public bool ExistsUser(int userID)
        {
            lock (_UserList)
            {
                return _UserIDList.ContainsValue(userID);
            }
        }

        /// <summary>
        /// Besides answering, a hit refreshes the session's last-activity time, so polling this
        /// method keeps a session from timing out.
        /// </summary>
        public bool ExistsUser(string sessionID)
        {
            lock (_UserList)
            {
                if (_UserList.ContainsKey(sessionID))
                {
                    _UserList[sessionID].UpdateTime();
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        public bool TryGetUserLoginInfo(string sessionID, out UserLoginInfo loginInfo)
        {
            OnlineUserInfo value = null;

            lock (_UserList)
            {
                if (_UserList.TryGetValue(sessionID, out value))
                {
                    loginInfo = value.LoginInfo;
                    return true;
                }
            }
            loginInfo = null;
            return false;
        }

        /// <summary>
        /// Dictionary.Add throws on a session ID already present; the first Add fails before
        /// anything changes, so the two dictionaries stay matched.
        /// </summary>
        public void AddLoginInfo(string sessionID, UserLoginInfo user)
        {
            lock (_UserList)
            {
                // The new OnlineUserInfo enters the module carried in the login details and stamps
                // the current time.
                _UserList.Add(sessionID, new OnlineUserInfo(user));
                _UserIDList.Add(sessionID, user.UserID);
            }
        }

        /// <summary>
        /// Hands back the removed session's login details, or null when the session is unknown, in
        /// which case nothing else happens.
        /// </summary>
        public void RemoveLoginInfo(string sessionID, out UserLoginInfo loginInfo)
        {
            loginInfo = null;
            lock (_UserList)
            {
                OnlineUserInfo value = null;
                if (_UserList.TryGetValue(sessionID, out value))
                {
                    loginInfo = value.LoginInfo;
                    //删除所有本人,当前session的加锁
                    LockManager.GetInstance().RemoveLockByUser(_UserIDList[sessionID]);
                    // The licence count is keyed by the registered-company ID, which stays -1
                    // unless SetLoginRegCompanyInfo was called for this session.
                    if (_UserList.ContainsKey(sessionID))
                    {
                        //删除登录的license计数
                        TLicensesManger.GetInstance().RemoveUserLoginCount(_UserList[sessionID].LoginRegCompanyID);

                        PrileVex.Finance.Common.FinanceLog.writeInformationLog(_UserList[sessionID].LoginInfo.UserName + "退出登录，是程序删除。时间：" + System.DateTime.Now.ToString());

                    }
                    _UserList.Remove(sessionID);
                    _UserIDList.Remove(sessionID);

                }
            }
        }

        public void RemoveLoginInfo(string sessionID)
        {
            lock (_UserList)
            {
                if (_UserList.ContainsKey(sessionID))
                {
                    //删除所有本人,当前session的加锁
                    LockManager.GetInstance().RemoveLockByUser(_UserIDList[sessionID]);
                    if (_UserList.ContainsKey(sessionID))
                    {
                        //删除登录的license计数
                        TLicensesManger.GetInstance().RemoveUserLoginCount(_UserList[sessionID].LoginRegCompanyID);

                        //记录删除在线用户的日志
                        PrileVex.Finance.Common.FinanceLog.writeInformationLog(_UserList[sessionID].LoginInfo.UserName + "退出登录，是重新登录。时间：" + System.DateTime.Now.ToString());
                    }

                    _UserList.Remove(sessionID);
                    _UserIDList.Remove(sessionID);

                }
            }
        }

        /// <summary>
        /// Finds the user's session whose AppName equals sModuleName; if several match, the last
        /// one enumerated is removed.
        /// </summary>
        public void RemoveLoginInfo(int userID, string sModuleName)
        {
            // Quick exit when the user has no session at all.
            if (!_UserIDList.ContainsValue(userID))
                return;//已经离开了

            string sessionID = "";
            lock (_UserList)
            {
                sessionID = "";
                // TryGetUserLoginInfo always succeeds here, since key comes from _UserList itself.
                foreach (string key in _UserList.Keys)
                {
                    if (_UserIDList[key] == userID)
                    {
                        UserLoginInfo value = null;

                        // TryGetUserLoginInfo takes the same lock, which this thread already holds.
                        if (TryGetUserLoginInfo(key, out value)
                            && value.AppName == sModuleName)
                        {
                            sessionID = key;
                        }
                    }
                }

                //删除所有本人,当前session的加锁
                LockManager.GetInstance().RemoveLockByUser(userID);

                // If no session matched the module name, sessionID is still the empty string: the
                // user's locks were freed above, but no licence count or log entry is written and
                // both removals find nothing.
                if (_UserList.ContainsKey(sessionID))
                {
                    //删除登录的license计数
                    TLicensesManger.GetInstance().RemoveUserLoginCount(_UserList[sessionID].LoginRegCompanyID);

                    //记录删除在线用户的日志
                    PrileVex.Finance.Common.FinanceLog.writeInformationLog(_UserList[sessionID].LoginInfo.UserName + "退出登录，控制台删除。时间：" + System.DateTime.Now.ToString());
                }

                _UserList.Remove(sessionID);
                _UserIDList.Remove(sessionID);
            }
        }

        /// <summary>
        /// Returns false for an unknown session; entering an already entered module keeps its
        /// recorded function ID.
        /// </summary>
        public bool EnterBusinessModule(string sessionID, SubSysModule module)
        {
            OnlineUserInfo value = null;

            lock (_UserList)
            {
                if (_UserList.TryGetValue(sessionID, out value))
                {
                    value.EnterModule(module);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns a copy of the module list, or an empty array for an unknown session.
        /// </summary>
        public SubSysModule[] GetEnteredModules(string sessionID)
        {
            OnlineUserInfo value = null;

            lock (_UserList)
            {
                if (_UserList.TryGetValue(sessionID, out value))
                {
                    return value.GetModules();
                }
            }
            return new SubSysModule[0];
        }

        /// <summary>
        /// When the last module is left the session is dropped and the user's record locks are
        /// freed; the licence count is not lowered.
        /// </summary>
        public void ExitBusinessModule(string sessionID, SubSysModule module)
        {
            OnlineUserInfo value = null;

            lock (_UserList)
            {

                if (_UserList.TryGetValue(sessionID, out value))
                {
                    value.ExitModule(module);
                    if (value.GetModules().Length == 0)
                    {
                        //删除所有本人,当前session的加锁
                        LockManager.GetInstance().RemoveLockByUser(_UserIDList[sessionID]);
                        _UserList.Remove(sessionID);
                        _UserIDList.Remove(sessionID);
                    }
                }
            }
        }

        /// <summary>
        /// Unknown sessions count as not in the module.
        /// </summary>
        public bool IsInModule(string sessionID, SubSysModule module)
        {
            OnlineUserInfo value = null;

            return _UserList.TryGetValue(sessionID, out value) && value.IsInModule(module);
        }

        /// <summary>
        /// Returns true whenever the session exists, even if the module was never entered and so no
        /// function ID was recorded.
        /// </summary>
        public bool EnterModuleFunction(string sessionID, SubSysModule module, int FunctionID)
        {
            OnlineUserInfo value = null;

            if (_UserList.TryGetValue(sessionID, out value))
            {
                value.EnterFunction(module, FunctionID);
                return true;
            }
            return false;
        }

        /// <summary>
        /// A user with two sessions in the same function appears twice. Because a module's function
        /// ID starts at 0, FunctionID 0 matches every session that entered the module without
        /// entering a function.
        /// </summary>
        public int[] GetUserIDsByFunctionID(SubSysModule module, int FunctionID)
        {
            List<int> userIDs = new List<int>();
            lock (_UserList)
            {
                foreach (string sessionID in _UserList.Keys)
                {
                    if (_UserList[sessionID].IsInFunction(module, FunctionID))
                    {
                        userIDs.Add(_UserIDList[sessionID]);
                    }
                 }
            }
            int[] iRet = new int[userIDs.Count];
            userIDs.CopyTo(iRet);
            return iRet;
        }

        /// <summary>
        /// Session IDs are joined with a leading ';' and then split, e.g. "s1" and "s2" give
        /// ";s1;s2", then "s1;s2", then ["s1", "s2"].
        /// </summary>
        public string[] GetSessioIDsByFunctionID(SubSysModule module, int FunctionID)
        {
            string  sessionIDList = "";
            lock (_UserList)
            {
                foreach (string sessionID in _UserList.Keys)
                {
                    if (_UserList[sessionID].IsInFunction(module, FunctionID))
                    {
                        sessionIDList = sessionIDList + ";" + sessionID;
                    }
                }
            }

            if (sessionIDList == "") return new string[0];
            else
            {
                sessionIDList = sessionIDList.Remove(0, 1);
                return sessionIDList.Split(';');
            }
        }

        public void UpdateUserTime(string sessionID)
        {
            OnlineUserInfo value = null;

            lock (_UserList)
            {
                if (_UserList.TryGetValue(sessionID, out value))
                {
                    value.UpdateTime();
                }
            }
        }

        /// <summary>
        /// An unknown session is reported as overtime, so callers treat a swept or never-added
        /// session as expired.
        /// </summary>
        public bool IsOvertime(string sessionID)
        {
            OnlineUserInfo value = null;

            return !_UserList.TryGetValue(sessionID, out value) || value.OverTime;
        }

        /// <summary>
        /// Counts sessions, not distinct users: one user logged in twice counts as 2.
        /// </summary>
        public int OnlineUserCount
        {
            get
            {
                return _UserIDList.Count;
            }
        }

        /// <summary>
        /// On a miss userID is set to -1 rather than the 0 that TryGetValue leaves.
        /// </summary>
        public bool TryGetUserID(string sessionID, out int userID)
        {
            if (_UserIDList.TryGetValue(sessionID, out userID))
            {
                return true;
            }
            userID = -1;
            return false;
        }

        /// <summary>
        /// Returns the first matching session in dictionary enumeration order when the user has
        /// several, and "" with false when none.
        /// </summary>
        public bool TryGetUserSessionID(int userID, out string sessionID)
        {
            // Locks _UserList, as every writer does, so no session is removed during the loop.
            lock (_UserList)
            {
                foreach (string sesID in _UserIDList.Keys)
                {
                    if (_UserIDList[sesID] == userID)
                    {
                        sessionID = sesID;
                        return true;
                    }
                }
            }
            sessionID = "";
            return false;
        }

        /// <summary>
        /// Outputs default to 0 and empty strings for an unknown session; a known session that
        /// never had its company set reports -1 and "".
        /// </summary>
        public bool GetLoginRegCompanyInfo(string sessionID, out int iRegCompanyID,out string sRegCompanyName, out string sModuleName, out int UserID)
        { 
            OnlineUserInfo value = null;

            iRegCompanyID = 0;
            sRegCompanyName = "";
            sModuleName = "";
            UserID = 0;
            lock (_UserList)
            {
                if (_UserList.TryGetValue(sessionID, out value))
                {
                    iRegCompanyID = value.LoginRegCompanyID;
                    sRegCompanyName = value.LoginRegCompanyName;
                    sModuleName = value.LoginInfo.AppName;
                    UserID = value.LoginInfo.UserID;
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Silently does nothing for an unknown session.
        /// </summary>
        public void SetLoginRegCompanyInfo(string sessionID, int iRegCompanyID,string sRegCompanyName)
        {
            OnlineUserInfo value = null;

            lock (_UserList)
            {
                if (_UserList.TryGetValue(sessionID, out value))
                {
                    value.LoginRegCompanyID = iRegCompanyID;
                    value.LoginRegCompanyName = sRegCompanyName;               
                }
            }
        }

        #region 内部类OnlineUserInfo
        /// <summary>
        /// Per-session state: login details, entered modules with their current function,
        /// last-activity time and the registered company used for licence counting.
        /// </summary>
        private class OnlineUserInfo
        {
            private readonly UserLoginInfo _loginInfo;
            /// <summary>
            /// Maps each entered module to the function ID last entered in it; 0 means no function
            /// entered yet.
            /// </summary>
            private Dictionary<SubSysModule, int> moduleList = new Dictionary<SubSysModule, int>();
            private DateTime _LastUpdateTime;
            /// <summary>
            /// -1 until SetLoginRegCompanyInfo assigns a company.
            /// </summary>
            private int _RegCompanyID = -1;
            private string _RegCompanyName = "";

            public OnlineUserInfo(UserLoginInfo loginInfo)
            {
                this._loginInfo = loginInfo;
                this.EnterModule(_loginInfo.module);
                _LastUpdateTime = DateTime.Now;
            }

            public UserLoginInfo LoginInfo
            {
                get
                {
                    return this._loginInfo;
                }
            }

            /// <summary>
            /// Adds the module with function ID 0; a repeat entry leaves the existing function ID
            /// untouched.
            /// </summary>
            public void EnterModule(SubSysModule module)
            {
                lock (moduleList)
                {
                    if (moduleList.ContainsKey(module))
                        return;
                    moduleList.Add(module, 0);
                }
            }

            public void ExitModule(SubSysModule module)
            {
                lock (moduleList)
                {
                    if (moduleList.ContainsKey(module))
                    {
                        moduleList.Remove(module);
                    }
                }
            }

            /// <summary>
            /// Only records the function for a module already entered; otherwise the call has no
            /// effect.
            /// </summary>
            public void EnterFunction(SubSysModule module, int FunctionID)
            {
                lock (moduleList)
                {
                    if (moduleList.ContainsKey(module))
                    {
                        moduleList[module] = FunctionID;
                    }
                }
            }

            public SubSysModule[] GetModules()
            {
                SubSysModule[] ret = null;
                lock (moduleList)
                {
                    ret = new SubSysModule[moduleList.Count];
                    moduleList.Keys.CopyTo(ret, 0);
                }
                return ret;
            }

            /// <summary>
            /// False when the module is not entered, so a stale function ID cannot match after
            /// ExitModule.
            /// </summary>
            public bool IsInFunction(SubSysModule module, int FunctionID)
            {
                lock (moduleList)
                {
                    if(moduleList.ContainsKey(module))
                        return moduleList[module] == FunctionID;
                    else
                        return false;
                }
            }

            public void UpdateTime()
            {
                lock (this)
                {
                    _LastUpdateTime = DateTime.Now;
                }
            }

            /// <summary>
            /// Timestamp reads and writes lock on this instance, separately from moduleList.
            /// </summary>
            public bool OverTime
            {
                get
                {
                    lock (this)
                    {
                        // True once now is strictly later than last activity plus OvertimeOut
                        // minutes, e.g. last activity at minute 0 gives true from just after
                        // minute 30.
                        return DateTime.Now.CompareTo(_LastUpdateTime.AddMinutes(OvertimeOut)) > 0;
                    }
                }
            }

            public bool IsInModule(SubSysModule module)
            {
                return moduleList.ContainsKey(module);
            }

            public int LoginRegCompanyID
            {
                get
                {
                    return this._RegCompanyID;
                }
                set
                {
                    this._RegCompanyID = value;
                }
            }

            public string LoginRegCompanyName
            {
                get
                {
                    return this._RegCompanyName;
                }
                set
                {
                    this._RegCompanyName = value;
                }
            }
        }
        #endregion
        #endregion

        /// <summary>
        /// Session ID to session state; also the lock object guarding both dictionaries.
        /// </summary>
        private Dictionary<string, OnlineUserInfo> _UserList = new Dictionary<string, OnlineUserInfo>();
        /// <summary>
        /// Session ID to user ID, holding exactly the keys of _UserList so lookups by session and
        /// scans by user agree.
        /// </summary>
        private Dictionary<string, int> _UserIDList = new Dictionary<string, int>();
        /// <summary>
        /// System.Timers.Timer raises Elapsed on thread-pool threads and, with AutoReset left at
        /// its default, keeps repeating.
        /// </summary>
        private System.Timers.Timer timer = new System.Timers.Timer();
    }
}

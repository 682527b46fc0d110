/*
 * Provides server-side remote services, reached through .NET Remoting, for tracking online users,
 * counting licenses, holding report locks and counting uses per function. AddUser brings together
 * the shared OnlineUserManager session map, the license manager's user count and an in-memory
 * table of logged-in users. Each change to that table raises OnUserListUpdated with a copy when a
 * handler is attached. The lock methods turn report-level requests into groups of DataLock objects
 * for the per-server LockManager and record each success in m_dtLockInfo, which the release and
 * per-user cleanup methods delete from. InitializeLifetimeService gives the object a lease that
 * does not expire, so clients need not renew it.
 */
using System;
using System.Data;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

using PrileVex.Finance.Common;
using PrileVex.Finance.Server.Common;

namespace PrileVex.Finance.Server.Common
{
    /// <summary>
    /// 服务器端的服务类，提供用户信息管理，锁管理的远程调用功能；
    /// </summary>
    public class TSeverCommnInfoCtrl : MarshalByRefObject
    {

        /// <summary>
        /// Holds the single table built in the constructor, with one row per user and module; every
        /// read or write locks this DataSet, and subscribers only receive copies of it.
        /// </summary>
        private DataSet _UserData = new DataSet();
        /// <summary>
        /// Maps a user name to its TUseLoginParamsInfo failure record; all access goes through a
        /// lock on this list.
        /// </summary>
        private SortedList _FailUserList = new SortedList();

        //请注意千万不要加静态，会造成取不到数据的情况
        private OnlineUserManager _UserManger = OnlineUserManager.GetInstance();
        //每一个服务器上有一个锁管理器
        private LockManager _LockManger = LockManager.GetInstance();


        //用于在打开报表页时锁定报表或在报表页制汇总表时会锁定相应期间内的期末数据；
        private DataTable m_dtLockInfo;

        /// <summary>
        /// 用于在打开报表页时锁定报表或在报表页制汇总表时会锁定相应期间内的期末数据；
        /// </summary>
        public DataTable LockInfoForSearch
        {
            // Returns the same table instance the lock methods update, not a copy.
            get { return m_dtLockInfo; }
        }

        /// <summary>
        /// 构造函数，初始化当前用户表
        /// </summary>
        public TSeverCommnInfoCtrl()
        {
            // The column names here must match the filter strings used with Select below (FUSERID,
            // FMODULE) and the FLOGINCOMPANY column that CheckUserLoginCount fills in.
            DataTable dt = new DataTable();
            //构造表，之所以这样做，是为了不用创建相应的模式，程序可以直接使用；
            dt.Columns.Add(new DataColumn("FUSERID", typeof(System.Int32)));
            dt.Columns.Add(new DataColumn("FUSERNAME", typeof(System.String)));
            dt.Columns.Add(new DataColumn("FMODULE", typeof(System.String)));
            dt.Columns.Add(new DataColumn("FIPADDRESS", typeof(System.String)));
            dt.Columns.Add(new DataColumn("FLOGINTIME", typeof(System.DateTime)));
            dt.Columns.Add(new DataColumn("FLOGINCOMPANY", typeof(System.String)));
            _UserData.Tables.Add(dt);

            // Subscribing links this instance to the shared user manager, so an expired session's
            // row is removed through UserListOverTimeEvent.
            _UserManger.OnUserListOverTimeUpdated += new UserListOverTimeUpdated(UserListOverTimeEvent);

            // FTimeAttr records which of the three lock shapes AddReportDataLock took (1 form
            // only, 2 shared view, 3 dated); removeReportDataLock uses it to find the matching
            // row.
            m_dtLockInfo = new DataTable();
            m_dtLockInfo.Columns.Add("FUSERID", typeof(int));
            m_dtLockInfo.Columns.Add("FDEPARTID", typeof(int));
            m_dtLockInfo.Columns.Add("FREPFORMATID", typeof(int));
            m_dtLockInfo.Columns.Add("FDate", typeof(string));
            m_dtLockInfo.Columns.Add("FTimeAttr", typeof(int));
        }

        /// <summary>
        /// 用户变化事件，当有用户登录或退出时激发
        /// </summary>
        public event UserListUpdated OnUserListUpdated;

        /// <summary>
        /// 得到当前用户的信息
        /// </summary>
        /// <param name="sessionID">会话标识</param>
        /// <param name="userLoginInfo"></param>
        /// <returns></returns>
        public bool GetUserLoginInfoBySessionID(string sessionID, out UserLoginInfo userLoginInfo)
        {
            // Only a lookup: the result and the out value come straight from the user manager, and
            // nothing in the user table changes.
            return _UserManger.TryGetUserLoginInfo(sessionID, out userLoginInfo);
        }

        /// <summary>
        /// 加一个新用户
        /// 通过输入客户端的sessionID判断这一个客户端是第一次登录还是重复登录；
        /// </summary>
        /// <param name="user">登录的用户信息</param>
        /// <param name="sessionID">客户端连接唯－的标志</param>
        public void AddUser(UserLoginInfo user, ref string sessionID)
        {
            // Locking the shared manager singleton makes the duplicate check, the license count
            // and the session insert happen as one step across all instances that use it.
            lock (_UserManger)//避免同时设置当前用户问题，尤其在激活，存盘时为防止当前用户丢失；
            {
                // Keeps the session id the client sent, because the next call overwrites sessionID
                // through its out parameter, and a new GUID replaces it later.
                string sOldSessionID = sessionID;
                UserLoginInfo user1 = null;
                
                //判断是否已经登录，需要考虑以下情况：
                if (_UserManger.TryGetUserSessionID(user.UserID, out sessionID))//一个帐套一个用户只允许登录一次
                {
                    if (_UserManger.TryGetUserLoginInfo(sessionID, out user1))
                    {
                        // The workstation is matched on both IP and computer name, so a difference
                        // in either one throws.
                        if (user1.ComputerIP != user.ComputerIP || user1.ComputerName != user.ComputerName)//不是同一工作站则不能登录
                        {
                            throw new Exception("用户已在其它工作站上登录！");
                        }

                        if (user.module == user1.module)
                        {
                            // Marking the existing session as the old one makes the block below
                            // remove it. The decrement offsets the increment further down, so a
                            // re-login does not take a second seat; for example, a count of 5 goes
                            // to 4 and back to 5.
                            sOldSessionID = sessionID;//同一工作站同一模块重复登录，替换原有会话
                            if (TLicensesManger.GetInstance().LicenseType != "2")
                            {
                                TLicensesManger.GetInstance().CurrenUserCount -= 1;
                            }
                        }
                     }
   
                }
                else if (sOldSessionID != "")//客户端存了老的uuid
                {
                    // The user id has no session, but the client sent an old id, so that session
                    // is looked up so it can be replaced; it may belong to a different user, which
                    // is handled at the delete-and-add branch.
                    _UserManger.TryGetUserLoginInfo(sOldSessionID, out user1);
                }
                // The limit is checked before this login is counted; a true result means the limit
                // is already reached, and the login is refused with no session added.
                if (TLicensesManger.GetInstance().CheckUserLoginCount())
                {
                    throw new Exception("已达到最大的连接数！");
                }

                // For license type "2" the count is not changed here; that type goes through the
                // company-based RemoveUserLoginCount and CheckUserLoginCount calls instead.
                if (TLicensesManger.GetInstance().LicenseType != "2")
                {
                    TLicensesManger.GetInstance().CurrenUserCount += 1;
                }

                // A fresh GUID is issued on every successful login, including a re-login, and
                // handed back to the client through the ref parameter.
                sessionID = Guid.NewGuid().ToString();
                _UserManger.AddLoginInfo(sessionID, user);


                // The old session is replaced only when the client sent a non-empty id and a login
                // record was found for the session being replaced.
                if ((sOldSessionID != "") && (user1 != null))
                {
                    if (TLicensesManger.GetInstance().LicenseType == "2")
                    {
                        int iRegCompanyID = -1;
                        string sCompanyID = "";
                        string sCompanyName = "";
                        int iLoginUserID = 0;

                        // Releases the company seat held by the old session before that session is
                        // dropped, which only applies under license type "2".
                        if (_UserManger.GetLoginRegCompanyInfo(sOldSessionID, out iRegCompanyID, out sCompanyID, out sCompanyName, out iLoginUserID))
                        {
                            TLicensesManger.GetInstance().RemoveUserLoginCount(iRegCompanyID);
                        }
                    }
                    // The old session is removed only after the new one is stored, so the user is
                    // never left without a session entry inside the lock.
                    _UserManger.RemoveLoginInfo(sOldSessionID);
                    string sFilter = String.Format("FUSERID={0} and FMODULE='{1}'", user1.UserID, user1.AppName);
                    // When the same user logs in again, the row is updated in place instead of
                    // being deleted and re-added. It is found under the old module name, gets the
                    // new module name written into it, and keeps its FLOGINCOMPANY value.
                    if (user1.UserID == user.UserID)
                    {
                        lock (_UserData)
                        {
                            DataRow[] drs = _UserData.Tables[0].Select(sFilter, "", DataViewRowState.CurrentRows);

                            if (drs.Length > 0)
                            {
                                drs[0]["FMODULE"] = user.AppName;
                                drs[0]["FIPADDRESS"] = user.ComputerIP;
                                drs[0]["FLOGINTIME"] = DateTime.Now;
                                if (OnUserListUpdated != null)
                                {
                                    // Handlers get a copy, so later edits to the live table do not
                                    // reach them.
                                    OnUserListUpdated(_UserData.Copy());
                                }
                            }
                        }
                    }
                    else
                    {
                        // A different user has taken over this client's old session, so the
                        // previous user's rows for that module are deleted and a new row is added
                        // for the current user.
                        DeleteUserData(sFilter);
                        AddUserInData(user);
                    }
                   
                }
                else
                {
                    // No session is being replaced, so only the new row is added.
                    AddUserInData(user);
                }
            }
        }

        /// <summary>
        /// 增加用户登录数据
        /// </summary>
        /// <param name="user"></param>
        private void AddUserInData(UserLoginInfo user)
        {
            lock (_UserData)
            {
                //如果已登录，先删除原来登录的记录，再插入新记录
                string sFilter = String.Format("FUSERID={0} and FMODULE='{1}'", user.UserID, user.AppName);
                DataRow[] drs = _UserData.Tables[0].Select(sFilter, "", DataViewRowState.CurrentRows);
                if (drs.Length > 0)
                {
                    _UserData.Tables[0].Rows.Remove(drs[0]);
                }
                //加一行新的数据在当前登录用户表中
                DataRow userRow = _UserData.Tables[0].NewRow();
                userRow["FUSERID"] = user.UserID;
                userRow["FUSERNAME"] = user.UserName;
                userRow["FMODULE"] = user.AppName;
                userRow["FIPADDRESS"] = user.ComputerIP;
                userRow["FLOGINTIME"] = DateTime.Now;
                _UserData.Tables[0].Rows.Add(userRow);
                if (OnUserListUpdated != null)
                {
                    OnUserListUpdated(_UserData.Copy());
                }
            }
        }

        /// <summary>
        /// 删除用户数据
        /// </summary>
        /// <param name="sFilter"></param>
        private void DeleteUserData(string sFilter)
        {
            lock (_UserData)
            {
                // Every matching row is removed, not just the first, unlike AddUserInData.
                DataRow[] drs = _UserData.Tables[0].Select(sFilter, "", DataViewRowState.CurrentRows);
                for (int i = drs.Length - 1; i >= 0; i--)
                {
                    _UserData.Tables[0].Rows.Remove(drs[i]);
                }
                // The event is raised even when no row matched, so subscribers may receive an
                // unchanged list.
                if (OnUserListUpdated != null)
                {
                    OnUserListUpdated(_UserData.Copy());
                }
            }
        }
        /// <summary>
        /// 直接删除该用户不管用户几次登录
        /// </summary>
        /// <param name="userID">用户登录的ID</param>
        /// <param name="sModuleName">模块名称</param>
        public void removeUser(int userID,string sModuleName)
        {
            // Removes the manager's entry by user and module; this method itself makes no change
            // to the license count.
            _UserManger.RemoveLoginInfo(userID,sModuleName);

            string sFilter = "FUSERID=" + userID + " and FMODULE='" + sModuleName + "'";
            DeleteUserData(sFilter);
        }
        /// <summary>
        /// 用户退出时删除用户
        /// </summary>
        /// <param name="sessionID"></param>
        public void removeUserByAuthKey(string sessionID)
        {
            UserLoginInfo userLoginInfo = null;
            // The manager hands back the removed login info; when the session is unknown it stays
            // null and the user table is left as it is.
            _UserManger.RemoveLoginInfo(sessionID, out userLoginInfo);
            if (userLoginInfo != null)
            {
                string sFilter = String.Format("FUSERID={0} and FMODULE='{1}'", userLoginInfo.UserID, userLoginInfo.AppName);
                DeleteUserData(sFilter);
            }
        }
        /// <summary>
        /// 更新用户的最近访问时间
        /// </summary>
        /// <param name="sessionID"></param>
        /// <returns></returns>
        public bool UpdateLastAccessTime(string sessionID)
        {
            // Returns true whatever the session id, so callers cannot use the result to tell
            // whether the session exists.
            _UserManger.UpdateUserTime(sessionID);

            return true;
        }
        /// <summary>
        /// 是否存在相应的User在线
        /// </summary>
        /// <param name="sessionID"></param>
        /// <returns></returns>
        public bool ExistUser(ref string sessionID)
        {
            // The ref parameter is not changed here, so this overload gives the same result as the
            // string overload.
            return _UserManger.ExistsUser(sessionID);
        }
        /// <summary>
        /// 是否存在相应的User在线
        /// </summary>
        /// <param name="sessionID"></param>
        /// <returns></returns>
        public bool ExistUser(string sessionID)
        {
            return _UserManger.ExistsUser(sessionID);
        }
        /// <summary>
        /// 用户登录记录超时的事件
        /// </summary>
        /// <param name="userLoginInfo"></param>
        private void UserListOverTimeEvent(UserLoginInfo userLoginInfo)
        {
            if (userLoginInfo != null)//空意味着是子线程中出了异常
            {
                // An expired session's row is removed the same way an explicit logout removes it;
                // the handler runs on whatever thread the manager raises the event from, which is
                // why DeleteUserData takes its own lock.
                string sFilter = String.Format("FUSERID={0} and FMODULE='{1}'", userLoginInfo.UserID, userLoginInfo.AppName);
                DeleteUserData(sFilter);
            }
        }

        /// <summary>
        /// 将系统名称转换为系统ID   2008/08/20
        /// </summary>
        /// <param name="SubSysName"></param>
        /// <returns></returns>
        private int GetSubSysID(string SubSysName)
        {
            // Maps module display names to subsystem ids for log records; any other name,
            // including the empty string, gives -1.
            switch (SubSysName)
            {
                case "系统管理": return 1;
                case "帐务管理": return 2;
                case "工资管理": return 3;
                case "固定资产": return 4;
                case "集团报表": return 5;
                default: return -1;
            }

        }

        /// <summary>
        /// 增加无效登录记录，超过三次锁定一段时间
        /// </summary>
        /// <param name="iUserID"></param>
        /// <param name="sUserName"></param>
        public void AddFailLoginUser(int iUserID, string sUserName, string sIP, string sComputerName, string sAppName)
        {
            lock (_FailUserList)
            {
                TUseLoginParamsInfo LPI = null;
                // Failure records are keyed by user name, not by user id, so the same name on
                // different modules shares one counter.
                int iIndex = _FailUserList.IndexOfKey(sUserName);

                if (iIndex >= 0)
                {
                    LPI = (TUseLoginParamsInfo)_FailUserList.GetByIndex(iIndex);
                }
                else
                {
                    LPI = new TUseLoginParamsInfo(sUserName);
                }

                // The record's time and count are updated before LockState is read, so an existing
                // record is changed in place through the reference taken from the list.
                LPI.CurFailTime = DateTime.Now;
                LPI.FailLoginCount = LPI.FailLoginCount + 1;

                //判断是否锁定，如果锁定则日志中添加锁定记录，原先的失败登录过程直接删除   2008/08/17
                if (LPI.LockState == true)
                {
                    // When the record reports locked, a "user locked" log entry is written, and an
                    // existing record is dropped so counting starts again at the next failure.
                    TSystemLogInfo logInfo = new TSystemLogInfo();
                    logInfo.FUserID = iUserID;
                    logInfo.FSubSysID = GetSubSysID(sAppName);
                    logInfo.FDate = DateTime.Now;
                    logInfo.FFinished = (int)LogHandleState.Success;
                    logInfo.FOperFunc = "用户锁定";
                    logInfo.FOperInfo = "登录时被锁定";
                    logInfo.FWorkStationIP = sIP;
                    logInfo.FWorkStationName = sComputerName;
                    int iOperResult = 0;
                    string sOperMessage = "";
                    LogHandle.AddLog(logInfo, out sOperMessage, out iOperResult);

                    if (iIndex >= 0)
                    {
                        _FailUserList.RemoveAt(iIndex);
                    }
                }

                // Only a record that was not already listed is added, so an updated existing
                // record is never added twice.
                if (iIndex < 0)
                {
                    _FailUserList.Add(sUserName, LPI);
                }
            }   
        }

        /// <summary>
        /// 当前使用及剩余用户数
        /// </summary>
        /// <param name="subSysModule"></param>
        /// <param name="CoName"></param>
        /// <param name="lv"></param>
        public void GetLicenseInfo(SubSysModule subSysModule, out string CoName, out LicenseVersion lv,
                                            out bool IsHaveYSModule, out string sLicenseType)
        {
            // Passes the request straight to the license manager singleton; all out values come
            // from it.
            TLicensesManger.GetInstance().GetLicenseInfo(subSysModule, out CoName, out lv,
                                                        out IsHaveYSModule, out sLicenseType);
        }

        /// <summary>
        /// 判断否包含账套之外第三模块
        /// </summary>
        public bool CheckIsHaveYSModule()
        {
            // Reads the flag held by the license manager; nothing is computed here.
            return TLicensesManger.GetInstance().ISHaveYSModule;
        }

        /// <summary>
        /// 设置授权信息
        /// </summary>
        /// <param name="sLicenseCheckType"></param>
        /// <param name="CoName"></param>
        /// <param name="SN"></param>
        /// <param name="ErrMsg"></param>
        /// <param name="UserNumber"></param>
        /// <returns></returns>
        public bool SetCompanyLicenseInfo(string sLicenseCheckType, string CoName, string SN, out string ErrMsg, out int UserNumber)
        {
            // UserNumber starts at 1, but each branch's call assigns it again through its out
            // parameter.
            UserNumber = 1;
            
            // The license type is stored before validation, so it changes even when the setter
            // below returns false; AddUser and CheckUserLoginCount branch on this value.
            TLicensesManger.GetInstance().LicenseType = sLicenseCheckType;
           
            // "2" and "3" select their own setters; any other value, including an empty one, uses
            // the default setter.
            if (sLicenseCheckType == "2")
            {
                return TLicensesManger.GetInstance().SetMCompanyLicenseInfo(CoName, SN, out ErrMsg, out UserNumber);
            }
            else if (sLicenseCheckType == "3")
            {
                return TLicensesManger.GetInstance().SetERPCompanyLicenseInfo(CoName, SN, out ErrMsg, out UserNumber);
            }

            return TLicensesManger.GetInstance().SetCompanyLicenseInfo(CoName, SN, out ErrMsg, out UserNumber);
        }

        /// <summary>
        /// 得到目前已登录账套ID列表
        /// </summary>
        /// <returns></returns>
        public string GetHasLienceRegCompanyID()
        {
            // Returns whatever id list the license manager builds; this class does not parse it.
            return TLicensesManger.GetInstance().GetHasLienceRegCompanyID();
        }


        /// <summary>
        /// Adds a company to the license manager's registration list with no local bookkeeping.
        /// </summary>
        public void AddRegCompany(string sCompanyID, string CoName, string SN)
        {
            TLicensesManger.GetInstance().AddRegCompany(sCompanyID, CoName, SN);
        }

        public void RemoveRegCompany(string sCompanyID)
        {
            // Removes a registered company by id through the license manager.
            TLicensesManger.GetInstance().RemoveRegCompany(sCompanyID);
        }

        public void AddRegCompanys(string sCompanyIDS)
        {
            // Passes the whole id string unparsed to the license manager.
            TLicensesManger.GetInstance().AddRegCompanys(sCompanyIDS);
        }

        /// <summary>
        /// 判断帐套登录是否受限
        /// </summary>
        /// <param name="sessionID"></param>
        /// <param name="iRegCompanyID"></param>
        /// <param name="bHaveYSModule"></param>
        /// <returns></returns>
        public bool CheckUserLoginCount(string sessionID, int iRegCompanyID, out bool bHaveYSModule)
        {
            // Defaults to false so the out value is set on every early return.
            bHaveYSModule = false;

            // For any license type other than "2", the login is treated as allowed and no company
            // check runs.
            if (TLicensesManger.GetInstance().LicenseType != "2")
            {
                return true;
            }

            int iLastRegCompanyID = -1;
            string sLastRegKey = "";
            string sAppName = "";
            int iLoginUserID = 0;
            // An unknown session gives false before the license manager is consulted.
            if (!_UserManger.GetLoginRegCompanyInfo(sessionID, out iLastRegCompanyID, out sLastRegKey, out sAppName, out iLoginUserID))
            {
                return false;
            }

            // The license manager may change iLastRegCompanyID and sLastRegKey through ref; the
            // values it leaves are stored back on the session next.
            if (!TLicensesManger.GetInstance().CheckUserLoginCount(ref iLastRegCompanyID, ref sLastRegKey, iRegCompanyID, out bHaveYSModule))
            {
                return false;
            }

            _UserManger.SetLoginRegCompanyInfo(sessionID, iLastRegCompanyID, sLastRegKey);

            //修改用户登录列表
            string sFilter = String.Format("FUSERID={0} and FMODULE='{1}'", iLoginUserID, sAppName);
            // The user's row for that module gets the company key in FLOGINCOMPANY; if no row
            // matches, nothing changes and no event is raised.
            lock (_UserData)
            {
                DataRow[] drs = _UserData.Tables[0].Select(sFilter, "", DataViewRowState.CurrentRows);

                if (drs.Length > 0)
                {
                    drs[0]["FLOGINCOMPANY"] = sLastRegKey;
                    if (OnUserListUpdated != null)
                    {
                        OnUserListUpdated(_UserData.Copy());
                    }
                }
            }
           
            return true;
        }
        #region 锁的函数

        /// <summary>
        /// 锁定模块
        /// </summary>
        /// <param name="lockType">模块类型</param>
        /// <param name="ID">要锁定的对象ID</param>
        /// <param name="LockState">锁定状态:1：独占2：共享</param>
        /// <param name="UserID">用户ID</param>
        public bool AddLock(LockType lockType, string ID, int LockState, int UserID)
        {
            // A LockState of 1 gives an exclusive lock, and any other value gives a shared one.
            LockLevelEnum LockLevel = LockState == 1 ? LockLevelEnum.SingleUser : LockLevelEnum.Share;
            // The module is always Statement, and lockType is cast straight to DataEnum.
            DataLock Lock = new DataLock(UserID, ModuleEnum.Statement, (DataEnum)lockType, ID, LockLevel);
            int iLockUserID = 0;
            // The id of the user holding a conflicting lock is thrown away; callers only see
            // false.
            return _LockManger.AddLock(Lock, out iLockUserID);
        }

        /// <summary>
        /// 锁定集团报表数据，支持独占锁定及共享锁定
        /// </summary>
        /// <param name="ID"></param>
        /// <param name="DepartID"></param>
        /// <param name="Date"></param>
        /// <param name="LockState"></param>
        /// <param name="UserID"></param>
        /// <returns></returns>
        public bool AddReportDataLock(string ID, int DepartID, DateTime Date, int LockState, int UserID)
        {
            // The requested level only affects the dated borReading lock in the last branch; the
            // other locks use fixed levels.
            LockLevelEnum LockLevel = LockState == 1 ? LockLevelEnum.SingleUser : LockLevelEnum.Share;
            bool bSuccessed = false;
            
            // A DepartID of -11 takes only the form lock, through AddLock, at the requested level.
            if (DepartID == -11)
            {
                bSuccessed = AddLock(LockType.Form, ID, LockState, UserID);
            }
            else if (LockState == 2)
            {
                // Shared mode sets shared form and department locks and an exclusive view lock.
                // For example, ID "R1" with DepartID 7 gives the keys "R1", "7" and "R1|7".
                DataLock[] Locks = new DataLock[3];
                Locks[0] = new DataLock(UserID, ModuleEnum.Statement, (DataEnum)LockType.Form, ID, 
                                            LockLevelEnum.Share);
                Locks[1] = new DataLock(UserID, ModuleEnum.Statement, (DataEnum)LockType.ColFile, DepartID.ToString(),
                                            LockLevelEnum.Share);
                Locks[2] = new DataLock(UserID, ModuleEnum.Statement, (DataEnum)LockType.View, ID + "|" + DepartID.ToString(), 
                                            LockLevelEnum.SingleUser);
                int iLockUserID = 0;

                // The whole group is passed in one call, and only its boolean result is kept.
                bSuccessed = _LockManger.AddLocks(Locks, out iLockUserID);
            }
            else
            {
                // Any other LockState, such as 1, adds a fourth lock keyed ID|DepartID|yyyyMMdd at
                // the requested level, while the view lock becomes shared.
                DataLock[] Locks = new DataLock[4];
                Locks[0] = new DataLock(UserID, ModuleEnum.Statement, (DataEnum)LockType.Form, ID, 
                                            LockLevelEnum.Share);
                Locks[1] = new DataLock(UserID, ModuleEnum.Statement, (DataEnum)LockType.ColFile, DepartID.ToString(),
                                            LockLevelEnum.Share);
                Locks[2] = new DataLock(UserID, ModuleEnum.Statement, (DataEnum)LockType.View, ID + "|" + DepartID.ToString(),
                                            LockLevelEnum.Share);
                Locks[3] = new DataLock(UserID, ModuleEnum.Statement, (DataEnum)LockType.borReading, ID + "|" + DepartID.ToString() + "|" + Date.ToString("yyyyMMdd"),
                                            LockLevel);
                int iLockUserID = 0;

                bSuccessed = _LockManger.AddLocks(Locks, out iLockUserID);
            }

            if (bSuccessed)
            {
                // Only successful locks are recorded, one row per call, with FTimeAttr naming the
                // branch taken so removal can find it.
                lock (m_dtLockInfo)
                {
                    DataRow dr = m_dtLockInfo.NewRow();
                    dr["FUSERID"] = UserID;

                    if (DepartID == -11)
                    {
                        dr["FDEPARTID"] = DBNull.Value;
                        dr["FREPFORMATID"] = ID;
                        dr["FDate"] = DBNull.Value;
                        dr["FTimeAttr"] = 1;
                    }
                    else if (LockState == 2)
                    {
                        dr["FDEPARTID"] = DepartID;
                        dr["FREPFORMATID"] = ID;
                        dr["FDate"] = DBNull.Value;
                        dr["FTimeAttr"] = 2;
                    }
                    else
                    {
                        dr["FDEPARTID"] = DepartID;
                        dr["FREPFORMATID"] = ID;
                        // FDate is a string column, so the DateTime is stored in its string form.
                        dr["FDate"] = Date;
                        dr["FTimeAttr"] = 3;
                    }

                    m_dtLockInfo.Rows.Add(dr);
                    // Accepting changes leaves the row Unchanged, so a later Delete followed by
                    // AcceptChanges removes it from the table.
                    m_dtLockInfo.AcceptChanges();
                }
            }

            return bSuccessed;
        }

        /// <summary>
        /// 释放锁定
        /// </summary>
        /// <param name="lockType"></param>
        /// <param name="ID"></param>
        /// <param name="UserID"></param>
        public void RemoveLock(LockType lockType, string ID, int UserID)
        {
            // The level passed here is always Share, whatever level was used when locking.
            DataLock Lock = new DataLock(UserID, ModuleEnum.Statement, (DataEnum)lockType, ID, LockLevelEnum.Share);
            _LockManger.UnLock(Lock);
        }

        /// <summary>
        /// 释放集团报表数据锁
        /// </summary>
        /// <param name="ID"></param>
        /// <param name="DepartID"></param>
        /// <param name="Date"></param>
        /// <param name="UserID"></param>
        public void removeReportDataLock(string ID, int DepartID, DateTime Date, int UserID)
        {
            // A blank ID returns at once, with no lock released and no row removed.
            if (ID.Trim() == "")
            {
                return;
            }

            if (DepartID == -11)
            {
                // Mirrors the -11 branch of AddReportDataLock: only the form lock and its
                // FTimeAttr 1 row are removed.
                RemoveLock(LockType.Form, ID, UserID);

                lock (m_dtLockInfo)
                {
                    DataRow[] drs = m_dtLockInfo.Select(string.Format("FUSERID = '{0}' and FREPFORMATID = '{1}' and FTimeAttr = 1", UserID.ToString(), ID));
                    // A row is deleted only when exactly one matches; zero or several matches
                    // leave the table as it is.
                    if (drs.Length == 1)
                    {
                        drs[0].Delete();
                        m_dtLockInfo.AcceptChanges();
                    }
                }
            }
            else if (Date.CompareTo(DateTime.MinValue) == 0)
            {
                // Shared mode is chosen here by Date being DateTime.MinValue, not by a lock state,
                // so callers releasing a shared-mode lock pass MinValue; the lock group repeats
                // the one built when locking, view level included.
                DataLock[] Locks = new DataLock[3];
                Locks[0] = new DataLock(UserID, ModuleEnum.Statement, (DataEnum)LockType.Form, ID, 
                                            LockLevelEnum.Share);
                Locks[1] = new DataLock(UserID, ModuleEnum.Statement, (DataEnum)LockType.ColFile, DepartID.ToString(), 
                                            LockLevelEnum.Share);
                Locks[2] = new DataLock(UserID, ModuleEnum.Statement, (DataEnum)LockType.View, ID + "|" + DepartID.ToString(), 
                                            LockLevelEnum.SingleUser);
                _LockManger.UnLocks(Locks);

                lock (m_dtLockInfo)
                {
                    DataRow[] drs = m_dtLockInfo.Select(string.Format("FUSERID = '{0}' and FREPFORMATID = '{1}' and FTimeAttr = 2 and FDEPARTID = '{2}'",
                                                                        UserID.ToString(), ID, DepartID.ToString()));
                    if (drs.Length == 1)
                    {
                        drs[0].Delete();
                        m_dtLockInfo.AcceptChanges();
                    }
                }
            }
            else
            {
                // Dated branch: all four locks, borReading included, are released with Share as
                // the level, whatever level was used when locking.
                DataLock[] Locks = new DataLock[4];
                Locks[0] = new DataLock(UserID, ModuleEnum.Statement, (DataEnum)LockType.Form, ID, 
                                            LockLevelEnum.Share);
                Locks[1] = new DataLock(UserID, ModuleEnum.Statement, (DataEnum)LockType.ColFile, DepartID.ToString(),
                                            LockLevelEnum.Share);
                Locks[2] = new DataLock(UserID, ModuleEnum.Statement, (DataEnum)LockType.View, ID + "|" + DepartID.ToString(),
                                            LockLevelEnum.Share);
                Locks[3] = new DataLock(UserID, ModuleEnum.Statement, (DataEnum)LockType.borReading, ID + "|" + DepartID.ToString() + "|" + Date.ToString("yyyyMMdd"),
                                            LockLevelEnum.Share);
                _LockManger.UnLocks(Locks);

                lock (m_dtLockInfo)
                {
                    DataRow[] drs = m_dtLockInfo.Select(string.Format("FUSERID = '{0}' and FREPFORMATID = '{1}' and FTimeAttr = 3 and FDEPARTID = '{2}'",
                                                                        UserID.ToString(), ID, DepartID.ToString()));
                    if (drs.Length == 1)
                    {
                        drs[0].Delete();
                        m_dtLockInfo.AcceptChanges();
                    }
                }
            }
        }


        /// <summary>
        /// 某一用户异常退出时清理该用户的所有锁资源
        /// </summary>
        /// <param name="UserID"></param>
        public void RemoveAllLocksOfUser(int UserID)
        {
            // Clears every lock the manager holds for the user, then every m_dtLockInfo row for
            // that user.
            _LockManger.RemoveLockByUser(UserID);
            RemoveAllLockInLockInfoForUser(UserID);
        }


        /// <summary>
        /// 某一用户退出一个模块异常退出时清理该用户的一个模块的所有锁资源；
        /// </summary>
        /// <param name="UserID"></param>
        /// <param name="sLockModule">模块名称</param>
        public void RemoveAllLocksOfUser(int UserID, string sLockModule)
        {
            // System is the default, so any module name other than the two listed is handled as
            // System.
            ModuleEnum modEnum = ModuleEnum.System;

            switch (sLockModule)
            {
                case "系统管理": modEnum = ModuleEnum.System;
                    break;
                case "集团报表": modEnum = ModuleEnum.Statement;
                    break;
            }
            _LockManger.RemoveLockByUserAndModule(UserID, modEnum);
            // Only Statement module cleanup clears m_dtLockInfo rows, since those rows are all
            // written by the report lock methods.
            if (modEnum == ModuleEnum.Statement)//报表数据锁都属于集团报表模块
            {
                RemoveAllLockInLockInfoForUser(UserID);
            }
        }

        /// <summary>
        /// 在数据表m_dtLockInfo中删除相应的锁信息
        /// </summary>
        /// <param name="iUserID"></param>
        private void RemoveAllLockInLockInfoForUser(int iUserID)
        {
            lock (m_dtLockInfo)
            {
                // Every row for the user is deleted, whatever its FTimeAttr.
                DataRow[] drs = m_dtLockInfo.Select(string.Format("FUSERID = '{0}'", iUserID.ToString()));
                if (drs.Length > 0)
                {
                    foreach (DataRow dr in drs)
                    {
                        dr.Delete();
                    }
                    m_dtLockInfo.AcceptChanges();
                }
            }
        }


        #endregion

        #region 当前已打开窗口计数器，目前在选择文件中决定是否关闭断开远程连接；
        /// <summary>
        /// 当前已打开窗口计数器，目前在选择文件中决定是否关闭断开远程连接；
        /// 存在此问题时，会导致如下问题发生：服务器上用户1，打开“选择文件中”，但是没有禁用远程，
        /// 而在客户端登录时会弹出已登录的对话框，此时如果用户1单机“否”进入“异常退出时是否保存”的页面，
        /// 此时客户端弹出登录框，在登录框点击“取消”，则使用远程连接的计数会变为-1
        /// </summary>
        /// <param name="iFlag">1:加1；2:减1</param>
        /// <param name="sFunName"></param>
        /// <returns></returns>
        public int CountOfUsing(int iFlag, string sFunName)
        {
            int iReturn;

            // The dictionary is an instance field declared below, so each remoting object keeps
            // its own counters.
            lock (m_gdCountOfUsing)
            {
                // An unknown function name starts at 0 before the flag is applied.
                if (!m_gdCountOfUsing.ContainsKey(sFunName))
                {
                    m_gdCountOfUsing.Add(sFunName, 0);
                }

                // A flag of 1 adds one and 2 subtracts one but never goes below zero; for example,
                // a count of 0 with flag 2 stays 0, and any other flag only reads the count.
                switch (iFlag)
                {
                    case 1: 
                        m_gdCountOfUsing[sFunName]++;
                        break;

                    case 2: 
                        if (m_gdCountOfUsing[sFunName] > 0) 
                        {
                            m_gdCountOfUsing[sFunName]--;
                        }
                        break;
                }
                iReturn = m_gdCountOfUsing[sFunName];
            }
            return iReturn;
        }

        /// <summary>
        /// 使用远程服务的对象计数器，对于此变量不能做成静态的
        /// </summary>
        private Dictionary<string, int> m_gdCountOfUsing = new Dictionary<string, int>();
        #endregion

        /// <summary>
        /// 如果不加下面的两行，则需要在客户端定时调用“服务有效期Lease”
        /// </summary>
        /// <returns></returns>
        public override object InitializeLifetimeService()
        {
            // 不关心Lease的其它功能
            System.Runtime.Remoting.Lifetime.ILease l =
                   (System.Runtime.Remoting.Lifetime.ILease)base.InitializeLifetimeService();
            // Lease values can only be changed while the lease is Initial; a zero InitialLeaseTime
            // means the lease never expires.
            if (l.CurrentState == System.Runtime.Remoting.Lifetime.LeaseState.Initial)
            {
                // 设置InitialLeaseTime的初值为零，表示对象永远不会被回收
                l.InitialLeaseTime = TimeSpan.Zero;
            }
            // 返回一个对象
            return l;
        }
    }
}

/*
 * Implements ISpringConnector as a remote object by forwarding each call: database work goes to
 * AuthTest, BasicInfo and LogHandle, while sessions, modules and locks go to the controller given
 * to the constructor and to the OnlineUserManager instance. Session state lives in those two
 * objects, so the session created by Login is the one that EnterBusinessModule, Logout and
 * CheckUserPassword later find. The lock overloads that report holders rebuild DataLock
 * descriptions of what the controller tried to take, and LockResult asks LockManager who holds
 * them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using PrileVex.Finance.Common;
using PrileVex.Finance.Interface.Statement;
using PrileVex.Finance.Server.Common;

namespace PrileVex.Finance.Server
{
    /// <summary>
    /// SpringConnector的服务器端：数据调用转给AuthTest、BasicInfo、LogHandle，
    /// 会话及锁的调用转给发布的TSeverCommnInfoCtrl
    /// </summary>
    public class SpringConnectorService : MarshalByRefObject, ISpringConnector
    {
        /// <summary>
        /// Shared with the object that Program publishes under the other URI, so both endpoints see
        /// the same sessions and locks.
        /// </summary>
        private readonly TSeverCommnInfoCtrl _ctrl;
        /// <summary>
        /// Taken once from GetInstance when the service is built; module entry and exit for each
        /// session go through it.
        /// </summary>
        private readonly OnlineUserManager _UserManger = OnlineUserManager.GetInstance();

        public SpringConnectorService(TSeverCommnInfoCtrl ctrl)
        {
            _ctrl = ctrl;
        }

        /// <summary>
        /// 服务对象永不回收
        /// </summary>
        public override object InitializeLifetimeService()
        {
            // A null lease gives the marshaled object an unlimited lifetime, so remote clients
            // keep reaching it however long they stay idle.
            return null;
        }

        /// <summary>
        /// 校验用户后登记会话(AddUser的拒绝原样抛给调用者)，新的会话标识放在AuthKey中；失败时记录无效登录
        /// </summary>
        public bool Login(ref UserLoginInfo userLoginInfo, ref int iErrCode)
        {
            // On failure, UserID is whatever the client sent, because AuthTest.Login fills it in
            // only after a successful check; ErrCode reaches the client through ref.
            if (!AuthTest.Login(ref userLoginInfo, out iErrCode))
            {
                _ctrl.AddFailLoginUser(userLoginInfo.UserID, userLoginInfo.UserName, userLoginInfo.ComputerIP,
                    userLoginInfo.ComputerName, userLoginInfo.AppName);
                return false;
            }
            // The client's AuthKey is passed in by ref, and whatever AddUser leaves in it is
            // copied back, so the client receives the session identifier through its ref argument.
            string sessionID = userLoginInfo.AuthKey;
            _ctrl.AddUser(userLoginInfo, ref sessionID);
            userLoginInfo.AuthKey = sessionID;
            return true;
        }

        /// <summary>
        /// 已登录的会话进入另一业务模块，并以会话中的用户填写登录信息
        /// </summary>
        public bool EnterBusinessModule(ref string sessionID, ref UserLoginInfo userLoginInfo)
        {
            UserLoginInfo sessionUser;
            // || short-circuits: when entering the module fails, the session is not looked up and
            // userLoginInfo stays as it was sent.
            if (!_UserManger.EnterBusinessModule(sessionID, userLoginInfo.module)
                || !_ctrl.GetUserLoginInfoBySessionID(sessionID, out sessionUser))
            {
                return false;
            }
            // The identity and machine fields come from the session and overwrite the client's
            // values; module and AppName stay as the client set them.
            userLoginInfo.UserID = sessionUser.UserID;
            userLoginInfo.UserName = sessionUser.UserName;
            userLoginInfo.ComputerIP = sessionUser.ComputerIP;
            userLoginInfo.ComputerName = sessionUser.ComputerName;
            userLoginInfo.AuthKey = sessionID;
            return true;
        }

        public bool KeepConnection(ref string sessionID)
        {
            // True while the controller still holds the session.
            return _ctrl.ExistUser(sessionID);
        }

        /// <summary>
        /// 退出业务模块；退出最后一个模块即注销会话
        /// </summary>
        public void Logout(ref string sessionID, SubSysModule module)
        {
            // For example, a session that entered only Finance and logs out of Finance is removed
            // entirely, while one that entered Finance and General only leaves Finance; no entered
            // modules, or a different single module, takes the exit branch.
            SubSysModule[] modules = _UserManger.GetEnteredModules(sessionID);
            if (modules.Length == 1 && modules[0] == module)
            {
                _ctrl.removeUserByAuthKey(sessionID);
            }
            else
            {
                _UserManger.ExitBusinessModule(sessionID, module);
            }
        }

        /// <summary>
        /// 返回该单位(注册单位ID)的单位代码，供ERP调用使用；单位不存在时为空
        /// </summary>
        public string InitYGContext(int userID, int orgID)
        {
            DataSet ds;
            string sError;
            // Reads every registered unit and matches orgID in memory; a failed query or no match
            // returns an empty string.
            if (AuthTest.GetRegCompanyData("", out ds, out sError))
            {
                foreach (DataRow dr in ds.Tables[0].Rows)
                {
                    if (Convert.ToInt32(dr["FDepartID"]) == orgID)
                    {
                        return dr["FDWDM"].ToString();
                    }
                }
            }
            return "";
        }

        public DataSet GetMenus(ref string sessionID, string appName, int ModuleTaskID)
        {
            // This overload filters only by application and task, not by user or permission.
            return BasicInfo.CreateMenuDataSet(appName, ModuleTaskID);
        }

        public DataSet GetMenus(ref string sessionID, string sFRegCompanyID, string appName, int iUserID, bool bERP)
        {
            return BasicInfo.GetMenuDataSet(sFRegCompanyID, appName, iUserID, bERP);
        }

        /// <summary>
        /// 校验会话用户的密码；iUserID不是会话用户时按用户不存在处理
        /// </summary>
        public int CheckUserPassword(ref string sessionID, int iUserID, string sPassword)
        {
            UserLoginInfo sessionUser;
            // The user name is taken from the session rather than from the caller, so an unknown
            // session or a mismatched iUserID yields 1 without touching the database.
            if (!_ctrl.GetUserLoginInfoBySessionID(sessionID, out sessionUser) || sessionUser.UserID != iUserID)
            {
                return AuthTest.UserNotFound;
            }
            string sPassKey, sUrl;
            return AuthTest.CheckUserPassword(sessionUser.UserName, sPassword, out sPassKey, out sUrl);
        }

        public bool ChangePassword(ref string sessionID, int iUserID, string sPassword)
        {
            return AuthTest.ChangePassword(iUserID, sPassword);
        }

        public bool CheckUserFuncPermission(ref string sessionID, string sFRegCompanyID, int iPerID, int iUserID, DateTime dateTime)
        {
            return AuthTest.CheckUserFuncPermission(sFRegCompanyID, iPerID, iUserID, dateTime);
        }

        public bool CheckUserTimePermission(ref string sessionID, int iUserID)
        {
            return AuthTest.CheckUserTimePermission(iUserID);
        }

        public string GetSysParam(ref string sessionID, string sParamName)
        {
            return AuthTest.GetSysParam(sParamName);
        }

        public bool SetSysParam(ref string sessionID, string sParamName, string sValue, string sDescription)
        {
            return AuthTest.SetSysParam(sParamName, sValue, sDescription);
        }

        public bool SetUserValue(ref string sessionID, int iUserID, string sField, string sValue, out string sError)
        {
            return AuthTest.SetUserValue(iUserID, sField, sValue, out sError);
        }

        public string GetUserValue(ref string sessionID, int iUserID, string sField, out string sError)
        {
            return AuthTest.GetUserValue(iUserID, sField, out sError);
        }

        public int CheckUserRptPermission(ref string sessionID, string sFRegCompanyID, int iUserID, int iRepID, int iDepartID, int iYear)
        {
            return AuthTest.CheckUserRptPermission(sFRegCompanyID, iUserID, iRepID, iDepartID, iYear);
        }

        public bool BatchCheckUserRptPermission(ref string sessionID, string sFRegCompanyID, int iUserID, DataSet dsSelRpt,
            DataSet dsSelCompany, int iYear, int iFPermission, out string sError)
        {
            return AuthTest.BatchCheckUserRptPermission(sFRegCompanyID, iUserID, dsSelRpt, dsSelCompany, iYear, iFPermission, out sError);
        }

        public bool BatchCheckRptLocked(ref string sessionID, string sFRegCompanyID, DataSet dsSelRpt, DataSet dsSelCompany,
            DateTime timeStart, DateTime timeEnd, int iModule, out string sError)
        {
            return AuthTest.BatchCheckRptLocked(sFRegCompanyID, dsSelRpt, dsSelCompany, timeStart, timeEnd, iModule, out sError);
        }

        public bool CheckUserRptSetPermission(ref string sessionID, string sFRegCompanyID, int iRepID, int iUserID)
        {
            return AuthTest.CheckUserRptSetPermission(sFRegCompanyID, iRepID, iUserID);
        }

        public bool IsRptLocked(ref string sessionID, string sFRegCompanyID, bool bIsPublicRep, int iRepID, int iDepartID, int iYear,
            int iMonth, int iDay, int iModule, out string sLockMsg)
        {
            return AuthTest.IsRptLocked(sFRegCompanyID, bIsPublicRep, iRepID, iDepartID, iYear, iMonth, iDay, iModule, out sLockMsg);
        }

        public string GetStatementSysParam(ref string sessionID, string sRegDeptID, string sParamName)
        {
            return AuthTest.GetStatementSysParam(sRegDeptID, sParamName);
        }

        public bool SetStatementSysParam(ref string sessionID, string sRegDeptID, string sParamName, string sValue, out string sError)
        {
            return AuthTest.SetStatementSysParam(sRegDeptID, sParamName, sValue, out sError);
        }

        public bool GetStatementTypeData(ref string sessionID, out DataSet StatementTypeData, out string sErroMsg)
        {
            return AuthTest.GetStatementTypeData(out StatementTypeData, out sErroMsg);
        }

        public bool GetStatementTypeData(ref string sessionID, string sFilter, out DataSet dsStatementType, out string sError)
        {
            return AuthTest.GetStatementTypeData(sFilter, out dsStatementType, out sError);
        }

        public bool CheckUserPayAcctPermission(ref string sessionID, string AcctID, int iUserID)
        {
            return AuthTest.CheckUserPayAcctPermission(AcctID, iUserID);
        }

        public bool CheckUserPayItemPermission(ref string sessionID, string CurrAcctID, int iUserID, string PayItemID)
        {
            return AuthTest.CheckUserPayItemPermission(CurrAcctID, iUserID, PayItemID);
        }

        public bool CheckUserPayQueryPermission(ref string sessionID, string CurrAcctID, int iUserID, DateTime VisitDateTime)
        {
            return AuthTest.CheckUserPayQueryPermission(CurrAcctID, iUserID, VisitDateTime);
        }

        public bool CheckUserPayDeptPermission(ref string sessionID, string CurrAcctID, int iUserID, string DeptID)
        {
            return AuthTest.CheckUserPayDeptPermission(CurrAcctID, iUserID, DeptID);
        }

        public bool GetRegCompanyData(ref string sessionID, string sFilter, out DataSet dsRegDepment, out string sError)
        {
            return AuthTest.GetRegCompanyData(sFilter, out dsRegDepment, out sError);
        }

        /// <summary>
        /// ERP调用可见全部注册单位；其他调用只见已得到授权的单位
        /// </summary>
        public bool GetRegCompanyDataForERP(ref string sessionID, bool bForERP, string sFilter, out DataSet dsRegDepment, out string sError)
        {
            bool bResult = AuthTest.GetRegCompanyData(sFilter, out dsRegDepment, out sError);
            // A failed query skips the filtering and returns false with an empty DataSet.
            if (bResult && !bForERP)
            {
                // The licensed list is a comma-separated ID string, and each row's FDepartID text
                // must equal one entry exactly, so "3" matches but " 3" does not.
                List<string> licensed = new List<string>(_ctrl.GetHasLienceRegCompanyID().Split(','));
                // Select() returns a snapshot array so that rows can be deleted inside the loop;
                // Delete only marks them, and AcceptChanges at the end removes them, leaving
                // callers only the licensed units.
                foreach (DataRow dr in dsRegDepment.Tables[0].Select())
                {
                    if (!licensed.Contains(dr["FDepartID"].ToString()))
                    {
                        dr.Delete();
                    }
                }
                dsRegDepment.AcceptChanges();
            }
            return bResult;
        }

        public bool CheckUserLoginCount(ref string sessionID, int iRegCompanyID, out bool bHaveYSModule)
        {
            return _ctrl.CheckUserLoginCount(sessionID, iRegCompanyID, out bHaveYSModule);
        }

        public int AddLog(ref string sessionID, TSystemLogInfo log, out string sError, out int iLogID)
        {
            return LogHandle.AddLog(log, out sError, out iLogID);
        }

        public bool AddLock(ref string sessionID, LockType lockType, string ID, int LockState, int UserID)
        {
            return _ctrl.AddLock(lockType, ID, LockState, UserID);
        }

        public bool AddLock(ref string sessionID, LockType lockType, string ID, int LockState, int UserID, out int LockUserID,
            out int[] ShareUserIDs)
        {
            // LockState 1 asks for an exclusive lock and any other value for a shared one; this
            // rebuilt DataLock has to match what the controller tried so that LockResult asks
            // about the right lock.
            return LockResult(_ctrl.AddLock(lockType, ID, LockState, UserID), out LockUserID, out ShareUserIDs,
                NewLock(lockType, ID, UserID, LockState == 1 ? LockLevelEnum.SingleUser : LockLevelEnum.Share));
        }

        public void RemoveLock(ref string sessionID, LockType lockType, string ID, int UserID)
        {
            _ctrl.RemoveLock(lockType, ID, UserID);
        }

        public void RemoveAllLocksOfUser(ref string sessionID, int UserID, string sLockModule)
        {
            _ctrl.RemoveAllLocksOfUser(UserID, sLockModule);
        }

        public int CountOfUsing(ref string sessionID, int iFlag, string sFunName)
        {
            return _ctrl.CountOfUsing(iFlag, sFunName);
        }

        public bool AddReportDataLock(ref string sessionID, string ID, int DepartID, DateTime Date, int LockState, int UserID)
        {
            return _ctrl.AddReportDataLock(ID, DepartID, Date, LockState, UserID);
        }

        public bool AddReportDataLock(ref string sessionID, string ID, int DepartID, DateTime Date, int LockState, int UserID,
            out int LockUserID, out int[] ShareUserIDs)
        {
            // the locks TSeverCommnInfoCtrl.AddReportDataLock takes, at the levels it takes them
            LockLevelEnum level = LockState == 1 ? LockLevelEnum.SingleUser : LockLevelEnum.Share;
            // Example for ID "8", DepartID 3 and LockState 2: Form "8" shared, ColFile "3" shared,
            // View "8|3" exclusive, and borReading "8|3|" plus the date as yyyyMMdd shared. Only
            // DepartID -11 gives the Form lock the requested level. The order here decides whose
            // holder LockResult reports first.
            return LockResult(_ctrl.AddReportDataLock(ID, DepartID, Date, LockState, UserID), out LockUserID, out ShareUserIDs,
                NewLock(LockType.Form, ID, UserID, DepartID == -11 ? level : LockLevelEnum.Share),
                NewLock(LockType.ColFile, DepartID.ToString(), UserID, LockLevelEnum.Share),
                NewLock(LockType.View, ID + "|" + DepartID, UserID, LockState == 2 ? LockLevelEnum.SingleUser : LockLevelEnum.Share),
                NewLock(LockType.borReading, ID + "|" + DepartID + "|" + Date.ToString("yyyyMMdd"), UserID, level));
        }

        /// <summary>
        /// 对每张报表(FRepID, FName)在每个单位(FDepartID)加锁，返回未能全部加锁的报表名，以逗号分隔
        /// </summary>
        public string BatchAddRepDataLock(ref string sessionID, DataSet dsRepFormat, DataSet dsDept, DateTime dt, int iLockState, int iUserID)
        {
            // Names are joined with commas and no leading comma, so if reports A and C fail the
            // result is "A,C"; an empty string means every pair was locked.
            string sNotLocked = "";
            foreach (DataRow rep in dsRepFormat.Tables[0].Rows)
            {
                bool bLocked = true;
                foreach (DataRow dept in dsDept.Tables[0].Rows)
                {
                    // &= does not short-circuit, so every unit is tried even after a failure, and
                    // locks taken for the other units stay held when the report is listed as not
                    // locked.
                    bLocked &= _ctrl.AddReportDataLock(rep["FRepID"].ToString(), Convert.ToInt32(dept["FDepartID"]), dt, iLockState, iUserID);
                }
                if (!bLocked)
                {
                    sNotLocked += (sNotLocked == "" ? "" : ",") + rep["FName"];
                }
            }
            return sNotLocked;
        }

        public void RemoveReportDataLock(ref string sessionID, string ID, int DepartID, DateTime Date, int UserID)
        {
            _ctrl.removeReportDataLock(ID, DepartID, Date, UserID);
        }

        private static DataLock NewLock(LockType lockType, string ID, int UserID, LockLevelEnum level)
        {
            // LockType is cast by numeric value, so Form (2) becomes the DataEnum member numbered
            // 2; the module is always Statement.
            return new DataLock(UserID, ModuleEnum.Statement, (DataEnum)lockType, ID, level);
        }

        /// <summary>
        /// 加锁失败时给出第一个因他人持有而加不上的锁的持有者；成功或无他人持有时为-1和null
        /// </summary>
        private static bool LockResult(bool bLocked, out int LockUserID, out int[] ShareUserIDs, params DataLock[] locks)
        {
            LockUserID = -1;
            ShareUserIDs = null;
            // Runs only after a failed lock and stops at the first lock for which GetLockHolders
            // yields a user ID other than -1 or a share list, so earlier locks in the argument
            // list take precedence; on success the outputs stay -1 and null.
            for (int i = 0; !bLocked && i < locks.Length && LockUserID == -1 && ShareUserIDs == null; i++)
            {
                LockManager.GetInstance().GetLockHolders(locks[i], out LockUserID, out ShareUserIDs);
            }
            return bLocked;
        }
    }
}

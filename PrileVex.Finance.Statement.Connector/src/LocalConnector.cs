/*
 * Implements IConnector in-process: login, password, permission, parameter and report-lock queries
 * go straight to the static AuthTest class, menus come from BasicInfo and log records go to
 * LogHandle. No authentication key is carried between calls. The only state is the ready flag,
 * which a successful Login sets, Disconnect clears and IsReady reports. Each forwarding method
 * hands back AuthTest's result and out parameters unchanged. The lock members and a few others
 * answer with fixed values and call nothing.
 */
using System;
using System.Data;
using PrileVex.Finance.Interface.Statement;
using PrileVex.Finance.Common;
using PrileVex.Finance.Server;

namespace PrileVex.Finance.Statement.Connector
{
    public class LocalConnector : IConnector
    {
        /// <summary>
        /// True only between a successful Login and the next Disconnect. A failed Login leaves the
        /// previous value, and Logout does not touch it.
        /// </summary>
        private bool ready;

        public LocalConnector(string url, string sessionID)
        {

        }

        /// <summary>
        /// Starts out false, since the constructor sets nothing, so this reports false until Login
        /// succeeds.
        /// </summary>
        public bool IsReady()
        {
            return ready;
        }

        /// <summary>
        /// AuthTest.Login may rewrite loginInfo through the ref parameter and sets ErrCode, and
        /// both reach the caller as they are. Only a true result marks the connector ready. A false
        /// one keeps the earlier state, so a failed second login after a success still reports
        /// ready.
        /// </summary>
        public bool Login(ref UserLoginInfo loginInfo, out int ErrCode)
        {
            bool bResult = AuthTest.Login(ref loginInfo, out ErrCode);
            if (bResult)
            {
                ready = true;
            }
            return bResult;
        }

        /// <summary>
        /// Clears the ready flag only. No call goes to AuthTest, so nothing recorded there by Login
        /// is undone.
        /// </summary>
        public void Disconnect()
        {
            try
            {
                ready = false;
            }
            catch { }
        }

        /// <summary>
        /// Builds the menu set from the application name and module task ID through BasicInfo. The
        /// ready flag is not checked, so this answers before Login as well.
        /// </summary>
        public DataSet GetMenus(string appName, int ModuleTaskID)
        {
            return BasicInfo.CreateMenuDataSet(appName, ModuleTaskID);
        }

        /// <summary>
        /// Overload keyed by registered company or unit code and user. The bERP flag goes to
        /// BasicInfo.GetMenuDataSet unchanged, and that method decides how it is used.
        /// </summary>
        public DataSet GetMenus(string RegCompanyIDOrDWDM, string appName, int iUserID, bool bERP)
        {
            return BasicInfo.GetMenuDataSet(RegCompanyIDOrDWDM, appName, iUserID, bERP);
        }

        /// <summary>
        /// Has no backing field. Assigned values are dropped and reads always give an empty string,
        /// so code that copies the key around each call, as WSConnector does, sees no change here.
        /// </summary>
        public string AuthKey
        {
            set { }
            get { return ""; }
        }

        /// <summary>
        /// AuthTest also yields a pass key and a URL through out parameters. Both are discarded
        /// here, and only the integer code reaches the caller.
        /// </summary>
        public int CheckUserPassword(string sUserName, string sPassword)
        {
            string sPassKey, sUrl;
            return AuthTest.CheckUserPassword(sUserName, sPassword, out sPassKey, out sUrl);
        }

        public bool ChangePassword(int iUserID, string sPassword)
        {
            return AuthTest.ChangePassword(iUserID, sPassword);
        }

        public bool CheckUserFuncPermission(string sFRegCompanyID, int iPerID, int iUserID,
            DateTime dateTime)
        {
            return AuthTest.CheckUserFuncPermission(sFRegCompanyID, iPerID, iUserID, dateTime);
        }

        public bool CheckUserTimePermission(int iUserID)
        {
            return AuthTest.CheckUserTimePermission(iUserID);
        }

        public string GetSysParam(string sParamName)
        {
            return AuthTest.GetSysParam(sParamName);
        }

        public bool SetSysParam(string sParamName, string sValue, string sDescription)
        {
            return AuthTest.SetSysParam(sParamName, sValue, sDescription);
        }

        /// <summary>
        /// Does nothing and, unlike Disconnect, leaves the ready flag set.
        /// </summary>
        public void Logout()
        {

        }

        public bool SetUserValue(int iUserID, string sField, string sValue, out string sError)
        {
            return AuthTest.SetUserValue(iUserID, sField, sValue, out sError);
        }

        public string GetUserValue(int iUserID, string sField, out string sError)
        {
            return AuthTest.GetUserValue(iUserID, sField, out sError);
        }

        /// <summary>
        /// Answers true with bHaveYSModule false for any company ID, without asking AuthTest.
        /// </summary>
        public bool CheckUserLoginCount(int iRegCompanyID, out bool bHaveYSModule)
        {
            bHaveYSModule = false;
            return true;
        }



        public int CheckUserRptPermission(string sFRegCompanyID, int iUserID, int iRepID, int iDepartID, int iYear)
        {
            return AuthTest.CheckUserRptPermission(sFRegCompanyID,iUserID, iRepID, iDepartID, iYear);
        }

        /// <summary>
        /// Both DataSets go to AuthTest as given, and any error text comes back through sError.
        /// </summary>
        public bool BatchCheckUserRptPermission(string sFRegCompanyID, int iUserID, DataSet dsSelRpt
            , DataSet dsSelCompany, int iYear, int iFPermission, out string sError)
        {
            return AuthTest.BatchCheckUserRptPermission(sFRegCompanyID, iUserID, dsSelRpt, dsSelCompany, iYear, iFPermission, out sError);
        }

        public bool BatchCheckRptLocked(string sFRegCompanyID, DataSet dsSelRpt, 
            DataSet dsSelCompany, DateTime timeStart, DateTime timeEnd, 
            int iModule, out string sError) 
        {
            return AuthTest.BatchCheckRptLocked(sFRegCompanyID, dsSelRpt, dsSelCompany, timeStart, timeEnd, iModule, out sError);
        }

        public bool CheckUserRptSetPermission(string sFRegCompanyID, int iRepID, int iUserID)
        {
            return AuthTest.CheckUserRptSetPermission(sFRegCompanyID, iRepID, iUserID);
        }

        /// <summary>
        /// Reports success for any input without recording a lock, so callers never see a lock
        /// conflict through this connector.
        /// </summary>
        public bool AddReportDataLock(string ID, int DepartID, DateTime Date, int LockState, int UserID)
        {
            return true;
        }


        /// <summary>
        /// Returns an empty string for any input. WSConnector's version returns the names of
        /// reports it did not lock, so here no report is ever named.
        /// </summary>
        public string BatchAddRepDataLock(DataSet dsRepFormat, DataSet dsDept, DateTime dt, int iLockState, int iUserID)
        {
            return "";
        }

        /// <summary>
        /// Callers receive -1 as LockUserID and a null ShareUserIDs array, so code that reads the
        /// shares must allow for null.
        /// </summary>
        public bool AddReportDataLock(string ID, int DepartID, DateTime Date, int LockState, int UserID, out int LockUserID, out int[] ShareUserIDs)
        {
            LockUserID = -1;
            ShareUserIDs = null;
            return true;
        }

        public void removeReportDataLock(string ID, int DepartID, DateTime Date, int UserID)
        {
            return;
        }

        public string GetStatementSysParam(string sRegDeptID,string sParamName)
        {
            return AuthTest.GetStatementSysParam(sRegDeptID, sParamName); 
        } 

        public bool SetStatementSysParam(string sRegDeptID, string sParamName, string sValue, out string sError)
        {
            return AuthTest.SetStatementSysParam(sRegDeptID, sParamName, sValue, out sError);
        }

        public bool GetStatementTypeData(out DataSet StatementTypeData, out string sErroMsg)
        {
            return AuthTest.GetStatementTypeData(out StatementTypeData, out sErroMsg);
        }

        /// <summary>
        /// The public-report flag and every date part go to AuthTest unchanged, and sLockMsg
        /// carries whatever message AuthTest sets.
        /// </summary>
        public bool IsRptLocked(string sFRegCompanyID, bool bIsPublicRep, int iRepID, int iDepartID, int iYear, int iMonth, int iDay, int iModule, out string sLockMsg)
        {
            return AuthTest.IsRptLocked(sFRegCompanyID,bIsPublicRep, iRepID, iDepartID, iYear, iMonth, iDay, iModule, out sLockMsg);
        }

        public bool CheckUserPayAcctPermission(string AcctID, int iUserID)
        {
            return AuthTest.CheckUserPayAcctPermission(AcctID, iUserID);
        }

        public bool CheckUserPayItemPermission(string CurrAcctID, int iUserID, string PayItemID)
        {
            return AuthTest.CheckUserPayItemPermission(CurrAcctID, iUserID, PayItemID);
        }

        public bool CheckUserPayQueryPermission(string CurrAcctID, int iUserID, DateTime VisitDateTime)
        {
            return AuthTest.CheckUserPayQueryPermission(CurrAcctID, iUserID, VisitDateTime);
        }

        public bool CheckUserPayDeptPermission(string CurrAcctID, int iUserID, string DeptID)
        {
            return AuthTest.CheckUserPayDeptPermission(CurrAcctID, iUserID, DeptID);
        }


        /// <summary>
        /// Hands the log record to LogHandle and returns its integer result. The new log ID and any
        /// error come back through the out parameters.
        /// </summary>
        public int AddLog(TSystemLogInfo log, out string sError, out int iLogID)
        {
            return LogHandle.AddLog(log, out sError, out iLogID);
        }

        /// <summary>
        /// Like the report-lock members, this succeeds without storing anything. RemoveLock and
        /// RemoveAllLocksOfUser below are empty to match.
        /// </summary>
        public bool AddLock(LockType lockType, string ID, int LockState, int UserID)
        {
            return true;
        }

        /// <summary>
        /// Returns -1 for any flag and function name, without counting anything.
        /// </summary>
        public int CountOfUsing(int iFlag, string sFunName)
        {
            return -1;
        }

        public bool AddLock(LockType lockType, string ID, int LockState, 
            int UserID, out int LockUserID, out int[] ShareUserIDs)
        {
            LockUserID = -1;
            ShareUserIDs = null;
            return true;
        }

        public void RemoveLock(LockType lockType, string ID, int UserID)
        {

        }

        public void RemoveAllLocksOfUser(int UserID, string  sLockModule)
        {

        }


        public bool GetRegCompanyData(string sFilter, out DataSet dsRegDepment, 
            out string sError)
        {
            return AuthTest.GetRegCompanyData(sFilter, out dsRegDepment, out sError);
        }

        /// <summary>
        /// Fails on every call but still hands back a new, empty DataSet and an empty error string.
        /// Callers can therefore read both out values without a null check.
        /// </summary>
        public bool GetRegCompanyDataForERP(bool bForERP, string sFilter, out System.Data.DataSet dsRegDepment, out string sError)
        {
            dsRegDepment = new DataSet();
            sError = string.Empty;
            return false;
        }

        public void RemoveAllLocksOfUser(int userID)
        {
            throw new Exception("未实现RemoveAllLocksOfUser");
        }

        public bool addUserLogin(int userID, string ipAddress, string loginCompany,
           string loginDate, out string sError)
        {
            throw new Exception("未实现addUserLogin");
        }

        public bool exitUserLogin(int userID, out string sError)
        {
            throw new Exception("未实现existUserLogin");
        }

        public bool getOnLineUserList(out DataSet dsUserList, out string sError)
        {
            throw new Exception("未实现 getOnLineUserList");
        }

        public bool GetRptDataLocks(string rptName, string deptName,
             DateTime date, out DataSet dsRptLock, out string error)
        {
            throw new Exception("未实现GetRptDataLocks.");
        }

        /// <summary>
        /// 获取报表类型设置
        /// </summary>
        /// <param name="sFilter">过滤条件</param>
        /// <param name="dsStatementType">输出数据集</param>
        /// <param name="sError">输出错误信息</param>
        /// <returns>true:操作成功，false：操作失败</returns>
        public bool GetStatementTypeData(string sFilter, out System.Data.DataSet dsStatementType, out string sError)
        {
            // Forwards to the AuthTest overload of the same name. WSConnector maps this overload
            // to a separate service operation instead.
            return AuthTest.GetStatementTypeData(sFilter, out dsStatementType, out sError);
        }
        public string getTopCompanyCode()
        {
            throw new Exception("没有实现getTopCompanyCode()");
        }
        /// <summary>
        /// Succeeds at once with an empty error for any date, without doing any work.
        /// </summary>
        public bool SpreadAllAuditFormula(DateTime dt, out string sError)
        {
            sError = "";
            return true;
        }
    }
}

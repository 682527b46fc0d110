/*
 * Declares the remote service contract that mirrors IConnector but passes a session identifier
 * through most calls. Nearly every method takes ref string sessionID first, so the service can
 * hand back a replacement value, and the caller must keep whatever comes back for its next call.
 * EnterBusinessModule works on the session, KeepConnection takes only the session, and Logout
 * closes it for a given SubSysModule. Several members differ from their IConnector counterparts in
 * argument shape, so a wrapper has to adapt some calls instead of forwarding them unchanged.
 */
using System;
using System.Data;
using PrileVex.Finance.Common;

namespace PrileVex.Finance.Interface.Statement
{
    /// <summary>
    /// 后台的远程服务，SpringConnector的每个调用都转给它；sessionID是登录时返回的会话标识
    /// </summary>
    public interface ISpringConnector
    {
        /// <summary>
        /// iErrCode is ref here, not out as in IConnector.Login, so the caller must assign it
        /// before the call. No sessionID is passed to this method.
        /// </summary>
        bool Login(ref UserLoginInfo userLoginInfo, ref int iErrCode);
        bool EnterBusinessModule(ref string sessionID, ref UserLoginInfo userLoginInfo);
        bool KeepConnection(ref string sessionID);
        void Logout(ref string sessionID, SubSysModule module);
        string InitYGContext(int userID, int orgID);
        DataSet GetMenus(ref string sessionID, string appName, int ModuleTaskID);
        DataSet GetMenus(ref string sessionID, string sFRegCompanyID, string appName, int iUserID, bool bERP);
        /// <summary>
        /// Identifies the user by the int iUserID, while IConnector.CheckUserPassword takes a
        /// string user name. A wrapper therefore needs the user's ID before it can forward this
        /// check.
        /// </summary>
        int CheckUserPassword(ref string sessionID, int iUserID, string sPassword);
        bool ChangePassword(ref string sessionID, int iUserID, string sPassword);
        bool CheckUserFuncPermission(ref string sessionID, string sFRegCompanyID, int iPerID, int iUserID, DateTime dateTime);
        bool CheckUserTimePermission(ref string sessionID, int iUserID);
        string GetSysParam(ref string sessionID, string sParamName);
        bool SetSysParam(ref string sessionID, string sParamName, string sValue, string sDescription);
        bool SetUserValue(ref string sessionID, int iUserID, string sField, string sValue, out string sError);
        string GetUserValue(ref string sessionID, int iUserID, string sField, out string sError);
        int CheckUserRptPermission(ref string sessionID, string sFRegCompanyID, int iUserID, int iRepID, int iDepartID, int iYear);
        bool BatchCheckUserRptPermission(ref string sessionID, string sFRegCompanyID, int iUserID, DataSet dsSelRpt,
            DataSet dsSelCompany, int iYear, int iFPermission, out string sError);
        bool BatchCheckRptLocked(ref string sessionID, string sFRegCompanyID, DataSet dsSelRpt, DataSet dsSelCompany,
            DateTime timeStart, DateTime timeEnd, int iModule, out string sError);
        bool CheckUserRptSetPermission(ref string sessionID, string sFRegCompanyID, int iRepID, int iUserID);
        bool IsRptLocked(ref string sessionID, string sFRegCompanyID, bool bIsPublicRep, int iRepID, int iDepartID, int iYear,
            int iMonth, int iDay, int iModule, out string sLockMsg);
        string GetStatementSysParam(ref string sessionID, string sRegDeptID, string sParamName);
        bool SetStatementSysParam(ref string sessionID, string sRegDeptID, string sParamName, string sValue, out string sError);
        bool GetStatementTypeData(ref string sessionID, out DataSet StatementTypeData, out string sErroMsg);
        bool GetStatementTypeData(ref string sessionID, string sFilter, out DataSet dsStatementType, out string sError);
        bool CheckUserPayAcctPermission(ref string sessionID, string AcctID, int iUserID);
        bool CheckUserPayItemPermission(ref string sessionID, string CurrAcctID, int iUserID, string PayItemID);
        bool CheckUserPayQueryPermission(ref string sessionID, string CurrAcctID, int iUserID, DateTime VisitDateTime);
        bool CheckUserPayDeptPermission(ref string sessionID, string CurrAcctID, int iUserID, string DeptID);
        bool GetRegCompanyData(ref string sessionID, string sFilter, out DataSet dsRegDepment, out string sError);
        bool GetRegCompanyDataForERP(ref string sessionID, bool bForERP, string sFilter, out DataSet dsRegDepment, out string sError);
        bool CheckUserLoginCount(ref string sessionID, int iRegCompanyID, out bool bHaveYSModule);
        int AddLog(ref string sessionID, TSystemLogInfo log, out string sError, out int iLogID);
        bool AddLock(ref string sessionID, LockType lockType, string ID, int LockState, int UserID);
        /// <summary>
        /// Same request as the five-argument AddLock, plus the out values LockUserID and
        /// ShareUserIDs.
        /// </summary>
        bool AddLock(ref string sessionID, LockType lockType, string ID, int LockState, int UserID, out int LockUserID,
            out int[] ShareUserIDs);
        void RemoveLock(ref string sessionID, LockType lockType, string ID, int UserID);
        /// <summary>
        /// Only the module-scoped form exists in this contract. IConnector also has a
        /// RemoveAllLocksOfUser overload without a module name, which has no direct counterpart
        /// here.
        /// </summary>
        void RemoveAllLocksOfUser(ref string sessionID, int UserID, string sLockModule);
        int CountOfUsing(ref string sessionID, int iFlag, string sFunName);
        bool AddReportDataLock(ref string sessionID, string ID, int DepartID, DateTime Date, int LockState, int UserID);
        bool AddReportDataLock(ref string sessionID, string ID, int DepartID, DateTime Date, int LockState, int UserID,
            out int LockUserID, out int[] ShareUserIDs);
        string BatchAddRepDataLock(ref string sessionID, DataSet dsRepFormat, DataSet dsDept, DateTime dt, int iLockState, int iUserID);
        /// <summary>
        /// Named RemoveReportDataLock here, while IConnector names the matching member
        /// removeReportDataLock. C# names are case-sensitive, so these are two different names.
        /// </summary>
        void RemoveReportDataLock(ref string sessionID, string ID, int DepartID, DateTime Date, int UserID);
    }
}

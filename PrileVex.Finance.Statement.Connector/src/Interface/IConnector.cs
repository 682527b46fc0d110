/*
 * Declares the operations a report client uses against the back end, so calling code can hold one
 * IConnector and switch between connection kinds without changing its calls. A session starts with
 * Login, whose ref argument may come back filled in, and ends with Logout or Disconnect. In
 * between, the other members check permissions, read and write parameters, and take or release
 * locks. Most of them return a bool or a status code and hand error text back through out
 * parameters. Lock members come in pairs: AddLock goes with RemoveLock, and AddReportDataLock goes
 * with removeReportDataLock.
 */
using System;
using System.Data;
using PrileVex.Finance.Common;

namespace PrileVex.Finance.Interface.Statement
{
    /// <summary>
    /// 报表客户端与后台的连接：本机(LocalConnector)、Web服务(WSConnector)或远程服务(SpringConnector)
    /// </summary>
    public interface IConnector
    {
        string AuthKey { get; set; }
        bool IsReady();
        /// <summary>
        /// loginInfo is passed by ref, so an implementation can write back fields the server
        /// assigns, such as the user ID the example prints after login. ErrCode is an out
        /// parameter, so it is assigned on every return, success included.
        /// </summary>
        bool Login(ref UserLoginInfo loginInfo, out int ErrCode);
        void Logout();
        void Disconnect();
        DataSet GetMenus(string appName, int ModuleTaskID);
        /// <summary>
        /// Differs from the overload above by also taking a company or unit code, a user ID and an
        /// ERP flag. The argument list decides which overload is called.
        /// </summary>
        DataSet GetMenus(string RegCompanyIDOrDWDM, string appName, int iUserID, bool bERP);
        int CheckUserPassword(string sUserName, string sPassword);
        bool ChangePassword(int iUserID, string sPassword);
        bool CheckUserFuncPermission(string sFRegCompanyID, int iPerID, int iUserID, DateTime dateTime);
        bool CheckUserTimePermission(int iUserID);
        string GetSysParam(string sParamName);
        bool SetSysParam(string sParamName, string sValue, string sDescription);
        bool SetUserValue(int iUserID, string sField, string sValue, out string sError);
        string GetUserValue(int iUserID, string sField, out string sError);
        bool CheckUserLoginCount(int iRegCompanyID, out bool bHaveYSModule);
        int CheckUserRptPermission(string sFRegCompanyID, int iUserID, int iRepID, int iDepartID, int iYear);
        bool BatchCheckUserRptPermission(string sFRegCompanyID, int iUserID, DataSet dsSelRpt, DataSet dsSelCompany, int iYear,
            int iFPermission, out string sError);
        bool BatchCheckRptLocked(string sFRegCompanyID, DataSet dsSelRpt, DataSet dsSelCompany, DateTime timeStart, DateTime timeEnd,
            int iModule, out string sError);
        bool CheckUserRptSetPermission(string sFRegCompanyID, int iRepID, int iUserID);
        bool AddReportDataLock(string ID, int DepartID, DateTime Date, int LockState, int UserID);
        /// <summary>
        /// Same lock request as the overload above, but it also reports LockUserID and ShareUserIDs
        /// through out parameters.
        /// </summary>
        bool AddReportDataLock(string ID, int DepartID, DateTime Date, int LockState, int UserID, out int LockUserID, out int[] ShareUserIDs);
        string BatchAddRepDataLock(DataSet dsRepFormat, DataSet dsDept, DateTime dt, int iLockState, int iUserID);
        void removeReportDataLock(string ID, int DepartID, DateTime Date, int UserID);
        string GetStatementSysParam(string sRegDeptID, string sParamName);
        bool SetStatementSysParam(string sRegDeptID, string sParamName, string sValue, out string sError);
        bool GetStatementTypeData(out DataSet StatementTypeData, out string sErroMsg);
        bool GetStatementTypeData(string sFilter, out DataSet dsStatementType, out string sError);
        /// <summary>
        /// Takes the period as separate year, month and day integers, not as the DateTime that
        /// AddReportDataLock uses. sLockMsg is an out string and is assigned on every return.
        /// </summary>
        bool IsRptLocked(string sFRegCompanyID, bool bIsPublicRep, int iRepID, int iDepartID, int iYear, int iMonth, int iDay,
            int iModule, out string sLockMsg);
        bool CheckUserPayAcctPermission(string AcctID, int iUserID);
        bool CheckUserPayItemPermission(string CurrAcctID, int iUserID, string PayItemID);
        bool CheckUserPayQueryPermission(string CurrAcctID, int iUserID, DateTime VisitDateTime);
        bool CheckUserPayDeptPermission(string CurrAcctID, int iUserID, string DeptID);
        int AddLog(TSystemLogInfo log, out string sError, out int iLogID);
        bool AddLock(LockType lockType, string ID, int LockState, int UserID);
        bool AddLock(LockType lockType, string ID, int LockState, int UserID, out int LockUserID, out int[] ShareUserIDs);
        int CountOfUsing(int iFlag, string sFunName);
        void RemoveLock(LockType lockType, string ID, int UserID);
        void RemoveAllLocksOfUser(int UserID, string sLockModule);
        void RemoveAllLocksOfUser(int userID);
        bool GetRegCompanyData(string sFilter, out DataSet dsRegDepment, out string sError);
        bool GetRegCompanyDataForERP(bool bForERP, string sFilter, out DataSet dsRegDepment, out string sError);
        bool addUserLogin(int userID, string ipAddress, string loginCompany, string loginDate, out string sError);
        bool exitUserLogin(int userID, out string sError);
        bool getOnLineUserList(out DataSet dsUserList, out string sError);
        bool GetRptDataLocks(string rptName, string deptName, DateTime date, out DataSet dsRptLock, out string error);
        string getTopCompanyCode();
        bool SpreadAllAuditFormula(DateTime dt, out string sError);
    }
}

/*
 * Client-side SOAP proxy for the ConnectionService web service. Each method packs its arguments
 * into an object array, sends them with the inherited Invoke as the operation named by the string,
 * and unpacks the reply array. Invoke returns the method's return value first and then the ref and
 * out values in declaration order, so the index each line reads depends on the signature. With a
 * non-void result, results[0] is the result and the updated AuthKey is at results[1]; in void
 * methods the AuthKey is results[0]. Wherever AuthKey is passed by ref, it is overwritten from the
 * reply, so callers must keep the new value.
 */
using System;
using System.Data;
using System.Web.Services;
using System.Web.Services.Protocols;
using PrileVex.Finance.Common;

namespace PrileVex.Finance.Statement.Connector.WSConnection
{
    /// <summary>
    /// ConnectionService Web服务的客户端代理；地址默认取自设置
    /// PrileVex_Finance_Statement_Connector_WSConnection_ConnectionService
    /// </summary>
    [WebServiceBinding(Name = "ConnectionServiceSoap", Namespace = "http://tempuri.org/")]
    public class ConnectionService : SoapHttpClientProtocol
    {
        /// <summary>
        /// Reads the endpoint from the application settings. Url is a public property of the base
        /// class, so a caller can point the proxy at a different endpoint after construction.
        /// </summary>
        public ConnectionService()
        {
            Url = Properties.Settings.Default.PrileVex_Finance_Statement_Connector_WSConnection_ConnectionService;
        }

        [SoapDocumentMethod]
        public bool KeepConnection(ref string AuthKey)
        {
            // The reply holds the bool result at index 0 and the refreshed key at index 1. Only
            // ref and out arguments come back, so request-only values such as appName in other
            // methods have no slot in the reply.
            object[] results = Invoke("KeepConnection", new object[] { AuthKey });
            AuthKey = (string)results[1];
            return (bool)results[0];
        }

        [SoapDocumentMethod]
        public bool Login(ref UserLoginInfo loginInfo, out int ErrCode)
        {
            // loginInfo is both sent and returned, so the reply is [result, loginInfo, ErrCode].
            // The caller's reference is replaced with the object deserialized from the reply; the
            // original object is not edited in place.
            object[] results = Invoke("Login", new object[] { loginInfo });
            loginInfo = (UserLoginInfo)results[1];
            // Unboxing to int throws if the reply slot is null. The string and DataSet casts in
            // this class pass a null through unchanged.
            ErrCode = (int)results[2];
            return (bool)results[0];
        }

        [SoapDocumentMethod]
        public void Logout(ref string AuthKey)
        {
            // Logout has no return value, so the refreshed key is the first and only element of
            // the reply.
            object[] results = Invoke("Logout", new object[] { AuthKey });
            AuthKey = (string)results[0];
        }

        [SoapDocumentMethod]
        public DataSet GetMenus(ref string AuthKey, string appName, int ModuleTaskID)
        {
            object[] results = Invoke("GetMenus", new object[] { AuthKey, appName, ModuleTaskID });
            AuthKey = (string)results[1];
            return (DataSet)results[0];
        }

        /// <summary>
        /// Shares its .NET name with the overload above, so this one goes out as the separate
        /// operation GetMenus1. Both the MessageName and the Invoke string carry GetMenus1;
        /// changing one without the other sends a different operation name.
        /// </summary>
        [WebMethod(MessageName = "GetMenus1")]
        [SoapDocumentMethod]
        public DataSet GetMenus(ref string AuthKey, string RegCompanyIDOrDWDM, string appName, int iUserID, bool bERP)
        {
            object[] results = Invoke("GetMenus1", new object[] { AuthKey, RegCompanyIDOrDWDM, appName, iUserID, bERP });
            AuthKey = (string)results[1];
            return (DataSet)results[0];
        }

        [SoapDocumentMethod]
        public bool ChangePassword(ref string AuthKey, int iUserID, string sPassword)
        {
            object[] results = Invoke("ChangePassword", new object[] { AuthKey, iUserID, sPassword });
            AuthKey = (string)results[1];
            return (bool)results[0];
        }

        [SoapDocumentMethod]
        public int CheckUserPassword(ref string AuthKey, string sUserName, string sPassword)
        {
            // Passes a user name here, matching IConnector, while ISpringConnector's version takes
            // a user ID.
            object[] results = Invoke("CheckUserPassword", new object[] { AuthKey, sUserName, sPassword });
            AuthKey = (string)results[1];
            return (int)results[0];
        }

        [SoapDocumentMethod]
        public bool CheckUserFuncPermission(ref string AuthKey, string sFRegCompanyID, int iPerID, int iUserID, DateTime dateTime)
        {
            // dateTime is serialized into the request like the other arguments, and the reply is
            // [bool, key].
            object[] results = Invoke("CheckUserFuncPermission", new object[] { AuthKey, sFRegCompanyID, iPerID, iUserID, dateTime });
            AuthKey = (string)results[1];
            return (bool)results[0];
        }

        [SoapDocumentMethod]
        public bool CheckUserTimePermission(ref string AuthKey, int iUserID)
        {
            object[] results = Invoke("CheckUserTimePermission", new object[] { AuthKey, iUserID });
            AuthKey = (string)results[1];
            return (bool)results[0];
        }

        [SoapDocumentMethod]
        public int CheckUserRptPermission(ref string AuthKey, string sFRegCompanyID, int iUserID, int iRepID, int iDepartID, int iYear)
        {
            object[] results = Invoke("CheckUserRptPermission", new object[] { AuthKey, sFRegCompanyID, iUserID, iRepID, iDepartID, iYear });
            AuthKey = (string)results[1];
            return (int)results[0];
        }

        [SoapDocumentMethod]
        public bool BatchCheckUserRptPermission(ref string AuthKey, string sFRegCompanyID, int iUserID, DataSet dsSelRpt, DataSet dsSelCompany, int iYear, int iFPermission, out string sError)
        {
            // Both DataSets are serialized into the request as they are. The error text comes back
            // at index 2, after the key.
            object[] results = Invoke("BatchCheckUserRptPermission", new object[] { AuthKey, sFRegCompanyID, iUserID, dsSelRpt, dsSelCompany, iYear, iFPermission });
            AuthKey = (string)results[1];
            sError = (string)results[2];
            return (bool)results[0];
        }

        [SoapDocumentMethod]
        public bool BatchCheckRptLocked(ref string AuthKey, string sFRegCompanyID, DataSet dsSelRpt, DataSet dsSelCompany, DateTime timeStart, DateTime timeEnd, int iModule, out string sError)
        {
            object[] results = Invoke("BatchCheckRptLocked", new object[] { AuthKey, sFRegCompanyID, dsSelRpt, dsSelCompany, timeStart, timeEnd, iModule });
            AuthKey = (string)results[1];
            sError = (string)results[2];
            return (bool)results[0];
        }

        [SoapDocumentMethod]
        public bool CheckUserRptSetPermission(ref string AuthKey, string sFRegCompanyID, int iRepID, int iUserID)
        {
            object[] results = Invoke("CheckUserRptSetPermission", new object[] { AuthKey, sFRegCompanyID, iRepID, iUserID });
            AuthKey = (string)results[1];
            return (bool)results[0];
        }

        [SoapDocumentMethod]
        public bool SetStatementSysParam(ref string AuthKey, string sRegDeptID, string sParamName, string sValue, out string sError)
        {
            // sError is an out parameter, so it is not sent: the request carries only the key and
            // three values, and the reply is [result, key, sError].
            object[] results = Invoke("SetStatementSysParam", new object[] { AuthKey, sRegDeptID, sParamName, sValue });
            AuthKey = (string)results[1];
            sError = (string)results[2];
            return (bool)results[0];
        }

        [SoapDocumentMethod]
        public bool GetStatementTypeData(ref string AuthKey, out DataSet StatementTypeData, out string sErroMsg)
        {
            // Only the key is sent. The reply is [bool, AuthKey, StatementTypeData, sErroMsg].
            object[] results = Invoke("GetStatementTypeData", new object[] { AuthKey });
            AuthKey = (string)results[1];
            StatementTypeData = (DataSet)results[2];
            sErroMsg = (string)results[3];
            return (bool)results[0];
        }

        /// <summary>
        /// Unlike the neighbouring methods, AuthKey is passed by value and is not part of the
        /// reply, so the indices shift down by one: results[1] is the DataSet and results[2] is the
        /// error text.
        /// </summary>
        [SoapDocumentMethod]
        public bool GetStatementTypeDataByFilter(string AuthKey, string sFilter, out DataSet dsStatementType, out string sError)
        {
            object[] results = Invoke("GetStatementTypeDataByFilter", new object[] { AuthKey, sFilter });
            dsStatementType = (DataSet)results[1];
            sError = (string)results[2];
            return (bool)results[0];
        }

        [SoapDocumentMethod]
        public bool IsRptLocked(ref string AuthKey, string sFRegCompanyID, bool bIsPublicRep, int iRepID, int iDepartID, int iYear, int iMonth, int iDay, int iModule, out string sLockMsg)
        {
            // Sends nine values and receives three: [bool, AuthKey, sLockMsg].
            object[] results = Invoke("IsRptLocked", new object[] { AuthKey, sFRegCompanyID, bIsPublicRep, iRepID, iDepartID, iYear, iMonth, iDay, iModule });
            AuthKey = (string)results[1];
            sLockMsg = (string)results[2];
            return (bool)results[0];
        }

        [SoapDocumentMethod]
        public bool AddReportDataLock(ref string AuthKey, string ID, int DepartID, DateTime Date, int LockState, int UserID)
        {
            object[] results = Invoke("AddReportDataLock", new object[] { AuthKey, ID, DepartID, Date, LockState, UserID });
            AuthKey = (string)results[1];
            return (bool)results[0];
        }

        /// <summary>
        /// Second AddReportDataLock overload, sent as AddReportDataLock1. It sends the same six
        /// values as the first one and differs only in reading LockUserID and ShareUserIDs from
        /// results[2] and results[3].
        /// </summary>
        [WebMethod(MessageName = "AddReportDataLock1")]
        [SoapDocumentMethod]
        public bool AddReportDataLock(ref string AuthKey, string ID, int DepartID, DateTime Date, int LockState, int UserID, out int LockUserID, out int[] ShareUserIDs)
        {
            object[] results = Invoke("AddReportDataLock1", new object[] { AuthKey, ID, DepartID, Date, LockState, UserID });
            AuthKey = (string)results[1];
            LockUserID = (int)results[2];
            // The array cast passes null through, so if that reply slot is null, ShareUserIDs is
            // null rather than an empty array.
            ShareUserIDs = (int[])results[3];
            return (bool)results[0];
        }

        [SoapDocumentMethod]
        public string BatchAddRepDataLock(ref string AuthKey, DataSet dsRepFormat, DataSet dsDept, DateTime dt, int iLockState, int iUserID)
        {
            object[] results = Invoke("BatchAddRepDataLock", new object[] { AuthKey, dsRepFormat, dsDept, dt, iLockState, iUserID });
            AuthKey = (string)results[1];
            return (string)results[0];
        }

        [SoapDocumentMethod]
        public void removeReportDataLock(ref string AuthKey, string ID, int DepartID, DateTime Date, int UserID)
        {
            // A void method, so the key is read from index 0, not index 1.
            object[] results = Invoke("removeReportDataLock", new object[] { AuthKey, ID, DepartID, Date, UserID });
            AuthKey = (string)results[0];
        }

        [SoapDocumentMethod]
        public string GetStatementSysParam(ref string AuthKey, string sRegDeptID, string sParamName)
        {
            object[] results = Invoke("GetStatementSysParam", new object[] { AuthKey, sRegDeptID, sParamName });
            AuthKey = (string)results[1];
            return (string)results[0];
        }

        [SoapDocumentMethod]
        public int AddLog(ref string AuthKey, TSystemLogInfo log, out string sError, out int iLogID)
        {
            // log is sent, and the reply carries the int status, then the key, the error text and
            // the new log ID.
            object[] results = Invoke("AddLog", new object[] { AuthKey, log });
            AuthKey = (string)results[1];
            sError = (string)results[2];
            iLogID = (int)results[3];
            return (int)results[0];
        }

        [SoapDocumentMethod]
        public bool AddLock(ref string AuthKey, LockType lockType, string ID, int LockState, int UserID)
        {
            object[] results = Invoke("AddLock", new object[] { AuthKey, lockType, ID, LockState, UserID });
            AuthKey = (string)results[1];
            return (bool)results[0];
        }

        /// <summary>
        /// Same pattern as AddReportDataLock1: this overload goes out as AddLock1 and adds two out
        /// values to the reply.
        /// </summary>
        [WebMethod(MessageName = "AddLock1")]
        [SoapDocumentMethod]
        public bool AddLock(ref string AuthKey, LockType lockType, string ID, int LockState, int UserID, out int LockUserID, out int[] ShareUserIDs)
        {
            object[] results = Invoke("AddLock1", new object[] { AuthKey, lockType, ID, LockState, UserID });
            AuthKey = (string)results[1];
            LockUserID = (int)results[2];
            ShareUserIDs = (int[])results[3];
            return (bool)results[0];
        }

        [SoapDocumentMethod]
        public int CountOfUsing(ref string AuthKey, int iFlag, string sFunName)
        {
            // iFlag and sFunName are sent only. The count is unboxed from index 0, so a null there
            // throws.
            object[] results = Invoke("CountOfUsing", new object[] { AuthKey, iFlag, sFunName });
            AuthKey = (string)results[1];
            return (int)results[0];
        }

        [SoapDocumentMethod]
        public void RemoveLock(ref string AuthKey, LockType lockType, string ID, int UserID)
        {
            // A void method, so as in Logout the key is read from index 0.
            object[] results = Invoke("RemoveLock", new object[] { AuthKey, lockType, ID, UserID });
            AuthKey = (string)results[0];
        }

        [SoapDocumentMethod]
        public void RemoveAllLocksOfUser(ref string AuthKey, int UserID, string sLockModule)
        {
            object[] results = Invoke("RemoveAllLocksOfUser", new object[] { AuthKey, UserID, sLockModule });
            AuthKey = (string)results[0];
        }

        [SoapDocumentMethod]
        public string GetSysParam(ref string AuthKey, string sParamName)
        {
            // With a string result, a missing value arrives as null rather than as an exception.
            object[] results = Invoke("GetSysParam", new object[] { AuthKey, sParamName });
            AuthKey = (string)results[1];
            return (string)results[0];
        }

        [SoapDocumentMethod]
        public bool SetSysParam(ref string AuthKey, string sParamName, string sValue, string sDescription)
        {
            // sDescription is sent only; the reply is the bool result and the key.
            object[] results = Invoke("SetSysParam", new object[] { AuthKey, sParamName, sValue, sDescription });
            AuthKey = (string)results[1];
            return (bool)results[0];
        }

        [SoapDocumentMethod]
        public bool SetUserValue(ref string AuthKey, int iUserID, string sField, string sValue, out string sError)
        {
            object[] results = Invoke("SetUserValue", new object[] { AuthKey, iUserID, sField, sValue });
            AuthKey = (string)results[1];
            sError = (string)results[2];
            return (bool)results[0];
        }

        [SoapDocumentMethod]
        public string GetUserValue(ref string AuthKey, int iUserID, string sField, out string sError)
        {
            object[] results = Invoke("GetUserValue", new object[] { AuthKey, iUserID, sField });
            AuthKey = (string)results[1];
            sError = (string)results[2];
            return (string)results[0];
        }

        [SoapDocumentMethod]
        public bool CheckUserPayAcctPermission(ref string AuthKey, string AcctID, int iUserID)
        {
            object[] results = Invoke("CheckUserPayAcctPermission", new object[] { AuthKey, AcctID, iUserID });
            AuthKey = (string)results[1];
            return (bool)results[0];
        }

        [SoapDocumentMethod]
        public bool CheckUserPayItemPermission(ref string AuthKey, string CurrAcctID, int iUserID, string PayItemID)
        {
            object[] results = Invoke("CheckUserPayItemPermission", new object[] { AuthKey, CurrAcctID, iUserID, PayItemID });
            AuthKey = (string)results[1];
            return (bool)results[0];
        }

        [SoapDocumentMethod]
        public bool CheckUserPayQueryPermission(ref string AuthKey, string CurrAcctID, int iUserID, DateTime VisitDateTime)
        {
            // VisitDateTime is serialized as an XML dateTime value, and the reply carries only
            // [bool, key].
            object[] results = Invoke("CheckUserPayQueryPermission", new object[] { AuthKey, CurrAcctID, iUserID, VisitDateTime });
            AuthKey = (string)results[1];
            return (bool)results[0];
        }

        [SoapDocumentMethod]
        public bool CheckUserPayDeptPermission(ref string AuthKey, string CurrAcctID, int iUserID, string DeptID)
        {
            object[] results = Invoke("CheckUserPayDeptPermission", new object[] { AuthKey, CurrAcctID, iUserID, DeptID });
            AuthKey = (string)results[1];
            return (bool)results[0];
        }

        [SoapDocumentMethod]
        public bool GetRegCompanyData(ref string AuthKey, string sFilter, out DataSet dsRegDepment, out string sError)
        {
            // The reply is [bool, key, DataSet, error]. In the ERP variant below, the bForERP flag
            // is sent but never returned.
            object[] results = Invoke("GetRegCompanyData", new object[] { AuthKey, sFilter });
            AuthKey = (string)results[1];
            dsRegDepment = (DataSet)results[2];
            sError = (string)results[3];
            return (bool)results[0];
        }

        [SoapDocumentMethod]
        public bool GetRegCompanyDataForERP(ref string AuthKey, bool bForERP, string sFilter, out DataSet dsRegDepment, out string sError)
        {
            object[] results = Invoke("GetRegCompanyDataForERP", new object[] { AuthKey, bForERP, sFilter });
            AuthKey = (string)results[1];
            dsRegDepment = (DataSet)results[2];
            sError = (string)results[3];
            return (bool)results[0];
        }

        /// <summary>
        /// AuthKey is passed by value here too, so the key is not returned and bHaveYSModule is at
        /// index 1. Unboxing throws if that slot is null.
        /// </summary>
        [SoapDocumentMethod]
        public bool CheckUserLoginCount(string AuthKey, int iRegCompanyID, out bool bHaveYSModule)
        {
            object[] results = Invoke("CheckUserLoginCount", new object[] { AuthKey, iRegCompanyID });
            bHaveYSModule = (bool)results[1];
            return (bool)results[0];
        }
    }
}

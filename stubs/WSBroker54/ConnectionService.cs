// Stand-in for the web service broker (ConnectionService), which is not available here: each web method
// hands its call over TCP remoting to the back end program.
using System;
using System.Configuration;
using System.Data;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Web.Services;
using PrileVex.Finance.Common;
using PrileVex.Finance.Interface.Statement;
using PrileVex.Finance.Server.Common;

namespace WSBroker54
{
    /// <summary>
    /// 与客户端代理WSConnection.ConnectionService同名同参的Web服务，不含数据及会话逻辑
    /// </summary>
    [WebService(Namespace = "http://tempuri.org/")]
    public class ConnectionService : WebService
    {
        private static readonly object _Sync = new object();
        private static ISpringConnector _Spring;
        private static TSeverCommnInfoCtrl _Ctrl;

        /// <summary>
        /// 首次使用时注册TCP通道并按web.config中的地址建立两个远程代理
        /// </summary>
        private static void Connect()
        {
            lock (_Sync)
            {
                if (_Spring == null)
                {
                    ChannelServices.RegisterChannel(new TcpChannel(), false);
                    _Ctrl = (TSeverCommnInfoCtrl)Activator.GetObject(typeof(TSeverCommnInfoCtrl),
                        ConfigurationManager.AppSettings["TSeverCommnInfoCtrlUrl"]);
                    _Spring = Activator.GetObject(typeof(MarshalByRefObject),
                        ConfigurationManager.AppSettings["ISpringConnectorUrl"]) as ISpringConnector;
                }
            }
        }

        private static ISpringConnector Spring
        {
            get { Connect(); return _Spring; }
        }

        private static TSeverCommnInfoCtrl Ctrl
        {
            get { Connect(); return _Ctrl; }
        }

        [WebMethod]
        public bool KeepConnection(ref string AuthKey)
        {
            return Spring.KeepConnection(ref AuthKey);
        }

        [WebMethod]
        public bool Login(ref UserLoginInfo loginInfo, out int ErrCode)
        {
            ErrCode = 0;
            return Spring.Login(ref loginInfo, ref ErrCode);
        }

        [WebMethod]
        public void Logout(ref string AuthKey)
        {
            Ctrl.removeUserByAuthKey(AuthKey);
        }

        [WebMethod]
        public DataSet GetMenus(ref string AuthKey, string appName, int ModuleTaskID)
        {
            return Spring.GetMenus(ref AuthKey, appName, ModuleTaskID);
        }

        [WebMethod(MessageName = "GetMenus1")]
        public DataSet GetMenus(ref string AuthKey, string RegCompanyIDOrDWDM, string appName, int iUserID, bool bERP)
        {
            return Spring.GetMenus(ref AuthKey, RegCompanyIDOrDWDM, appName, iUserID, bERP);
        }

        [WebMethod]
        public bool ChangePassword(ref string AuthKey, int iUserID, string sPassword)
        {
            return Spring.ChangePassword(ref AuthKey, iUserID, sPassword);
        }

        [WebMethod]
        public int CheckUserPassword(ref string AuthKey, string sUserName, string sPassword)
        {
            // Spring按用户ID校验：取会话中的用户，名字不符时按用户不存在处理
            UserLoginInfo info;
            int iUserID = Ctrl.GetUserLoginInfoBySessionID(AuthKey, out info) && info.UserName == sUserName ? info.UserID : -1;
            return Spring.CheckUserPassword(ref AuthKey, iUserID, sPassword);
        }

        [WebMethod]
        public bool CheckUserFuncPermission(ref string AuthKey, string sFRegCompanyID, int iPerID, int iUserID, DateTime dateTime)
        {
            return Spring.CheckUserFuncPermission(ref AuthKey, sFRegCompanyID, iPerID, iUserID, dateTime);
        }

        [WebMethod]
        public bool CheckUserTimePermission(ref string AuthKey, int iUserID)
        {
            return Spring.CheckUserTimePermission(ref AuthKey, iUserID);
        }

        [WebMethod]
        public int CheckUserRptPermission(ref string AuthKey, string sFRegCompanyID, int iUserID, int iRepID, int iDepartID, int iYear)
        {
            return Spring.CheckUserRptPermission(ref AuthKey, sFRegCompanyID, iUserID, iRepID, iDepartID, iYear);
        }

        [WebMethod]
        public bool BatchCheckUserRptPermission(ref string AuthKey, string sFRegCompanyID, int iUserID, DataSet dsSelRpt, DataSet dsSelCompany, int iYear, int iFPermission, out string sError)
        {
            return Spring.BatchCheckUserRptPermission(ref AuthKey, sFRegCompanyID, iUserID, dsSelRpt, dsSelCompany, iYear, iFPermission, out sError);
        }

        [WebMethod]
        public bool BatchCheckRptLocked(ref string AuthKey, string sFRegCompanyID, DataSet dsSelRpt, DataSet dsSelCompany, DateTime timeStart, DateTime timeEnd, int iModule, out string sError)
        {
            return Spring.BatchCheckRptLocked(ref AuthKey, sFRegCompanyID, dsSelRpt, dsSelCompany, timeStart, timeEnd, iModule, out sError);
        }

        [WebMethod]
        public bool CheckUserRptSetPermission(ref string AuthKey, string sFRegCompanyID, int iRepID, int iUserID)
        {
            return Spring.CheckUserRptSetPermission(ref AuthKey, sFRegCompanyID, iRepID, iUserID);
        }

        [WebMethod]
        public bool SetStatementSysParam(ref string AuthKey, string sRegDeptID, string sParamName, string sValue, out string sError)
        {
            return Spring.SetStatementSysParam(ref AuthKey, sRegDeptID, sParamName, sValue, out sError);
        }

        [WebMethod]
        public bool GetStatementTypeData(ref string AuthKey, out DataSet StatementTypeData, out string sErroMsg)
        {
            return Spring.GetStatementTypeData(ref AuthKey, out StatementTypeData, out sErroMsg);
        }

        [WebMethod]
        public bool GetStatementTypeDataByFilter(string AuthKey, string sFilter, out DataSet dsStatementType, out string sError)
        {
            return Spring.GetStatementTypeData(ref AuthKey, sFilter, out dsStatementType, out sError);
        }

        [WebMethod]
        public bool IsRptLocked(ref string AuthKey, string sFRegCompanyID, bool bIsPublicRep, int iRepID, int iDepartID, int iYear, int iMonth, int iDay, int iModule, out string sLockMsg)
        {
            return Spring.IsRptLocked(ref AuthKey, sFRegCompanyID, bIsPublicRep, iRepID, iDepartID, iYear, iMonth, iDay, iModule, out sLockMsg);
        }

        [WebMethod]
        public bool AddReportDataLock(ref string AuthKey, string ID, int DepartID, DateTime Date, int LockState, int UserID)
        {
            return Spring.AddReportDataLock(ref AuthKey, ID, DepartID, Date, LockState, UserID);
        }

        [WebMethod(MessageName = "AddReportDataLock1")]
        public bool AddReportDataLock(ref string AuthKey, string ID, int DepartID, DateTime Date, int LockState, int UserID, out int LockUserID, out int[] ShareUserIDs)
        {
            return Spring.AddReportDataLock(ref AuthKey, ID, DepartID, Date, LockState, UserID, out LockUserID, out ShareUserIDs);
        }

        [WebMethod]
        public string BatchAddRepDataLock(ref string AuthKey, DataSet dsRepFormat, DataSet dsDept, DateTime dt, int iLockState, int iUserID)
        {
            return Spring.BatchAddRepDataLock(ref AuthKey, dsRepFormat, dsDept, dt, iLockState, iUserID);
        }

        [WebMethod]
        public void removeReportDataLock(ref string AuthKey, string ID, int DepartID, DateTime Date, int UserID)
        {
            Spring.RemoveReportDataLock(ref AuthKey, ID, DepartID, Date, UserID);
        }

        [WebMethod]
        public string GetStatementSysParam(ref string AuthKey, string sRegDeptID, string sParamName)
        {
            return Spring.GetStatementSysParam(ref AuthKey, sRegDeptID, sParamName);
        }

        [WebMethod]
        public int AddLog(ref string AuthKey, TSystemLogInfo log, out string sError, out int iLogID)
        {
            return Spring.AddLog(ref AuthKey, log, out sError, out iLogID);
        }

        [WebMethod]
        public bool AddLock(ref string AuthKey, LockType lockType, string ID, int LockState, int UserID)
        {
            return Spring.AddLock(ref AuthKey, lockType, ID, LockState, UserID);
        }

        [WebMethod(MessageName = "AddLock1")]
        public bool AddLock(ref string AuthKey, LockType lockType, string ID, int LockState, int UserID, out int LockUserID, out int[] ShareUserIDs)
        {
            return Spring.AddLock(ref AuthKey, lockType, ID, LockState, UserID, out LockUserID, out ShareUserIDs);
        }

        [WebMethod]
        public int CountOfUsing(ref string AuthKey, int iFlag, string sFunName)
        {
            return Spring.CountOfUsing(ref AuthKey, iFlag, sFunName);
        }

        [WebMethod]
        public void RemoveLock(ref string AuthKey, LockType lockType, string ID, int UserID)
        {
            Spring.RemoveLock(ref AuthKey, lockType, ID, UserID);
        }

        [WebMethod]
        public void RemoveAllLocksOfUser(ref string AuthKey, int UserID, string sLockModule)
        {
            Spring.RemoveAllLocksOfUser(ref AuthKey, UserID, sLockModule);
        }

        [WebMethod]
        public string GetSysParam(ref string AuthKey, string sParamName)
        {
            return Spring.GetSysParam(ref AuthKey, sParamName);
        }

        [WebMethod]
        public bool SetSysParam(ref string AuthKey, string sParamName, string sValue, string sDescription)
        {
            return Spring.SetSysParam(ref AuthKey, sParamName, sValue, sDescription);
        }

        [WebMethod]
        public bool SetUserValue(ref string AuthKey, int iUserID, string sField, string sValue, out string sError)
        {
            return Spring.SetUserValue(ref AuthKey, iUserID, sField, sValue, out sError);
        }

        [WebMethod]
        public string GetUserValue(ref string AuthKey, int iUserID, string sField, out string sError)
        {
            return Spring.GetUserValue(ref AuthKey, iUserID, sField, out sError);
        }

        [WebMethod]
        public bool CheckUserPayAcctPermission(ref string AuthKey, string AcctID, int iUserID)
        {
            return Spring.CheckUserPayAcctPermission(ref AuthKey, AcctID, iUserID);
        }

        [WebMethod]
        public bool CheckUserPayItemPermission(ref string AuthKey, string CurrAcctID, int iUserID, string PayItemID)
        {
            return Spring.CheckUserPayItemPermission(ref AuthKey, CurrAcctID, iUserID, PayItemID);
        }

        [WebMethod]
        public bool CheckUserPayQueryPermission(ref string AuthKey, string CurrAcctID, int iUserID, DateTime VisitDateTime)
        {
            return Spring.CheckUserPayQueryPermission(ref AuthKey, CurrAcctID, iUserID, VisitDateTime);
        }

        [WebMethod]
        public bool CheckUserPayDeptPermission(ref string AuthKey, string CurrAcctID, int iUserID, string DeptID)
        {
            return Spring.CheckUserPayDeptPermission(ref AuthKey, CurrAcctID, iUserID, DeptID);
        }

        [WebMethod]
        public bool GetRegCompanyData(ref string AuthKey, string sFilter, out DataSet dsRegDepment, out string sError)
        {
            return Spring.GetRegCompanyData(ref AuthKey, sFilter, out dsRegDepment, out sError);
        }

        [WebMethod]
        public bool GetRegCompanyDataForERP(ref string AuthKey, bool bForERP, string sFilter, out DataSet dsRegDepment, out string sError)
        {
            return Spring.GetRegCompanyDataForERP(ref AuthKey, bForERP, sFilter, out dsRegDepment, out sError);
        }

        [WebMethod]
        public bool CheckUserLoginCount(string AuthKey, int iRegCompanyID, out bool bHaveYSModule)
        {
            return Spring.CheckUserLoginCount(ref AuthKey, iRegCompanyID, out bHaveYSModule);
        }
    }
}

/*
 * Forwards each statement-service operation to a remote proxy, and keeps the session key that
 * every call carries. The constructor gets the proxy from the application context by name. Login
 * then either enters a business module with a key the connector already holds or does a full
 * login. A successful Login stores the returned key, user ID and module and starts a repeating
 * timer that sends keep-alives on that key. Almost every other method passes the key field by
 * reference, so a key the service hands back replaces the stored one for all later calls.
 * Disconnect and Logout both send a service logout and stop the timer, but only Disconnect clears
 * the ready flag.
 */
using System;
using System.Data;
using System.Timers;
using System.Runtime.Remoting;
using PrileVex.Finance.Common;
using PrileVex.Finance.Interface.Statement;

namespace PrileVex.Finance.Statement.Connector
{
    public class SpringConnector : IConnector
    {
        /// <summary>
        /// Set to true only by a successful Login and cleared only by Disconnect, which skips all
        /// its work while this is false.
        /// </summary>
        private bool m_bReady;

        /// <summary>
        /// Resolved once in the constructor; if the context object is not an ISpringConnector, the
        /// 'as' cast leaves this null and every forwarding call throws NullReferenceException.
        /// </summary>
        private ISpringConnector m_ISpringProxy;

        /// <summary>
        /// Passed by ref to the service on nearly every call, so the service may overwrite it, and
        /// AuthKey then returns the new value.
        /// </summary>
        private string m_sSessionID = string.Empty;

        /// <summary>
        /// Stays 0 until a successful Login; Disconnect sends no service logout while it is 0.
        /// </summary>
        private int m_iUserID;

        /// <summary>
        /// Recorded at Login and sent back with every logout so the service knows which module
        /// session to end.
        /// </summary>
        private SubSysModule m_BusinessModule;

        /// <summary>
        /// Interval is never set here, so the System.Timers.Timer default of 100 ms applies, and
        /// with the default AutoReset it fires repeatedly until stopped.
        /// </summary>
        Timer m_TimerCheck = new Timer();

        public SpringConnector(string sRemoteServicePath,string sSessionID)
        {
            // The lookup name is the interface's full type name with dots turned into underscores,
            // so a name like A.B.ISpringConnector is looked up as A_B_ISpringConnector.
            m_ISpringProxy = YGApp.Context.YGAppContext.GetObject(
                typeof(ISpringConnector).FullName.Replace(".", "_")) as ISpringConnector;

            // The handler is attached before any Start so the first tick already sends a
            // keep-alive.
            m_TimerCheck.Elapsed +=new ElapsedEventHandler(TimerCheck_Elapsed);

            m_sSessionID = sSessionID;
            // The timer starts here only for a session key passed in; otherwise a successful Login
            // starts it, so no keep-alive is sent with an empty key.
            if (!string.IsNullOrEmpty(m_sSessionID))
            {
                m_TimerCheck.Start();
            }
        }

        public string AuthKey
        {
            get { return m_sSessionID; }
            // Setting a key before Login makes Login take the enter-module path instead of a full
            // login; setting it does not start the timer.
            set { m_sSessionID = value; }
        }


        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, so this keep-alive can run
        /// at the same time as calls from the caller's thread, each passing the same key field by
        /// reference.
        /// </summary>
        void TimerCheck_Elapsed(object sender, ElapsedEventArgs e)
        {
            m_ISpringProxy.KeepConnection(ref m_sSessionID);
        }

        #region IConnector Members

        public bool IsReady()
        {
            return m_bReady;
        }

        /// <summary>
        /// Returns whatever the proxy reports, and on failure changes no state at all, so m_bReady
        /// and the timer stay as they were.
        /// </summary>
        public bool Login(ref UserLoginInfo userLoginInfo, out int iErrCode)
        {
            // Only the full-login path passes iErrCode on; after an enter-module attempt it is
            // still 0 even when that attempt fails.
            iErrCode = 0;
            bool bSucceed = false;
            if (!string.IsNullOrEmpty(AuthKey))
            {
                // With a key already held, the existing session is reused to enter the module
                // named in userLoginInfo rather than checking credentials again.
                bSucceed = m_ISpringProxy.EnterBusinessModule(ref m_sSessionID, ref userLoginInfo);
            }
            else
            {
                bSucceed = m_ISpringProxy.Login(ref userLoginInfo, ref iErrCode);
            }

            if (bSucceed)
            {
                // The key is taken from the login info object the service filled in, so it
                // replaces whatever the ref key field holds after the call.
                m_sSessionID = userLoginInfo.AuthKey;
                m_bReady = true;
                m_iUserID = userLoginInfo.UserID;
                m_BusinessModule = userLoginInfo.module;
                // Start only if the timer is not already running, as happens when the constructor
                // received a key or a Logout has stopped it.
                if (!m_TimerCheck.Enabled)
                {
                    m_TimerCheck.Start();
                }
            }

            return bSucceed;
        }


        public void Disconnect()
		{
            // A second Disconnect, or one before any successful Login, does nothing because the
            // flag is already false.
            if (m_bReady)
			{
                if (m_iUserID != 0)
                {
                    // If this call throws, the lines after it do not run, so the connector stays
                    // ready and the timer keeps sending keep-alives.
                    m_ISpringProxy.Logout(ref m_sSessionID, m_BusinessModule);
                }
                    
				
				m_bReady = false;

                // The timer is stopped only in this branch, so it keeps running if the connector
                // was never marked ready.
                if (m_TimerCheck.Enabled)
                {
                    m_TimerCheck.Stop();
                }
            }
		}

        /// <summary>
        /// 取应用进入的系统菜单函数
        /// </summary>
        public DataSet GetMenus(string appName, int ModuleTaskID)
        {
            // Both GetMenus overloads return the proxy's DataSet unchanged; this one selects menus
            // by application name and module task ID, the other by company, user and a bERP flag.
            return m_ISpringProxy.GetMenus(ref m_sSessionID, appName, ModuleTaskID);
        }

        public DataSet GetMenus(string sFRegCompanyID, string appName, int iUserID, bool bERP)
        {
            return m_ISpringProxy.GetMenus(ref m_sSessionID, sFRegCompanyID, appName, iUserID,bERP);
        }

        public string GetStatementSysParam(string sRegDeptID, string sParamName)
        {
            return m_ISpringProxy.GetStatementSysParam(ref m_sSessionID, sRegDeptID, sParamName);
        }

        public bool SetStatementSysParam(string sRegDeptID, string sParamName, string sValue, out string sError)
        {
            return m_ISpringProxy.SetStatementSysParam(ref m_sSessionID, sRegDeptID, sParamName, sValue, out sError);
        }

        public bool GetStatementTypeData(out DataSet StatementTypeData, out string sErroMsg)
        {
            return m_ISpringProxy.GetStatementTypeData(ref m_sSessionID, out StatementTypeData, out sErroMsg);
        }

        /// <summary>
        /// The int result comes straight from the service with no mapping; its meaning is defined
        /// on the service side.
        /// </summary>
        public int CheckUserRptPermission(string sFRegCompanyID, int iUserID, int iRepID, int iDepartID, int iYear)
        {
            return m_ISpringProxy.CheckUserRptPermission(ref m_sSessionID, sFRegCompanyID, iUserID, iRepID, iDepartID, iYear);
        }
          
        /// <summary>
        /// The selected reports and companies go to the service as whole DataSets in one call, and
        /// any failure text comes back through sError.
        /// </summary>
        public bool BatchCheckUserRptPermission(string sFRegCompanyID, int iUserID, DataSet dsSelRpt, DataSet dsSelCompany, int iYear, int iFPermission, out string sError)
        {
            return m_ISpringProxy.BatchCheckUserRptPermission(ref m_sSessionID, sFRegCompanyID, iUserID, dsSelRpt, dsSelCompany, iYear, iFPermission, out sError);
        }

        public bool BatchCheckRptLocked(string sFRegCompanyID, DataSet dsSelRpt, DataSet dsSelCompany, DateTime timeStart, DateTime timeEnd, int iModule, out string sError)
        {
            return m_ISpringProxy.BatchCheckRptLocked(ref m_sSessionID, sFRegCompanyID, dsSelRpt, dsSelCompany, timeStart, timeEnd, iModule, out sError);
        }

        public bool CheckUserRptSetPermission(string sFRegCompanyID, int iRepID, int iUserID)
        {
            return m_ISpringProxy.CheckUserRptSetPermission(ref m_sSessionID, sFRegCompanyID, iRepID, iUserID);
        }

        public void removeReportDataLock(string ID, int DepartID, DateTime Date, int UserID)
        {
            m_ISpringProxy.RemoveReportDataLock(ref m_sSessionID, ID, DepartID, Date, UserID);
        }

        public bool IsRptLocked(
            string sFRegCompanyID,
            bool bIsPublicRep,
            int iRepID,
            int iDepartID,
            int iYear,
            int iMonth,
            int iDay,
            int iModule,
            out string sLockMsg)
        {
            return m_ISpringProxy.IsRptLocked(
                ref m_sSessionID,
                sFRegCompanyID,
                bIsPublicRep,
                iRepID,
                iDepartID,
                iYear,
                iMonth,
                iDay,
                iModule,
                out sLockMsg);
        }

        /// <summary>
        /// 查询公司
        /// </summary>
        public bool GetRegCompanyDataForERP(bool bForERP, string sFilter, out DataSet dsRegDepment, out string sError)
        {
            return m_ISpringProxy.GetRegCompanyDataForERP(ref m_sSessionID, bForERP, sFilter, out dsRegDepment, out sError);
        }

        public bool CheckUserLoginCount(int iRegCompanyID, out bool bHaveYSModule)
        {
            return m_ISpringProxy.CheckUserLoginCount(ref m_sSessionID, iRegCompanyID, out bHaveYSModule);
        }

        public bool AddReportDataLock(string ID, int DepartID, DateTime Date, int LockState, int UserID)
        {
            return m_ISpringProxy.AddReportDataLock(ref m_sSessionID, ID, DepartID, Date, LockState, UserID);
        }

        /// <summary>
        /// The service's string result is returned unchanged to the caller.
        /// </summary>
        public string BatchAddRepDataLock(DataSet dsRepFormat, DataSet dsDept, DateTime dt,int iLockState, int iUserID)
        {
            return m_ISpringProxy.BatchAddRepDataLock(ref m_sSessionID,dsRepFormat, dsDept, dt, iLockState, iUserID);
        }

        /// <summary>
        /// This overload also reports, through its out parameters, the user holding the lock and
        /// the IDs of users sharing it.
        /// </summary>
        public bool AddReportDataLock(string ID, int DepartID, DateTime Date, int LockState, int UserID, out int LockUserID, out int[] ShareUserIDs)
        {
            return m_ISpringProxy.AddReportDataLock(ref m_sSessionID, ID, DepartID, Date, LockState, UserID, out LockUserID, out ShareUserIDs);
        }

        public bool ChangePassword(int iUserID, string sPassword)
        {
            return m_ISpringProxy.ChangePassword(ref m_sSessionID, iUserID, sPassword);
        }

        public int CheckUserPassword(string sUserName, string sPassword)
        {
            return m_ISpringProxy.CheckUserPassword(ref m_sSessionID, m_iUserID, sPassword);
        }

        public bool CheckUserFuncPermission(string sFRegCompanyID, int iPerID, int iUserID, System.DateTime dateTime)
        {
            return m_ISpringProxy.CheckUserFuncPermission(ref m_sSessionID, sFRegCompanyID, iPerID, iUserID, dateTime);
        }

        public bool CheckUserTimePermission(int iUserID)
        {
            return m_ISpringProxy.CheckUserTimePermission(ref m_sSessionID, iUserID);
        }

        public string GetSysParam(string sParamName)
        {
            return m_ISpringProxy.GetSysParam(ref m_sSessionID, sParamName);
        }

        public bool SetSysParam(string sParamName, string sValue, string sDescription)
        {
            return m_ISpringProxy.SetSysParam(ref m_sSessionID, sParamName, sValue, sDescription);
        }

        /// <summary>
        /// This logout ignores any error from the service and does not change m_bReady. It stops
        /// the timer, which a later successful Login starts again. Use Disconnect to mark the
        /// connector not ready.
        /// </summary>
        public void Logout()
        {
            try
            {
                // Unlike Disconnect, this sends the logout even when no Login has succeeded, in
                // which case m_BusinessModule still holds its default value.
                m_ISpringProxy.Logout(ref m_sSessionID, m_BusinessModule);
            }
            catch
            {
            }
            // Placed after the try block, so the stop is reached even when the service call fails.
            m_TimerCheck.Stop();
        }

        public bool SetUserValue(int iUserID, string sField, string sValue, out string sError)
        {
            return m_ISpringProxy.SetUserValue(ref m_sSessionID, iUserID, sField, sValue, out sError);
        }

        public string GetUserValue(int iUserID, string sField, out string sError)
        {
            return m_ISpringProxy.GetUserValue(ref m_sSessionID, iUserID, sField, out sError);
        }

        public bool CheckUserPayAcctPermission(string AcctID, int iUserID)
        {
            return m_ISpringProxy.CheckUserPayAcctPermission(ref m_sSessionID, AcctID, iUserID);
        }

        public bool CheckUserPayItemPermission(string CurrAcctID, int iUserID, string PayItemID)
        {
            return m_ISpringProxy.CheckUserPayItemPermission(ref m_sSessionID, CurrAcctID, iUserID, PayItemID);
        }

        public bool CheckUserPayQueryPermission(string CurrAcctID, int iUserID, DateTime VisitDateTime)
        {
            return m_ISpringProxy.CheckUserPayQueryPermission(ref m_sSessionID, CurrAcctID, iUserID, VisitDateTime);
        }

        public bool CheckUserPayDeptPermission(string CurrAcctID, int iUserID, string DeptID)
        {
            return m_ISpringProxy.CheckUserPayDeptPermission(ref m_sSessionID, CurrAcctID, iUserID, DeptID);
        }

        public bool GetRegCompanyData(string sFilter, out DataSet dsRegDepment, out string sError)
        {
            return m_ISpringProxy.GetRegCompanyData(ref m_sSessionID, sFilter, out dsRegDepment, out sError);
        }

        public int AddLog(TSystemLogInfo log, out string sError, out int iLogID)
        {
            return m_ISpringProxy.AddLog(ref m_sSessionID, log, out sError, out iLogID);
        }

        /// <summary>
        /// The AddLock overloads generalize the report-data lock calls above by taking a LockType;
        /// the second also returns the holder and sharer IDs.
        /// </summary>
        public bool AddLock(LockType lockType, string ID, int LockState, int UserID)
        {
            return m_ISpringProxy.AddLock(ref m_sSessionID, lockType, ID, LockState, UserID);
        }

        public int CountOfUsing(int iFlag, string sFunName)
        {
            return m_ISpringProxy.CountOfUsing(ref m_sSessionID, iFlag, sFunName);
        }

        public bool AddLock(LockType lockType, string ID, int LockState, int UserID, out int LockUserID, out int[] ShareUserIDs)
        {
            return m_ISpringProxy.AddLock(ref m_sSessionID, lockType, ID, LockState, UserID, out LockUserID, out ShareUserIDs);
        }

        public void RemoveLock(LockType lockType, string ID, int UserID)
        {
            m_ISpringProxy.RemoveLock(ref m_sSessionID, lockType, ID, UserID);
        }

        /// <summary>
        /// This overload forwards to the service with a lock module name; the single-argument
        /// overload below does not reach the service.
        /// </summary>
        public void RemoveAllLocksOfUser(int UserID, string sLockModule)
        {
            m_ISpringProxy.RemoveAllLocksOfUser(ref m_sSessionID, UserID, sLockModule);
        }

        public bool GetRptDataLocks(string rptName, string deptName, System.DateTime date, out DataSet dsRptLock, out string error)
        {
            throw new Exception("未实现GetRptDataLocks.");
        }

        public void RemoveAllLocksOfUser(int userID)
        {
            throw new Exception("未实现RemoveAllLocksOfUser");
        }

        public bool addUserLogin(int userID, string ipAddress, string loginCompany, string loginDate, out string sError)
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

        /// <summary>
        /// The only forwarding call here that sends no session key, so it can be made before Login.
        /// </summary>
        public string InitYGContext(int userID, int orgID)
        {
            return m_ISpringProxy.InitYGContext(userID, orgID);
        }

        /// <summary>
        /// Same as the earlier GetStatementTypeData, but the service is given a filter string to
        /// narrow the rows returned.
        /// </summary>
        public bool GetStatementTypeData(string sFilter, out DataSet dsStatementType, out string sError)
        {
            return m_ISpringProxy.GetStatementTypeData(ref m_sSessionID, sFilter, out dsStatementType, out sError);
        }

        public string getTopCompanyCode()
        {
            throw new Exception("没有实现getTopCompanyCode()");
        }


        public bool SpreadAllAuditFormula(DateTime dt, out string sError)
        {
            sError = "";
            return true;
        }

        #endregion
    }
}

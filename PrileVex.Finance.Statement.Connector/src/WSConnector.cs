/*
 * Implements IConnector over the ConnectionService SOAP proxy, so every request goes to a remote
 * server. Login stores the authentication key the server returns and starts a timer that asks the
 * server every few minutes whether the key is still valid. Disconnect logs out and stops that
 * timer. Most other members copy the current key into a local, pass it by ref to the matching
 * service operation and write the possibly changed key back, so the next call uses the key the
 * server last returned. The ready flag and authKey are the shared state, and the timer callback
 * updates both from a thread-pool thread.
 */
using System;
using PrileVex.Finance.Statement.Connector.WSConnection;
using PrileVex.Finance.Interface.Statement;
using PrileVex.Finance.Common;
using System.Management;
using System.Timers;
using System.Data;

namespace PrileVex.Finance.Statement.Connector
{
    public class WSConnector : IConnector
    {
        /// <summary>
        /// Set by a successful Login. Cleared by Disconnect or by the timer when the server refuses
        /// the key. Logout leaves it as it is.
        /// </summary>
        private bool ready;
        private ConnectionService svrWS;
        /// <summary>
        /// Starts empty. It is replaced at each successful login and by every service call that
        /// returns a changed key through its ref parameter.
        /// </summary>
        private string authKey = "";    //认证Key

        /// <summary>
        /// Runs only while logged in: Login starts it, and Disconnect or a refused key check stops
        /// it.
        /// </summary>
        private System.Timers.Timer checkTimer = new System.Timers.Timer();

        public WSConnector(string url, string sessionID)
        {
            svrWS = new ConnectionService();

            // The ToUpper check ignores case, so a URL ending in "asmx" is kept as given.
            // Otherwise the file name is appended with no separator, so a base address must
            // already end in a slash: "svc/" becomes "svc/ConnectionService.asmx". A null url
            // throws here.
            if (!url.ToUpper().EndsWith("ASMX"))
            {
                url = string.Format("{0}ConnectionService.asmx", url);
            }

            svrWS.Url = url;

            checkTimer.Interval = 180000; //3分钟，检查一次认证Key
            checkTimer.Elapsed += new ElapsedEventHandler(checkTimer_Elapsed);

            // ServicePointManager is process-wide, so a non-zero configured idle time applies to
            // every HTTP connection in the process, not only this proxy. Zero leaves the current
            // setting alone.
            if (ConfigHandle.MaxServicePointIdleTime != 0)
            {
                System.Net.ServicePointManager.MaxServicePointIdleTime = ConfigHandle.MaxServicePointIdleTime;
            }        
        }

        private string getMacAddress()
        {
            string sMACAddress = "";
            try
            {
                ManagementClass mc = new ManagementClass("Win32_NetworkAdapterConfiguration");
                ManagementObjectCollection moc = mc.GetInstances();

                foreach (ManagementObject mo in moc)
                {
                    if ((bool)mo["IPEnabled"] == true)
                    {
                        sMACAddress = mo["MacAddress"].ToString();
                    }
                }
                return sMACAddress;
            }
            catch
            {
                return "";
            }
        }

        //检查认证Key
        void checkTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // KeepConnection may replace the key through its ref parameter, which writes the field
            // directly. If the server refuses the key, the user gets a message box, the connector
            // stops reporting ready and the timer stops so the message is not repeated.
            if (!svrWS.KeepConnection(ref authKey))
            {
                MsgBox.MsgInfo("登录信息已被清除，请重新登录！");
                ready = false;
                checkTimer.Stop();
            }
        }

        public bool IsReady()
        {
            return ready;
        }

        /// <summary>
        /// The service fills loginInfo, including its AuthKey, through the ref parameter, and that
        /// key becomes the session key. The Enabled check means a repeated successful login leaves
        /// a running timer alone.
        /// </summary>
        public bool Login(ref UserLoginInfo loginInfo, out int ErrCode)
        {
            bool bResult = svrWS.Login(ref loginInfo, out ErrCode);
            if (bResult)
            {
                authKey = loginInfo.AuthKey;
                ready = true;
                if (!checkTimer.Enabled)
                {
                    checkTimer.Start();
                }
            }
            return bResult;
        }

        /// <summary>
        /// Does nothing unless ready. The key goes to Logout by ref, but the value the service
        /// returns is not stored back, unlike in Logout below. Clearing ready and stopping the
        /// timer keeps the key check from running after the session ends.
        /// </summary>
        public void Disconnect()
        {
            if (ready)
            {
                string AuthKey = this.AuthKey;
                svrWS.Logout(ref AuthKey);
                ready = false;
                if (checkTimer.Enabled)
                {
                    checkTimer.Stop();
                }
            }
        }

        /// <summary>
        /// Pattern shared by most members: copy the key, pass it by ref so the server can renew it,
        /// then store the returned value through the AuthKey setter before returning the result. If
        /// the service call throws, the write-back is skipped and the old key stays.
        /// </summary>
        public DataSet GetMenus(string appName, int ModuleTaskID)
        {
            string AuthKey = this.AuthKey;
            DataSet dsMenu;
            dsMenu = svrWS.GetMenus(ref AuthKey, appName,ModuleTaskID);
            this.AuthKey = AuthKey;
            return dsMenu;
        }

        public DataSet GetMenus(string RegCompanyIDOrDWDM, string appName, int iUserID, bool bERP)
        {
            string AuthKey = this.AuthKey;
            DataSet dsMenu;
            dsMenu = svrWS.GetMenus(ref AuthKey, RegCompanyIDOrDWDM, appName, iUserID, bERP);
            this.AuthKey = AuthKey;
            return dsMenu;
        }

        /// <summary>
        /// Most members read and write the key through this property. Login, the timer callback,
        /// CheckUserLoginCount and the filtered GetStatementTypeData use the field directly.
        /// </summary>
        public string AuthKey
        {
            get { return authKey; }
            set { lock (authKey) { authKey = value; } }
        }

        public bool ChangePassword(int iUserID, string sPassword)
        {
            string AuthKey = this.AuthKey;

            bool bRes = svrWS.ChangePassword(ref AuthKey, iUserID, sPassword);

            this.AuthKey = AuthKey;
            return bRes;
        }

        /// <summary>
        /// Same copy, call and write-back steps as GetMenus. The integer code comes straight from
        /// the service.
        /// </summary>
        public int CheckUserPassword(string sUserName, string sPassword)
        {
            string AuthKey = this.AuthKey;
            int iRes = svrWS.CheckUserPassword(ref AuthKey, sUserName, sPassword);
            this.AuthKey = AuthKey;
            return iRes;
        }

        public bool CheckUserFuncPermission(string sFRegCompanyID, int iPerID, int iUserID, DateTime dateTime)
        {
            string AuthKey = this.AuthKey;

            bool bRes = svrWS.CheckUserFuncPermission(ref AuthKey, sFRegCompanyID, iPerID, iUserID, dateTime);

            this.AuthKey = AuthKey;
            return bRes;
        }

        public bool CheckUserTimePermission(int iUserID)
        {
            string AuthKey = this.AuthKey;

            bool bRes = svrWS.CheckUserTimePermission(ref AuthKey, iUserID);

            this.AuthKey = AuthKey;
            return bRes;
        }

        public int CheckUserRptPermission(string sFRegCompanyID, int iUserID, int iRepID, int iDepartID, int iYear)
        {
            string AuthKey = this.AuthKey;

            int iRes = svrWS.CheckUserRptPermission(ref AuthKey, sFRegCompanyID, iUserID, iRepID, iDepartID, iYear);

            this.AuthKey = AuthKey;
            return iRes;
        }

        /// <summary>
        /// Both DataSets are sent to the service as given, and sError is whatever the service
        /// returns.
        /// </summary>
        public bool BatchCheckUserRptPermission(string sFRegCompanyID, int iUserID, DataSet dsSelRpt, DataSet dsSelCompany, int iYear, int iFPermission, out string sError)
        {
            string AuthKey = this.AuthKey;

            bool bRes = svrWS.BatchCheckUserRptPermission(ref AuthKey, sFRegCompanyID, iUserID, dsSelRpt, dsSelCompany, iYear, iFPermission, out sError);

            this.AuthKey = AuthKey;
            return bRes;
        }

        public bool BatchCheckRptLocked(string sFRegCompanyID, DataSet dsSelRpt, DataSet dsSelCompany, DateTime timeStart, DateTime timeEnd, int iModule, out string sError)
        {
            string AuthKey = this.AuthKey;

            bool bRes = svrWS.BatchCheckRptLocked(ref AuthKey, sFRegCompanyID, dsSelRpt, dsSelCompany, timeStart, timeEnd, iModule, out sError);

            this.AuthKey = AuthKey;
            return bRes;
        }

        public bool CheckUserRptSetPermission(string sFRegCompanyID, int iRepID, int iUserID)
        {
            string AuthKey = this.AuthKey;

            bool bRes = svrWS.CheckUserRptSetPermission(ref AuthKey, sFRegCompanyID, iRepID, iUserID);

            this.AuthKey = AuthKey;
            return bRes;
        }

        public bool SetStatementSysParam(string sRegDeptID, string sParamName, string sValue, out string sError)
        {
            string AuthKey = this.AuthKey;

            bool bRes = svrWS.SetStatementSysParam(ref AuthKey, sRegDeptID, sParamName, sValue, out sError);

            this.AuthKey = AuthKey;
            return bRes;
        }

        public bool GetStatementTypeData(out DataSet StatementTypeData, out string sErroMsg)
        {
            string AuthKey = this.AuthKey;

            bool bRes = svrWS.GetStatementTypeData(ref AuthKey, out StatementTypeData, out sErroMsg);

            this.AuthKey = AuthKey;
            return bRes;
        }

        public bool IsRptLocked(string sFRegCompanyID, bool bIsPublicRep, int iRepID, int iDepartID, int iYear, int iMonth, int iDay, int iModule, out string sLockMsg)
        {
            string AuthKey = this.AuthKey;

            bool bRes = svrWS.IsRptLocked(ref AuthKey, sFRegCompanyID, bIsPublicRep, iRepID, iDepartID, iYear, iMonth, iDay, iModule, out sLockMsg);

            this.AuthKey = AuthKey;
            return bRes;
        }
        
        /// <summary>
        /// Both AddReportDataLock overloads go to the service. The longer one also returns
        /// LockUserID and ShareUserIDs as the service sets them.
        /// </summary>
        public bool AddReportDataLock(string ID, int DepartID, DateTime Date, int LockState, int UserID)
        {
            string AuthKey = this.AuthKey;

            bool bRes = svrWS.AddReportDataLock(ref AuthKey, ID, DepartID, Date, LockState, UserID);

            this.AuthKey = AuthKey;
            return bRes;
        }

        public bool AddReportDataLock(string ID, int DepartID, DateTime Date, int LockState, int UserID, out int LockUserID, out int[] ShareUserIDs)
        {
            string AuthKey = this.AuthKey;

            bool bRes = svrWS.AddReportDataLock(ref AuthKey, ID, DepartID, Date, LockState, UserID, out LockUserID, out ShareUserIDs);

            this.AuthKey = AuthKey;
            return bRes;
        }

        /// <summary>
        /// 加入数据库表锁
        /// </summary>
        /// <returns>不加锁的报表名</returns>
        public string BatchAddRepDataLock(DataSet dsRepFormat, DataSet dsDept, DateTime dt, int iLockState, int iUserID)
        {
            string AuthKey = this.AuthKey;

            // A Timeout of -1 makes the proxy wait without limit, so a large batch cannot fail on
            // a client-side timeout. The old value is kept here so finally can put it back.
            int Timeout = svrWS.Timeout;
            svrWS.Timeout = -1;
            try
            {
                string sRes = svrWS.BatchAddRepDataLock(ref AuthKey, dsRepFormat, dsDept, dt, iLockState, iUserID);
                // The key is written back only when the call returns. If the call throws, the key
                // held before the call stays.
                this.AuthKey = AuthKey;
                return sRes;
            }
            finally
            {
                // The previous timeout is restored whether the call returns or throws.
                svrWS.Timeout = Timeout;
            }
        }

        public void removeReportDataLock(string ID, int DepartID, DateTime Date, int UserID)
        {
            string AuthKey = this.AuthKey;

            svrWS.removeReportDataLock(ref AuthKey, ID, DepartID, Date, UserID);

            this.AuthKey = AuthKey;
        }

        public string GetStatementSysParam(string sRegDeptID, string sParamName)
        {
            string AuthKey = this.AuthKey;

            string sRes = svrWS.GetStatementSysParam(ref AuthKey, sRegDeptID, sParamName);

            this.AuthKey = AuthKey;
            return sRes;
        }

        public int AddLog(TSystemLogInfo log, out string sError, out int iLogID)
        {
            string AuthKey = this.AuthKey;

            int iRes = svrWS.AddLog(ref AuthKey, log, out sError, out iLogID);

            this.AuthKey = AuthKey;
            return iRes;
        }

        public bool AddLock(LockType lockType, string ID, int LockState, int UserID)
        {
            string AuthKey = this.AuthKey;

            bool bRes = svrWS.AddLock(ref AuthKey, lockType, ID, LockState, UserID);

            this.AuthKey = AuthKey;
            return bRes;
        }

        /// <summary>
        /// The flag and function name go to the service unchanged, and its count is returned as it
        /// is.
        /// </summary>
        public int CountOfUsing(int iFlag, string sFunName)
        {
            string AuthKey = this.AuthKey;

            int iRes = svrWS.CountOfUsing(ref AuthKey, iFlag, sFunName);

            this.AuthKey = AuthKey;
            return iRes;
        }

        public bool AddLock(LockType lockType, string ID, int LockState, int UserID, out int LockUserID, out int[] ShareUserIDs)
        {
            string AuthKey = this.AuthKey;

            bool bRes = svrWS.AddLock(ref AuthKey, lockType, ID, LockState, UserID, out LockUserID, out ShareUserIDs);

            this.AuthKey = AuthKey;
            return bRes;
        }

        public void RemoveLock(LockType lockType, string ID, int UserID)
        {
            string AuthKey = this.AuthKey;

            svrWS.RemoveLock(ref AuthKey, lockType, ID, UserID);

            this.AuthKey = AuthKey;
        }

        /// <summary>
        /// Forwards the user ID and lock module name to the service, with the usual key write-back.
        /// </summary>
        public void RemoveAllLocksOfUser(int UserID, string sLockModule)
        {
            string AuthKey = this.AuthKey;

            svrWS.RemoveAllLocksOfUser(ref AuthKey, UserID, sLockModule);

            this.AuthKey = AuthKey;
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
            throw new Exception("未实现GetRptDataLocks");
        }

        /// <summary>
        /// Same steps as GetMenus. The parameter value comes back from the service as a string.
        /// </summary>
        public string GetSysParam(string sParamName)
        {
            string AuthKey = this.AuthKey;

            string sRes = svrWS.GetSysParam(ref AuthKey, sParamName);

            this.AuthKey = AuthKey;
            return sRes;
        }

        public bool SetSysParam(string sParamName, string sValue, string sDescription)
        {
            string AuthKey = this.AuthKey;

            bool bRes = svrWS.SetSysParam(ref AuthKey, sParamName, sValue, sDescription);

            this.AuthKey = AuthKey;
            return bRes;
        }

        /// <summary>
        /// Ends the session on the server and stores the returned key. It leaves ready set and the
        /// key-check timer running; Disconnect is the member that clears both.
        /// </summary>
        public void Logout()
        {
            string AuthKey = this.AuthKey;

            svrWS.Logout(ref AuthKey);

            this.AuthKey = AuthKey;
        }

        public bool SetUserValue(int iUserID, string sField, string sValue, out string sError)
        {
            string AuthKey = this.AuthKey;

            bool bRes = svrWS.SetUserValue(ref AuthKey, iUserID, sField, sValue, out sError);

            this.AuthKey = AuthKey;
            return bRes;
        }

        public string GetUserValue(int iUserID, string sField, out string sError)
        {
            string AuthKey = this.AuthKey;

            string sRes = svrWS.GetUserValue(ref AuthKey, iUserID, sField, out sError);

            this.AuthKey = AuthKey;
            return sRes;
        }

        public bool CheckUserPayAcctPermission(string AcctID, int iUserID)
        {
            string AuthKey = this.AuthKey;

            bool bRes = svrWS.CheckUserPayAcctPermission(ref AuthKey, AcctID, iUserID);

            this.AuthKey = AuthKey;
            return bRes;
        }

        public bool CheckUserPayItemPermission(string CurrAcctID, int iUserID, string PayItemID)
        {
            string AuthKey = this.AuthKey;

            bool bRes = svrWS.CheckUserPayItemPermission(ref AuthKey, CurrAcctID, iUserID, PayItemID);

            this.AuthKey = AuthKey;
            return bRes;
        }

        public bool CheckUserPayQueryPermission(string CurrAcctID, int iUserID, DateTime VisitDateTime)
        {
            string AuthKey = this.AuthKey;

            bool bRes = svrWS.CheckUserPayQueryPermission(ref AuthKey, CurrAcctID, iUserID, VisitDateTime);

            this.AuthKey = AuthKey;
            return bRes;
        }

        public bool CheckUserPayDeptPermission(string CurrAcctID, int iUserID, string DeptID)
        {
            string AuthKey = this.AuthKey;

            bool bRes = svrWS.CheckUserPayDeptPermission(ref AuthKey, CurrAcctID, iUserID, DeptID);

            this.AuthKey = AuthKey;
            return bRes;
        }


        /// <summary>
        /// The filter text goes to the service unchanged, and the matching data comes back in
        /// dsRegDepment.
        /// </summary>
        public bool GetRegCompanyData(string sFilter,out DataSet dsRegDepment, out string sError)
        {
            string AuthKey = this.AuthKey;

            bool bRes = svrWS.GetRegCompanyData(ref AuthKey, sFilter, out dsRegDepment, out sError);

            this.AuthKey = AuthKey;
            return bRes;
        }

        /// <summary>
        /// Unlike LocalConnector, which always fails here, this asks the service and passes bForERP
        /// through.
        /// </summary>
        public bool GetRegCompanyDataForERP(bool bForERP, string sFilter, out DataSet dsRegDepment, out string sError)
        {
            string AuthKey = this.AuthKey;

            bool bRes = svrWS.GetRegCompanyDataForERP(ref AuthKey,bForERP, sFilter, out dsRegDepment, out sError);

            this.AuthKey = AuthKey;
            return bRes;
        }

        /// <summary>
        /// Sends the key by value, so a key the server renews during this call is not kept.
        /// </summary>
        public bool CheckUserLoginCount(int iRegCompanyID, out bool bHaveYSModule)
        {
            return svrWS.CheckUserLoginCount(authKey, iRegCompanyID, out bHaveYSModule);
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
            // Maps to the service operation GetStatementTypeDataByFilter. As in
            // CheckUserLoginCount, the key goes by value and nothing is written back.
            return svrWS.GetStatementTypeDataByFilter(authKey, sFilter, out dsStatementType, out sError);
        }
        public string getTopCompanyCode()
        {
            throw new Exception("没有实现getTopCompanyCode()");
        }
        /// <summary>
        /// Returns success with an empty error for any date, without calling the service.
        /// </summary>
        public bool SpreadAllAuditFormula(DateTime dt, out string sError)
        {
            sError = "";
            return true;
        }
    }
}

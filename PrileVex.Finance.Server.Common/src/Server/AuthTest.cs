/*
 * Answers login, permission and parameter questions with one database query per check through
 * DBHelper, which binds the arguments as @p0, @p1 and so on. Login runs CheckUserPassword, which
 * looks the user up with FindUser and compares the stored hash with PasswordKey of the typed
 * password, and then reads the row again for the ID. Date-ranged permissions replace a null begin
 * or end date with the tested moment, so an empty bound never excludes it. Setters upsert with ON
 * CONFLICT, and only SetUserValue, GetUserValue, SetStatementSysParam and the Select-based readers
 * turn exceptions into an error message.
 */
using System;
using System.Data;
using System.Security.Cryptography;
using System.Text;
using PrileVex.Finance.Common;

namespace PrileVex.Finance.Server
{
    /// <summary>
    /// 用户登录、权限、参数及注册单位的服务器端逻辑
    /// </summary>
    public static class AuthTest
    {
        /// <summary>
        /// 登录及密码校验的结果：0成功，1用户不存在，2密码错误
        /// </summary>
        public const int UserNotFound = 1;
        /// <summary>
        /// Success has no named constant, so callers test for 0.
        /// </summary>
        public const int WrongPassword = 2;

        /// <summary>
        /// 密码以MD5(UTF-8)的十六进制小写形式保存，与PostgreSQL的md5()一致
        /// </summary>
        private static string PasswordKey(string sPassword)
        {
            // Null is hashed like an empty string; BitConverter writes the 16 digest bytes as
            // dash-separated pairs such as "9A-0F-…", so removing the dashes and lowering the case
            // leaves 32 lowercase hex characters.
            using (MD5 md5 = MD5.Create())
            {
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(sPassword ?? ""));
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }

        private static DataRow FindUser(string sUserName)
        {
            // Returns the first row when several users share the name, and null when none matches.
            DataTable dt = DBHelper.Query("SELECT FUserID, FUserName, FPassword, FUrl FROM T_User WHERE FUserName = @p0", sUserName).Tables[0];
            return dt.Rows.Count > 0 ? dt.Rows[0] : null;
        }

        /// <summary>
        /// 校验用户名和密码，成功时填写UserID和UserName
        /// </summary>
        public static bool Login(ref UserLoginInfo loginInfo, out int ErrCode)
        {
            string sPassKey, sUrl;
            // Login discards sPassKey and sUrl; on ErrCode 1 or 2, loginInfo is left untouched and
            // false is returned.
            ErrCode = CheckUserPassword(loginInfo.UserName, loginInfo.Password, out sPassKey, out sUrl);
            if (ErrCode != 0)
            {
                return false;
            }
            // The row is read a second time because CheckUserPassword hands back only the key and
            // the Url, not the ID.
            DataRow dr = FindUser(loginInfo.UserName);
            loginInfo.UserID = Convert.ToInt32(dr["FUserID"]);
            // The name is replaced by the spelling stored in T_User.
            loginInfo.UserName = dr["FUserName"].ToString();
            return true;
        }

        /// <summary>
        /// 校验密码，返回0成功、1用户不存在、2密码错误；成功时给出保存的密码Key和用户的Url
        /// </summary>
        public static int CheckUserPassword(string sUserName, string sPassword, out string sPassKey, out string sUrl)
        {
            sPassKey = "";
            sUrl = "";
            DataRow dr = FindUser(sUserName);
            if (dr == null)
            {
                return UserNotFound;
            }
            // This is plain string equality with the lowercase digest: a NULL password column
            // reads as "" and never matches, and neither does a hash stored in uppercase.
            if (dr["FPassword"].ToString() != PasswordKey(sPassword))
            {
                return WrongPassword;
            }
            sPassKey = dr["FPassword"].ToString();
            sUrl = dr["FUrl"].ToString();
            return 0;
        }

        public static bool ChangePassword(int iUserID, string sPassword)
        {
            // Stores the new digest and returns true only when exactly one row changed, so an
            // unknown user ID gives false.
            return DBHelper.Execute("UPDATE T_User SET FPassword = @p0 WHERE FUserID = @p1", PasswordKey(sPassword), iUserID) == 1;
        }

        /// <summary>
        /// 用户在该单位是否有该功能的权限，权限行的起止日期(为空不限)须包含dateTime
        /// </summary>
        public static bool CheckUserFuncPermission(string sFRegCompanyID, int iPerID, int iUserID, DateTime dateTime)
        {
            // coalesce turns a null bound into @p3 itself, so that side of the test always holds;
            // for example, a row with no begin date and an end date after dateTime matches.
            return DBHelper.Exists("SELECT 1 FROM T_FuncPermission WHERE FRegCompanyID = @p0 AND FPerID = @p1 AND FUserID = @p2" +
                " AND coalesce(FBeginDate, @p3) <= @p3 AND coalesce(FEndDate, @p3) >= @p3", sFRegCompanyID, iPerID, iUserID, dateTime);
        }

        /// <summary>
        /// 当前时间是否在用户的可用期间(为空不限)内
        /// </summary>
        public static bool CheckUserTimePermission(int iUserID)
        {
            // Here the moment tested is the application server's clock, sent as @p1.
            return DBHelper.Exists("SELECT 1 FROM T_User WHERE FUserID = @p0" +
                " AND coalesce(FBeginDate, @p1) <= @p1 AND coalesce(FEndDate, @p1) >= @p1", iUserID, DateTime.Now);
        }

        public static string GetSysParam(string sParamName)
        {
            // A missing row makes Scalar return null, and a NULL value comes back as DBNull;
            // Convert.ToString turns both into an empty string.
            return Convert.ToString(DBHelper.Scalar("SELECT FValue FROM T_SysParam WHERE FParamName = @p0", sParamName));
        }

        public static bool SetSysParam(string sParamName, string sValue, string sDescription)
        {
            // This needs a unique constraint on FParamName; PostgreSQL reports one affected row
            // for both the insert branch and the update branch, so true means either one took
            // place.
            return DBHelper.Execute("INSERT INTO T_SysParam (FParamName, FValue, FDescription) VALUES (@p0, @p1, @p2)" +
                " ON CONFLICT (FParamName) DO UPDATE SET FValue = excluded.FValue, FDescription = excluded.FDescription",
                sParamName, sValue, sDescription) == 1;
        }

        public static bool SetUserValue(int iUserID, string sField, string sValue, out string sError)
        {
            // The result comes from TryExecute, so success does not depend on the affected-row
            // count, and a database error fills sError instead of throwing.
            return DBHelper.TryExecute(out sError, "INSERT INTO T_UserValue (FUserID, FField, FValue) VALUES (@p0, @p1, @p2)" +
                " ON CONFLICT (FUserID, FField) DO UPDATE SET FValue = excluded.FValue", iUserID, sField, sValue);
        }

        public static string GetUserValue(int iUserID, string sField, out string sError)
        {
            sError = "";
            try
            {
                // An absent field and a stored empty value both return "" with an empty sError;
                // only a failed query sets sError.
                return Convert.ToString(DBHelper.Scalar("SELECT FValue FROM T_UserValue WHERE FUserID = @p0 AND FField = @p1", iUserID, sField));
            }
            catch (Exception ex)
            {
                sError = ex.Message;
                return "";
            }
        }

        /// <summary>
        /// 用户对报表的权限级别，没有权限行时为0
        /// </summary>
        public static int CheckUserRptPermission(string sFRegCompanyID, int iUserID, int iRepID, int iDepartID, int iYear)
        {
            // max picks the highest level when several rows match, and coalesce gives 0 when none
            // do; for example, rows with levels 1 and 3 return 3.
            return Convert.ToInt32(DBHelper.Scalar("SELECT coalesce(max(FPermission), 0) FROM T_RptPermission WHERE FRegCompanyID = @p0" +
                " AND FUserID = @p1 AND FRepID = @p2 AND FDepartID = @p3 AND FYear = @p4", sFRegCompanyID, iUserID, iRepID, iDepartID, iYear));
        }

        /// <summary>
        /// 逐个检查所选报表(FRepID, FName)在所选单位(FDepartID, FName)的权限是否达到iFPermission，
        /// 未达到的列在sError中
        /// </summary>
        public static bool BatchCheckUserRptPermission(string sFRegCompanyID, int iUserID, DataSet dsSelRpt,
            DataSet dsSelCompany, int iYear, int iFPermission, out string sError)
        {
            sError = "";
            // Runs one CheckUserRptPermission query per report-unit pair, so 3 reports and 4 units
            // cost 12 queries; empty selections append nothing and return true, and database
            // exceptions are not caught here.
            foreach (DataRow rpt in dsSelRpt.Tables[0].Rows)
            {
                foreach (DataRow company in dsSelCompany.Tables[0].Rows)
                {
                    if (CheckUserRptPermission(sFRegCompanyID, iUserID, Convert.ToInt32(rpt["FRepID"]),
                        Convert.ToInt32(company["FDepartID"]), iYear) < iFPermission)
                    {
                        sError += string.Format("{0}({1})没有权限；", rpt["FName"], company["FName"]);
                    }
                }
            }
            return sError == "";
        }

        /// <summary>
        /// 逐个检查所选报表在所选单位于timeStart至timeEnd之间是否有锁定，锁定的列在sError中；
        /// 都未锁定时返回true
        /// </summary>
        public static bool BatchCheckRptLocked(string sFRegCompanyID, DataSet dsSelRpt, DataSet dsSelCompany,
            DateTime timeStart, DateTime timeEnd, int iModule, out string sError)
        {
            sError = "";
            foreach (DataRow rpt in dsSelRpt.Tables[0].Rows)
            {
                foreach (DataRow company in dsSelCompany.Tables[0].Rows)
                {
                    // Both bounds are cut to midnight and BETWEEN includes both ends; the query
                    // runs once per report-unit pair, as in the permission batch.
                    if (DBHelper.Exists("SELECT 1 FROM T_RptLock WHERE FRegCompanyID = @p0 AND FRepID = @p1 AND FDepartID = @p2" +
                        " AND FModule = @p3 AND FLockDate BETWEEN @p4 AND @p5", sFRegCompanyID, Convert.ToInt32(rpt["FRepID"]),
                        Convert.ToInt32(company["FDepartID"]), iModule, timeStart.Date, timeEnd.Date))
                    {
                        sError += string.Format("{0}({1})已锁定；", rpt["FName"], company["FName"]);
                    }
                }
            }
            return sError == "";
        }

        public static bool CheckUserRptSetPermission(string sFRegCompanyID, int iRepID, int iUserID)
        {
            return DBHelper.Exists("SELECT 1 FROM T_RptSetPermission WHERE FRegCompanyID = @p0 AND FRepID = @p1 AND FUserID = @p2",
                sFRegCompanyID, iRepID, iUserID);
        }

        /// <summary>
        /// 报表在该日期是否锁定；公共报表的锁定不分单位
        /// </summary>
        public static bool IsRptLocked(string sFRegCompanyID, bool bIsPublicRep, int iRepID, int iDepartID, int iYear, int iMonth,
            int iDay, int iModule, out string sLockMsg)
        {
            // An impossible date, such as month 13, throws ArgumentOutOfRangeException before any
            // query runs.
            DateTime date = new DateTime(iYear, iMonth, iDay);
            sLockMsg = "";
            // bIsPublicRep is bound as a boolean, so true satisfies the parenthesised test on its
            // own and a lock row for any unit matches.
            if (!DBHelper.Exists("SELECT 1 FROM T_RptLock WHERE FRegCompanyID = @p0 AND FRepID = @p1 AND (@p2 OR FDepartID = @p3)" +
                " AND FLockDate = @p4 AND FModule = @p5", sFRegCompanyID, iRepID, bIsPublicRep, iDepartID, date, iModule))
            {
                return false;
            }
            sLockMsg = string.Format("报表{0}在{1:yyyy-MM-dd}已锁定", iRepID, date);
            return true;
        }

        public static string GetStatementSysParam(string sRegDeptID, string sParamName)
        {
            return Convert.ToString(DBHelper.Scalar("SELECT FValue FROM T_StatementSysParam WHERE FRegDeptID = @p0 AND FParamName = @p1",
                sRegDeptID, sParamName));
        }

        public static bool SetStatementSysParam(string sRegDeptID, string sParamName, string sValue, out string sError)
        {
            return DBHelper.TryExecute(out sError, "INSERT INTO T_StatementSysParam (FRegDeptID, FParamName, FValue) VALUES (@p0, @p1, @p2)" +
                " ON CONFLICT (FRegDeptID, FParamName) DO UPDATE SET FValue = excluded.FValue", sRegDeptID, sParamName, sValue);
        }

        public static bool GetStatementTypeData(out DataSet StatementTypeData, out string sErroMsg)
        {
            // An empty filter makes Select leave out the WHERE clause, so every type is returned.
            return GetStatementTypeData("", out StatementTypeData, out sErroMsg);
        }

        /// <summary>
        /// 报表类型，sFilter为空时取全部，否则原样作为条件
        /// </summary>
        public static bool GetStatementTypeData(string sFilter, out DataSet dsStatementType, out string sError)
        {
            return Select("T_StatementType", sFilter, "FTypeID", out dsStatementType, out sError);
        }

        /// <summary>
        /// 注册单位(T_RegCompany)，sFilter原样作为条件
        /// </summary>
        public static bool GetRegCompanyData(string sFilter, out DataSet dsRegDepment, out string sError)
        {
            return Select("T_RegCompany", sFilter, "FDepartID", out dsRegDepment, out sError);
        }

        private static bool Select(string sTable, string sFilter, string sOrder, out DataSet ds, out string sError)
        {
            sError = "";
            try
            {
                // sFilter is spliced in as SQL text rather than bound as a parameter, so it must
                // be a complete condition written with the table's own column names; null or empty
                // omits the WHERE clause. On failure ds is a DataSet with no tables, so callers
                // must check the return value before reading Tables[0].
                ds = DBHelper.Query("SELECT * FROM " + sTable + (string.IsNullOrEmpty(sFilter) ? "" : " WHERE " + sFilter) + " ORDER BY " + sOrder);
                return true;
            }
            catch (Exception ex)
            {
                ds = new DataSet();
                sError = ex.Message;
                return false;
            }
        }

        public static bool CheckUserPayAcctPermission(string AcctID, int iUserID)
        {
            // The account and query checks pass an empty object ID, so they match only rows whose
            // FObjectID is NULL or empty; only the query check uses a moment supplied by the
            // caller, while the others use the server's current time.
            return CheckUserPayPermission("ACCT", AcctID, iUserID, "", DateTime.Now);
        }

        public static bool CheckUserPayItemPermission(string CurrAcctID, int iUserID, string PayItemID)
        {
            return CheckUserPayPermission("ITEM", CurrAcctID, iUserID, PayItemID, DateTime.Now);
        }

        public static bool CheckUserPayQueryPermission(string CurrAcctID, int iUserID, DateTime VisitDateTime)
        {
            return CheckUserPayPermission("QUERY", CurrAcctID, iUserID, "", VisitDateTime);
        }

        public static bool CheckUserPayDeptPermission(string CurrAcctID, int iUserID, string DeptID)
        {
            return CheckUserPayPermission("DEPT", CurrAcctID, iUserID, DeptID, DateTime.Now);
        }

        /// <summary>
        /// 工资权限：sType为ACCT账套、ITEM工资项目、DEPT部门、QUERY查询期间
        /// </summary>
        private static bool CheckUserPayPermission(string sType, string sAcctID, int iUserID, string sObjectID, DateTime dateTime)
        {
            // coalesce maps a NULL FObjectID to '' so that it can equal the empty ID that the
            // account and query checks send; the date bounds work as in CheckUserFuncPermission.
            return DBHelper.Exists("SELECT 1 FROM T_PayPermission WHERE FType = @p0 AND FAcctID = @p1 AND FUserID = @p2" +
                " AND coalesce(FObjectID, '') = @p3 AND coalesce(FBeginDate, @p4) <= @p4 AND coalesce(FEndDate, @p4) >= @p4",
                sType, sAcctID, iUserID, sObjectID, dateTime);
        }
    }
}

/*
 * An abstract xUnit suite that runs the report client's IConnector calls against whichever
 * connector a derived class returns from Connect, checking each answer against the seeded
 * database. xUnit builds a new instance for every test, so the constructor resets the database,
 * signs admin in and requires IsReady; Dispose then disconnects and requires IsReady to turn
 * false. State that a test changes, such as passwords, parameters and log rows, therefore lasts
 * only for that test. LocalConnectorTests supplies LocalConnector and adds the cases where that
 * connector runs without a session key.
 */
using System;
using System.Data;
using PrileVex.Finance.Common;
using PrileVex.Finance.Interface.Statement;
using PrileVex.Finance.Statement.Connector;
using Xunit;

namespace PrileVex.Finance.Tests
{
    /// <summary>
    /// The report client's calls, run through each connector by the classes that derive from this one.
    /// Each test starts signed in as admin (user 1) on the seeded database.
    /// </summary>
    public abstract class ConnectorTests : IDisposable
    {
        protected readonly IConnector c;
        /// <summary>
        /// The field initializer runs before the constructor body. The constructor passes this
        /// readonly field by ref to Login, which C# allows only inside a constructor. The UserID,
        /// and the AuthKey that WSConnectorTests reads, stay in it for every test.
        /// </summary>
        protected readonly UserLoginInfo admin = TestDb.Login("admin", "secret");

        protected ConnectorTests()
        {
            TestDb.Reset();
            // An empty session ID asks for a new session. SessionRules passes an existing key to
            // join one instead.
            c = Connect("");
            int iErrCode;
            Assert.True(c.Login(ref admin, out iErrCode));
            Assert.Equal(0, iErrCode);
            Assert.Equal(1, admin.UserID);
            Assert.True(c.IsReady());
        }

        /// <summary>
        /// Each derived class decides which connector is under test. The constructor and LoginClerk
        /// call this, and so do tests that need a second connector on the same or a new session.
        /// </summary>
        protected abstract IConnector Connect(string sessionID);

        public void Dispose()
        {
            // Only c is disconnected here, so a test that opens more connectors must close them
            // itself.
            c.Disconnect();
            Assert.False(c.IsReady());
        }

        [Fact]
        public void Menus()
        {
            // The two-argument overload returns all three menus. The four-argument overloads
            // filter by company (an ID, or a code when the last argument is true) and by user.
            Assert.Equal(3, c.GetMenus("Statement", 1).Tables[0].Rows.Count);
            // the audit menu's permission has expired
            DataTable mine = c.GetMenus("1", "Statement", 1, false).Tables[0];
            // Joining FName over the rows checks which menus are left and their order.
            Assert.Equal("Reports,Edit,Tools", string.Join(",", Array.ConvertAll(mine.Select(), r => r["FName"])));
            Assert.Equal(3, c.GetMenus("A01", "Statement", 1, true).Tables[0].Rows.Count);
            // User 2 sees only two of the menus.
            Assert.Equal(2, c.GetMenus("1", "Statement", 2, false).Tables[0].Rows.Count);
        }

        [Fact]
        public void Passwords()
        {
            Assert.Equal(0, c.CheckUserPassword("admin", "secret"));
            // CheckUserPassword answers with a code, not a bool: 0 for a match, 2 for a wrong
            // password, and 1 for an unknown user (see LoginRefusesUnknownUserAndWrongPassword).
            Assert.Equal(2, c.CheckUserPassword("admin", "wrong"));
            Assert.True(c.ChangePassword(1, "changed"));
            Assert.Equal(0, c.CheckUserPassword("admin", "changed"));
            // After the change, the old password gets the wrong-password code.
            Assert.Equal(2, c.CheckUserPassword("admin", "secret"));
        }

        [Fact]
        public void FunctionAndTimePermissions()
        {
            Assert.True(c.CheckUserFuncPermission("1", 10, 1, DateTime.Now));
            Assert.False(c.CheckUserFuncPermission("1", 11, 1, DateTime.Now));
            // Permission 11 is granted when checked at a time a day and a half ago but refused
            // now. The date argument decides the result, not only the rows.
            Assert.True(c.CheckUserFuncPermission("1", 11, 1, DateTime.Now.AddDays(-1.5)));
            // Company "2" has no grant of permission 10 for user 1.
            Assert.False(c.CheckUserFuncPermission("2", 10, 1, DateTime.Now));
            Assert.True(c.CheckUserTimePermission(1));
            Assert.False(c.CheckUserTimePermission(2));
        }

        [Fact]
        public void SystemParametersAndUserValues()
        {
            // A parameter that was never set reads as an empty string, not null.
            Assert.Equal("", c.GetSysParam("Year"));
            Assert.True(c.SetSysParam("Year", "2026", "current year"));
            // Setting an existing name again overwrites it and still returns true, so the read
            // below gets the later value.
            Assert.True(c.SetSysParam("Year", "2027", "current year"));
            Assert.Equal("2027", c.GetSysParam("Year"));

            string sError;
            Assert.True(c.SetUserValue(1, "Theme", "Blue", out sError));
            Assert.Equal("Blue", c.GetUserValue(1, "Theme", out sError));
            // A user with no stored value gets an empty string, and sError also stays empty.
            Assert.Equal("", c.GetUserValue(2, "Theme", out sError));
            Assert.Equal("", sError);
        }

        [Fact]
        public void ReportPermissions()
        {
            Assert.Equal(2, c.CheckUserRptPermission("1", 1, 100, 1, 2026));
            // The same report and company give 2 in one year and 0 in the year before, so report
            // permissions are held per year.
            Assert.Equal(0, c.CheckUserRptPermission("1", 1, 100, 1, 2025));
            DataSet reports = TestDb.Rows("FRepID", 100, "Balance", 101, "Income");
            DataSet companies = TestDb.Rows("FDepartID", 1, "Head");
            string sError;
            Assert.True(c.BatchCheckUserRptPermission("1", 1, reports, companies, 2026, 1, out sError));
            // With iFPermission 2, Balance still passes but Income fails. The whole call fails,
            // and sError names each failing report with its company's name in brackets, followed
            // by a full-width semicolon.
            Assert.False(c.BatchCheckUserRptPermission("1", 1, reports, companies, 2026, 2, out sError));
            Assert.Equal("Income(Head)没有权限；", sError);
            // The permission to set a report format is checked per report: 100 is allowed and 101
            // is not.
            Assert.True(c.CheckUserRptSetPermission("1", 100, 1));
            Assert.False(c.CheckUserRptSetPermission("1", 101, 1));
        }

        [Fact]
        public void ReportLockState()
        {
            string sMsg;
            // Report 100 is locked for department 1 on the checked day, and the message gives that
            // date in year-month-day form.
            Assert.True(c.IsRptLocked("1", false, 100, 1, 2026, 3, 31, 2, out sMsg));
            Assert.Contains("2026-03-31", sMsg);
            Assert.False(c.IsRptLocked("1", false, 100, 2, 2026, 3, 31, 2, out sMsg));
            // For department 2 the same report reads unlocked as a private report but locked when
            // bIsPublicRep is true.
            Assert.True(c.IsRptLocked("1", true, 100, 2, 2026, 3, 31, 2, out sMsg));
            // Locks are held per day: the day before is not locked.
            Assert.False(c.IsRptLocked("1", false, 100, 1, 2026, 3, 30, 2, out sMsg));

            DataSet reports = TestDb.Rows("FRepID", 100, "Balance", 101, "Income");
            DataSet companies = TestDb.Rows("FDepartID", 1, "Head", 2, "Branch");
            string sError;
            // Any locked pair inside the date range makes the batch return false. Only Balance at
            // Head is listed, because it is the one locked pair in that range.
            Assert.False(c.BatchCheckRptLocked("1", reports, companies, new DateTime(2026, 3, 1), new DateTime(2026, 3, 31), 2, out sError));
            Assert.Equal("Balance(Head)已锁定；", sError);
            Assert.True(c.BatchCheckRptLocked("1", reports, companies, new DateTime(2026, 4, 1), new DateTime(2026, 4, 30), 2, out sError));
        }

        [Fact]
        public void StatementParametersAndTypes()
        {
            string sError;
            Assert.True(c.SetStatementSysParam("1", "Unit", "yuan", out sError));
            Assert.Equal("yuan", c.GetStatementSysParam("1", "Unit"));
            // Statement parameters are kept per company, and company "2" has none set.
            Assert.Equal("", c.GetStatementSysParam("2", "Unit"));

            DataSet types;
            Assert.True(c.GetStatementTypeData(out types, out sError));
            Assert.Equal(2, types.Tables[0].Rows.Count);
            // The filter is passed through as text. Here it keeps only the type with FTypeID 2.
            Assert.True(c.GetStatementTypeData("FName = 'Yearly'", out types, out sError));
            Assert.Equal(2, types.Tables[0].Rows[0]["FTypeID"]);
            // A filter naming a column that does not exist returns false with a message instead of
            // throwing.
            Assert.False(c.GetStatementTypeData("NoColumn = 1", out types, out sError));
            Assert.NotEqual("", sError);
        }

        [Fact]
        public void PayPermissions()
        {
            Assert.True(c.CheckUserPayAcctPermission("AC1", 1));
            // Pay permissions are checked per account, and then per item, department and user
            // under an account. The query permission also depends on the visit date.
            Assert.False(c.CheckUserPayAcctPermission("AC2", 1));
            Assert.True(c.CheckUserPayItemPermission("AC1", 1, "I1"));
            Assert.False(c.CheckUserPayItemPermission("AC1", 1, "I2"));
            Assert.True(c.CheckUserPayDeptPermission("AC1", 1, "D1"));
            Assert.False(c.CheckUserPayDeptPermission("AC1", 2, "D1"));
            Assert.True(c.CheckUserPayQueryPermission("AC1", 1, new DateTime(2026, 3, 1)));
            Assert.False(c.CheckUserPayQueryPermission("AC1", 1, new DateTime(2026, 7, 1)));
        }

        [Fact]
        public void RegisteredCompanies()
        {
            DataSet ds;
            string sError;
            // The filter text goes to the call unchanged. On the seeded data only the Head company
            // matches it.
            Assert.True(c.GetRegCompanyData(" isNull(FStopFlag,0)=0 and FLevel=0 ", out ds, out sError));
            Assert.Equal("Head", ds.Tables[0].Rows[0]["FName"]);
            Assert.Equal(1, ds.Tables[0].Rows.Count);
            bool bYS;
            Assert.True(c.CheckUserLoginCount(1, out bYS));
            // The seeded company has no YS module, so bHaveYSModule comes back false while the
            // count check still passes.
            Assert.False(bYS);
        }

        [Fact]
        public void OperationLog()
        {
            string sError;
            int iLogID;
            TSystemLogInfo log = new TSystemLogInfo { FUserID = 1, FSubSysID = 5, FDate = DateTime.Now, FFinished = 1,
                FOperFunc = "open", FOperInfo = "report 100" };
            // AddLog returns 1 for success. Because the database was reset, this first row gets
            // log ID 1, which the query below reads back directly.
            Assert.Equal(1, c.AddLog(log, out sError, out iLogID));
            Assert.Equal(1, iLogID);
            Assert.Equal("report 100", TestDb.Scalar("SELECT FOperInfo FROM T_SystemLog WHERE FLogID = 1"));
        }

        [Fact]
        public void MembersNotImplemented()
        {
            string sError;
            DataSet ds;
            // Assert.Throws checks the exact type, so each of these calls must throw plain
            // System.Exception, not a subclass. RemoteConnectorTests calls the two-argument
            // RemoveAllLocksOfUser, which is a different overload.
            Assert.Throws<Exception>(() => c.RemoveAllLocksOfUser(1));
            Assert.Throws<Exception>(() => c.addUserLogin(1, "", "", "", out sError));
            Assert.Throws<Exception>(() => c.exitUserLogin(1, out sError));
            Assert.Throws<Exception>(() => c.getOnLineUserList(out ds, out sError));
            Assert.Throws<Exception>(() => c.GetRptDataLocks("", "", DateTime.Now, out ds, out sError));
            Assert.Throws<Exception>(() => c.getTopCompanyCode());
            // SpreadAllAuditFormula is the one member here that answers true instead of throwing.
            Assert.True(c.SpreadAllAuditFormula(DateTime.Now, out sError));
        }
    }

    public class LocalConnectorTests : ConnectorTests
    {
        protected override IConnector Connect(string sessionID)
        {
            return new LocalConnector("", sessionID);
        }

        [Fact]
        public void LoginRefusesUnknownUserAndWrongPassword()
        {
            UserLoginInfo info = TestDb.Login("nobody", "secret");
            int iErrCode;
            Assert.False(c.Login(ref info, out iErrCode));
            // An unknown user fails with code 1, and a wrong password fails with code 2 and leaves
            // UserID at 0.
            Assert.Equal(1, iErrCode);
            info = TestDb.Login("admin", "wrong");
            Assert.False(c.Login(ref info, out iErrCode));
            Assert.Equal(2, iErrCode);
            Assert.Equal(0, info.UserID);
            Assert.Equal(1, c.CheckUserPassword("nobody", "secret"));
        }

        [Fact]
        public void NoSessionLocksOrCountsInProcess()
        {
            int iLockUserID;
            int[] shareUserIDs;
            DataSet ds;
            string sError;
            // LocalConnector holds no session key. Lock and count calls succeed or return fixed
            // answers without any back end, unlike RemoteConnectorTests.
            Assert.Equal("", c.AuthKey);
            Assert.True(c.AddLock(LockType.Form, "1", 1, 1));
            Assert.True(c.AddLock(LockType.Form, "1", 1, 2, out iLockUserID, out shareUserIDs));
            // A second lock by another user is still granted, with holder -1, the same value the
            // back end gives when a lock is granted.
            Assert.Equal(-1, iLockUserID);
            Assert.True(c.AddReportDataLock("1", 1, DateTime.Now, 1, 2));
            Assert.Equal("", c.BatchAddRepDataLock(new DataSet(), new DataSet(), DateTime.Now, 1, 1));
            // CountOfUsing gives -1 and the ERP company list fails, where a remote connector
            // returns a count and the list.
            Assert.Equal(-1, c.CountOfUsing(1, "f"));
            Assert.False(c.GetRegCompanyDataForERP(true, "", out ds, out sError));
        }
    }
}

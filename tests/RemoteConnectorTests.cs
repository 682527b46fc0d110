/*
 * Adds to the shared connector suite the calls that need a back end shared by several sessions:
 * record and report-data locks, usage counts and the ERP company list. A second session, signed in
 * as clerk through LoginClerk, contends with admin's session for the same locks.
 * SpringConnectorTests connects through SpringConnector to the back end from Backend.InProcess and
 * also checks session rules. WSConnectorTests goes over HTTP through the broker, using the back
 * end from Backend.Started. Each Connect stores a company licence before it builds the connector.
 */
using System;
using System.Configuration;
using System.Data;
using System.Reflection;
using PrileVex.Finance.Common;
using PrileVex.Finance.Interface.Statement;
using PrileVex.Finance.Server.Common;
using PrileVex.Finance.Statement.Connector;
using PrileVex.Finance.Statement.Connector.WSConnection;
using Xunit;

namespace PrileVex.Finance.Tests
{
    /// <summary>
    /// The calls only a connector to the back end has: record locks, usage counts and the ERP company list.
    /// </summary>
    public abstract class RemoteConnectorTests : ConnectorTests
    {
        protected static void SetLicence(TSeverCommnInfoCtrl ctrl)
        {
            string sError;
            int iUsers;
            // The error text and user count are thrown away and the result is not checked, so a
            // refused licence does not stop Connect.
            ctrl.SetCompanyLicenseInfo("3", "Test Co", "", out sError, out iUsers);
        }

        protected IConnector LoginClerk()
        {
            // The caller owns this second session and must call Disconnect, because Dispose only
            // closes c.
            IConnector clerk = Connect("");
            UserLoginInfo info = TestDb.Login("clerk", "pass");
            int iErrCode;
            Assert.True(clerk.Login(ref info, out iErrCode));
            return clerk;
        }

        [Fact]
        public void LocksAndCountOfUsing()
        {
            IConnector clerk = LoginClerk();
            try
            {
                int iHolder;
                int[] shares;
                Assert.True(c.AddLock(LockType.Form, "5", 1, 1));
                // While admin holds form 5, the clerk's request is refused. The holder ID 1 comes
                // back, and no share list is returned.
                Assert.False(clerk.AddLock(LockType.Form, "5", 1, 2, out iHolder, out shares));
                Assert.Equal(1, iHolder);
                Assert.Null(shares);
                c.RemoveLock(LockType.Form, "5", 1);
                // Once admin has released it, the clerk gets the lock with state 2, and holder -1
                // means nobody blocked the request.
                Assert.True(clerk.AddLock(LockType.Form, "5", 2, 2, out iHolder, out shares));
                Assert.Equal(-1, iHolder);
                Assert.False(c.AddLock(LockType.Form, "5", 1, 1, out iHolder, out shares));
                // Admin's request is now refused, and the clerk's ID comes back in ShareUserIDs.
                Assert.Equal(new[] { 2 }, shares);
                // This clears the clerk's locks in the given module, so admin can take form 5
                // again.
                clerk.RemoveAllLocksOfUser(2, "集团报表");
                Assert.True(c.AddLock(LockType.Form, "5", 1, 1));

                DateTime day = new DateTime(2026, 3, 31);
                Assert.True(c.AddReportDataLock("100", 1, day, 1, 1));
                Assert.False(clerk.AddReportDataLock("100", 1, day, 1, 2, out iHolder, out shares));
                Assert.Equal(1, iHolder);
                DataSet reports = TestDb.Rows("FRepID", 100, "Balance", 101, "Income");
                // The batch returns the names of the reports it could not lock. Balance is the one
                // admin holds.
                Assert.Equal("Balance", clerk.BatchAddRepDataLock(reports, TestDb.Rows("FDepartID", 1, "Head"), day, 1, 2));
                c.removeReportDataLock("100", 1, day, 1);
                Assert.True(clerk.AddReportDataLock("100", 1, day, 1, 2, out iHolder, out shares));

                // A new name for each run keeps counts from other tests out of this trace.
                string name = Guid.NewGuid().ToString();
                Assert.Equal(1, c.CountOfUsing(1, name));
                Assert.Equal(2, clerk.CountOfUsing(1, name));
                // Flag 1 from each session raises the count to 1 and then 2, and flag 2 from admin
                // then gives 1.
                Assert.Equal(1, c.CountOfUsing(2, name));
            }
            finally
            {
                clerk.Disconnect();
            }
        }

        [Fact]
        public void RegisteredCompaniesForERP()
        {
            DataSet ds;
            string sError;
            Assert.True(c.GetRegCompanyDataForERP(true, "FLevel = 1", out ds, out sError));
            Assert.Equal("Branch", ds.Tables[0].Rows[0]["FName"]);
            // no company holds a licence behind the refusing verifier
            Assert.True(c.GetRegCompanyDataForERP(false, "", out ds, out sError));
            // When bForERP is false with no filter, the list comes back empty but the call still
            // succeeds.
            Assert.Empty(ds.Tables[0].Rows);
        }
    }

    public class SpringConnectorTests : RemoteConnectorTests
    {
        protected override IConnector Connect(string sessionID)
        {
            // The licence is stored on the in-process back end before every connector is built,
            // including the extra ones a test opens.
            SetLicence(Backend.InProcess());
            return new SpringConnector("", sessionID);
        }

        private static ISpringConnector Service()
        {
            // A raw service proxy, found by the setting name, lets the tests check a key with
            // KeepConnection without going through a connector.
            return YGApp.Context.YGAppContext.GetObject(Backend.SpringSetting) as ISpringConnector;
        }

        [Fact]
        public void SessionRules()
        {
            string first = c.AuthKey;
            Assert.True(Service().KeepConnection(ref first));

            // another module of the same session
            IConnector general = Connect(first);
            UserLoginInfo info = TestDb.Login("", "", SubSysModule.General);
            int iErrCode;
            Assert.True(general.Login(ref info, out iErrCode));
            Assert.Equal(first, general.AuthKey);
            Assert.Equal(1, info.UserID);
            general.Disconnect();
            // Disconnecting that module leaves the main session alive.
            Assert.True(Service().KeepConnection(ref first));

            // signing in again from the same workstation replaces the session; another workstation is refused
            IConnector again = Connect("");
            UserLoginInfo relogin = TestDb.Login("admin", "secret");
            Assert.True(again.Login(ref relogin, out iErrCode));
            // Signing in again from the same workstation issues a new key, and the old key is no
            // longer kept alive.
            Assert.NotEqual(first, again.AuthKey);
            Assert.False(Service().KeepConnection(ref first));
            UserLoginInfo elsewhere = TestDb.Login("admin", "secret");
            elsewhere.ComputerName = "elsewhere";
            // Login throws a plain Exception with this message when the user is signed in on
            // another workstation.
            Exception refused = Assert.Throws<Exception>(() => Connect("").Login(ref elsewhere, out iErrCode));
            Assert.Equal("用户已在其它工作站上登录！", refused.Message);

            string second = again.AuthKey;
            again.Disconnect();
            // Disconnect ends the session, so its key is refused afterwards.
            Assert.False(Service().KeepConnection(ref second));
        }

        [Fact]
        public void InitYGContextGivesTheCompanyCode()
        {
            Assert.Equal("B02", ((SpringConnector)c).InitYGContext(1, 2));
            // A second argument with no matching company gives an empty string.
            Assert.Equal("", ((SpringConnector)c).InitYGContext(1, 9));
        }

        [Fact]
        public void FailedLoginsAreCountedUntilLocked()
        {
            IConnector other = Connect("");
            UserLoginInfo info = TestDb.Login("clerk", "wrong");
            int iErrCode;
            for (int i = 0; i < 4; i++)
            {
                Assert.False(other.Login(ref info, out iErrCode));
                Assert.Equal(2, iErrCode);
            }
            // Four wrong passwords, each failing with code 2, leave a user-lock entry in the
            // system log.
            Assert.Equal("用户锁定", TestDb.Scalar("SELECT FOperFunc FROM T_SystemLog"));
        }
    }

    public class WSConnectorTests : RemoteConnectorTests
    {
        private const string Url = "http://localhost:8086/WSBroker54/";

        protected override IConnector Connect(string sessionID)
        {
            // The broker's own back end is used here, and the licence is stored on it before each
            // connect.
            SetLicence(Backend.Started());
            // Under Mono the first web service proxy lets System.Web replace this process's configuration
            // system; the other tests still read this process's own settings.
            FieldInfo system = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static);
            // The lookup depends on a private static field of ConfigurationManager. The value must
            // be put back right after WSConnector is built, or the other tests read System.Web's
            // configuration.
            object saved = system.GetValue(null);
            WSConnector connector = new WSConnector(Url, sessionID);
            system.SetValue(null, saved);
            return connector;
        }

        [Fact]
        public void KeyHandedBackAndKeptAlive()
        {
            string key = c.AuthKey;
            // The key the connector holds is the one Login wrote back into admin, and it is 36
            // characters long.
            Assert.Equal(admin.AuthKey, key);
            Assert.Equal(36, key.Length);
            ConnectionService service = new ConnectionService { Url = Url + "ConnectionService.asmx" };
            // A proxy made straight from the broker's .asmx keeps the key alive until Logout
            // removes the session.
            Assert.True(service.KeepConnection(ref key));
            c.Logout();
            Assert.False(service.KeepConnection(ref key));
        }
    }
}

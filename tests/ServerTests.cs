/*
 * Drives the server's session, licence, lock and counter calls against a freshly seeded database,
 * one test method per area. xUnit builds a new ServerTests for each test. The constructor reseeds
 * the tables, sets licence type 3 and keeps the latest user list the controller raises in
 * lastUserList, and Dispose afterwards drops users 201 and 202. Sign-ins are seen through the
 * OnlineUserManager singleton as well as through the controller, so that cleanup is what keeps one
 * test's sessions out of the next. User and AddUser build a login for a numbered user and register
 * it, returning the session ID.
 */
using System;
using System.Data;
using System.Reflection;
using System.Threading;
using PrileVex.Finance.Common;
using PrileVex.Finance.Server.Common;
using Xunit;

namespace PrileVex.Finance.Tests
{
    /// <summary>
    /// The server's calls through TSeverCommnInfoCtrl, as the back end program serves it.
    /// </summary>
    public class ServerTests : IDisposable
    {
        private readonly TSeverCommnInfoCtrl ctrl = new TSeverCommnInfoCtrl();
        /// <summary>
        /// Latest DataSet passed to OnUserListUpdated, null until the controller first raises it;
        /// tests filter its first table on FUSERID to see whether a user is listed.
        /// </summary>
        private DataSet lastUserList;

        public ServerTests()
        {
            // Runs before anything else so each test sees the same seeded rows and an empty
            // T_SystemLog.
            TestDb.Reset();
            string sError;
            int iUsers;
            // Type 3 is the licence the sign-in tests rely on. The result and outputs are not
            // checked here, and the connection-limit and licence tests switch to other types
            // later.
            ctrl.SetCompanyLicenseInfo("3", "Test Co", "", out sError, out iUsers);
            // Subscribed after the licence call, so lastUserList only ever holds lists raised by
            // the test's own calls.
            ctrl.OnUserListUpdated += delegate (DataSet ds) { lastUserList = ds; };
        }

        public void Dispose()
        {
            // Runs after every test, passing or not; the second argument is the application name
            // TestDb.Login gives every user.
            ctrl.removeUser(201, "集团报表");
            ctrl.removeUser(202, "集团报表");
        }

        /// <summary>
        /// Starts from TestDb.Login with the name "user" plus the ID, then overrides the ID and
        /// workstation; a different computer name is how SignInRegistry makes a second workstation.
        /// </summary>
        private static UserLoginInfo User(int id, string computer = "test")
        {
            UserLoginInfo user = TestDb.Login("user" + id, "");
            user.UserID = id;
            user.ComputerName = computer;
            return user;
        }

        /// <summary>
        /// An empty sessionID asks for a new session, and passing an existing one signs that
        /// workstation in again; the controller writes the ID it issued back through the ref
        /// argument, which is returned.
        /// </summary>
        private string AddUser(UserLoginInfo user, string sessionID = "")
        {
            ctrl.AddUser(user, ref sessionID);
            return sessionID;
        }

        [Fact]
        public void SignInRegistry()
        {
            string first = AddUser(User(201));
            UserLoginInfo info;
            Assert.True(ctrl.GetUserLoginInfoBySessionID(first, out info));
            Assert.Equal("user201", info.UserName);
            Assert.True(ctrl.ExistUser(first));
            Assert.True(ctrl.UpdateLastAccessTime(first));
            // Exactly one row for user 201 in the list raised by the sign-in.
            Assert.Single(lastUserList.Tables[0].Select("FUSERID=201"));

            // the same workstation signs in again: the old session is replaced
            string second = AddUser(User(201), first);
            // Signing in with the old ID yields a fresh ID and forgets the old one, while the list
            // still shows user 201 only once.
            Assert.NotEqual(first, second);
            Assert.False(ctrl.ExistUser(first));
            Assert.True(ctrl.ExistUser(ref second));
            Assert.Single(lastUserList.Tables[0].Select("FUSERID=201"));

            // The same user from a different computer name is refused with an exception rather
            // than a false result, and the message is matched exactly.
            Exception other = Assert.Throws<Exception>(() => AddUser(User(201, "elsewhere")));
            Assert.Equal("用户已在其它工作站上登录！", other.Message);

            // Removal by session key also raises a new list without user 201.
            ctrl.removeUserByAuthKey(second);
            Assert.False(ctrl.ExistUser(second));
            Assert.Empty(lastUserList.Tables[0].Select("FUSERID=201"));

            // Removal by user ID and application name ends the session the same way.
            string third = AddUser(User(202));
            ctrl.removeUser(202, "集团报表");
            Assert.False(ctrl.ExistUser(third));

            // leaving the last module ends the session and frees its locks
            string fourth = AddUser(User(202));
            // Lock 6 held by user 202 is the evidence here: once the finance module is exited
            // through the singleton, user 201 can take the lock 202 held, and the RemoveLock after
            // it gives it back.
            Assert.True(ctrl.AddLock(LockType.Form, "6", 1, 202));
            OnlineUserManager.GetInstance().ExitBusinessModule(fourth, SubSysModule.Finance);
            Assert.False(ctrl.ExistUser(fourth));
            Assert.True(ctrl.AddLock(LockType.Form, "6", 1, 201));
            ctrl.RemoveLock(LockType.Form, "6", 201);
        }

        [Fact]
        public void ConnectionLimitRefusesSignIn()
        {
            string sError;
            int iUsers;
            // Type 1 with this serial is refused, which makes the next sign-in hit the connection
            // limit, while the constructor's type 3 lets the same sign-in through.
            Assert.False(ctrl.SetCompanyLicenseInfo("1", "Test Co", "SN", out sError, out iUsers));
            Exception full = Assert.Throws<Exception>(() => AddUser(User(201)));
            Assert.Equal("已达到最大的连接数！", full.Message);
        }

        [Fact]
        public void IdleSessionsAreSwept()
        {
            string session = AddUser(User(201));
            Assert.True(ctrl.AddLock(LockType.Form, "9", 1, 201));
            OnlineUserManager users = OnlineUserManager.GetInstance();
            // The idle limit and sweep timer are private, so the test reaches them by reflection:
            // OvertimeOut is static, while timer belongs to the singleton instance.
            FieldInfo limit = typeof(OnlineUserManager).GetField("OvertimeOut", BindingFlags.NonPublic | BindingFlags.Static);
            System.Timers.Timer timer = (System.Timers.Timer)typeof(OnlineUserManager)
                .GetField("timer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(users);
            // An idle limit of zero makes any session overdue, and a 50 ms interval makes the
            // sweep run almost at once.
            limit.SetValue(null, 0);
            timer.Interval = 50;
            try
            {
                // Polls at most 100 times at 50 ms, about five seconds, and stops as soon as user
                // 201 is gone; if the sweep never runs, the asserts below fail.
                for (int i = 0; i < 100 && users.ExistsUser(201); i++)
                {
                    Thread.Sleep(50);
                }
            }
            finally
            {
                // Sets a 900000 ms interval and a limit of 30 even when polling throws, so the
                // singleton does not go on sweeping every session in later tests.
                timer.Interval = 15 * 60 * 1000;
                limit.SetValue(null, 30);
            }
            // The sweep must end the session, raise a list without 201 and free lock 9, which user
            // 202 can then take.
            Assert.False(ctrl.ExistUser(session));
            Assert.Empty(lastUserList.Tables[0].Select("FUSERID=201"));
            Assert.True(ctrl.AddLock(LockType.Form, "9", 1, 202));
            ctrl.RemoveLock(LockType.Form, "9", 202);
        }

        [Fact]
        public void FourthFailedLoginLocksAndIsLogged()
        {
            // Three failures for user 1, the seeded admin, leave the log empty.
            for (int i = 0; i < 3; i++)
            {
                ctrl.AddFailLoginUser(1, "admin", "127.0.0.1", "test", "集团报表");
            }
            // count(*) comes back from PostgreSQL as a bigint, hence the long 0L.
            Assert.Equal(0L, TestDb.Scalar("SELECT count(*) FROM T_SystemLog"));
            // The fourth failure writes one row; PostgreSQL's || joins user ID, subsystem 5,
            // operation text and workstation into one string to compare.
            ctrl.AddFailLoginUser(1, "admin", "127.0.0.1", "test", "集团报表");
            Assert.Equal("1|5|用户锁定|test", TestDb.Scalar("SELECT FUserID || '|' || FSubSysID || '|' || FOperFunc || '|' || FWorkStationName FROM T_SystemLog"));
            // the count starts again after a lock
            ctrl.AddFailLoginUser(1, "admin", "127.0.0.1", "test", "集团报表");
            // A fifth failure is only the first of a new count, so no second row appears.
            Assert.Equal(1L, TestDb.Scalar("SELECT count(*) FROM T_SystemLog"));
        }

        [Fact]
        public void LicenceTypesBehindTheRefusingVerifier()
        {
            string sError, sCoName, sType;
            int iUsers;
            LicenseVersion lv;
            bool bYS;

            // Type 1 with serial SN is refused with a non-empty error, and the controller then
            // reports version 0, a fixed trial company name and type "1" instead of the name
            // passed in.
            Assert.False(ctrl.SetCompanyLicenseInfo("1", "Test Co", "SN", out sError, out iUsers));
            Assert.NotEqual("", sError);
            ctrl.GetLicenseInfo(SubSysModule.Finance, out sCoName, out lv, out bYS, out sType);
            Assert.Equal((LicenseVersion)0, lv);
            Assert.Equal("演示版试用单位", sCoName);
            Assert.Equal("1", sType);

            // type 2 reads the registered companies; none passes the verifier
            Assert.False(ctrl.SetCompanyLicenseInfo("2", "Test Co", "SN", out sError, out iUsers));
            Assert.Equal("", ctrl.GetHasLienceRegCompanyID());

            // Type 3 is accepted with a serial and gives 10000 users, the Finance version, the
            // given company name and no YS module.
            Assert.True(ctrl.SetCompanyLicenseInfo("3", "Test Co", "SN", out sError, out iUsers));
            Assert.Equal(10000, iUsers);
            ctrl.GetLicenseInfo(SubSysModule.Finance, out sCoName, out lv, out bYS, out sType);
            Assert.Equal(LicenseVersion.Finance, lv);
            Assert.Equal("Test Co", sCoName);
            Assert.False(ctrl.CheckIsHaveYSModule());
        }

        [Fact]
        public void RegisteredCompanies()
        {
            string session = AddUser(User(201));
            bool bYS;
            // outside licence type 2 a sign-in is not limited by company
            Assert.True(ctrl.CheckUserLoginCount(session, 1, out bYS));

            string sError;
            int iUsers;
            // Under type 2 the company list matters. Even after adding company 1 and then the list
            // "1,2,x", no company is licensed, so the same session is refused, as is an unknown
            // session.
            ctrl.SetCompanyLicenseInfo("2", "Test Co", "SN", out sError, out iUsers);
            ctrl.AddRegCompany("1", "Head", "SN1");
            ctrl.AddRegCompanys("1,2,x");
            Assert.Equal("", ctrl.GetHasLienceRegCompanyID());
            Assert.False(ctrl.CheckUserLoginCount(session, 1, out bYS));
            Assert.False(ctrl.CheckUserLoginCount("no such session", 1, out bYS));
            // Removing company 1 leaves the licensed list empty, as before.
            ctrl.RemoveRegCompany("1");
            Assert.Equal("", ctrl.GetHasLienceRegCompanyID());
        }

        [Fact]
        public void RecordLocks()
        {
            // Traces the two lock modes on form 7: user 201 can take mode 1 twice, while 202 is
            // refused both modes.
            Assert.True(ctrl.AddLock(LockType.Form, "7", 1, 201));
            Assert.True(ctrl.AddLock(LockType.Form, "7", 1, 201));
            Assert.False(ctrl.AddLock(LockType.Form, "7", 1, 202));
            Assert.False(ctrl.AddLock(LockType.Form, "7", 2, 202));
            // 202 releasing a lock it does not hold leaves 201's lock in place, so 202 is still
            // refused.
            ctrl.RemoveLock(LockType.Form, "7", 202);
            Assert.False(ctrl.AddLock(LockType.Form, "7", 2, 202));
            ctrl.RemoveLock(LockType.Form, "7", 201);
            // Once 201 releases, mode 2 is shared and both users hold it, but mode 1 is refused to
            // 201 while 202 holds mode 2.
            Assert.True(ctrl.AddLock(LockType.Form, "7", 2, 202));
            Assert.True(ctrl.AddLock(LockType.Form, "7", 2, 201));
            Assert.False(ctrl.AddLock(LockType.Form, "7", 1, 201));
            // Both overloads clear every lock of the user, with or without an application name,
            // after which mode 1 is free again.
            ctrl.RemoveAllLocksOfUser(201);
            ctrl.RemoveAllLocksOfUser(202, "集团报表");
            Assert.True(ctrl.AddLock(LockType.Form, "7", 1, 201));
            ctrl.RemoveLock(LockType.Form, "7", 201);
        }

        [Fact]
        public void ReportDataLocks()
        {
            DateTime day = new DateTime(2026, 3, 31);
            // the whole report format
            Assert.True(ctrl.AddReportDataLock("8", -11, day, 1, 201));
            Assert.False(ctrl.AddReportDataLock("8", 1, day, 2, 202));
            Assert.Single(ctrl.LockInfoForSearch.Select("FUSERID=201 and FTimeAttr=1"));
            ctrl.removeReportDataLock("8", -11, day, 201);
            Assert.Empty(ctrl.LockInfoForSearch.Select("FUSERID=201"));

            // one company's view: exclusive per report and company
            Assert.True(ctrl.AddReportDataLock("8", 1, day, 2, 201));
            // With fourth argument 2, a second user on the same report and company is refused and
            // another company is free; the row is FTimeAttr 2 with FDEPARTID set to the company.
            Assert.False(ctrl.AddReportDataLock("8", 1, day, 2, 202));
            Assert.True(ctrl.AddReportDataLock("8", 2, day, 2, 202));
            Assert.Single(ctrl.LockInfoForSearch.Select("FUSERID=201 and FTimeAttr=2 and FDEPARTID=1"));
            // Company views are released with DateTime.MinValue in place of the date.
            ctrl.removeReportDataLock("8", 1, DateTime.MinValue, 201);
            ctrl.removeReportDataLock("8", 2, DateTime.MinValue, 202);

            // one period's data: exclusive per date; a refused batch leaves none of its locks behind
            Assert.True(ctrl.AddReportDataLock("8", 1, day, 1, 201));
            // Company 1 with fourth argument 1 locks a period. The same date is refused to 202,
            // the next day is free, and the lock is listed as FTimeAttr 3, not 1.
            Assert.False(ctrl.AddReportDataLock("8", 1, day, 1, 202));
            Assert.True(ctrl.AddReportDataLock("8", 1, day.AddDays(1), 1, 202));
            Assert.Single(ctrl.LockInfoForSearch.Select("FUSERID=202 and FTimeAttr=3"));
            ctrl.removeReportDataLock("8", 1, day.AddDays(1), 202);
            // RemoveAllLocksOfUser also drops report data locks, leaving nothing listed for 201.
            ctrl.RemoveAllLocksOfUser(201);
            Assert.Empty(ctrl.LockInfoForSearch.Select("FUSERID=201"));
            // The view lock on key "8|1" is free to user 203 once 201's and 202's locks are gone,
            // and it is removed again so later tests find nothing.
            Assert.True(ctrl.AddLock(LockType.View, "8|1", 1, 203));
            ctrl.RemoveAllLocksOfUser(203);
        }

        [Fact]
        public void CountOfUsing()
        {
            // A fresh GUID name gives a counter no earlier test touched.
            string name = Guid.NewGuid().ToString();
            // Mode 0 reads the count, mode 1 adds one and mode 2 takes one away: 0, 1, 2, 1, 0,
            // and a further decrement stays at 0 rather than going negative.
            Assert.Equal(0, ctrl.CountOfUsing(0, name));
            Assert.Equal(1, ctrl.CountOfUsing(1, name));
            Assert.Equal(2, ctrl.CountOfUsing(1, name));
            Assert.Equal(1, ctrl.CountOfUsing(2, name));
            Assert.Equal(0, ctrl.CountOfUsing(2, name));
            Assert.Equal(0, ctrl.CountOfUsing(2, name));
        }
    }
}

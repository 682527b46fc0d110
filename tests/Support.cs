/*
 * Shared test fixtures. TestDb reseeds and queries the PostgreSQL database named in the config and
 * builds DataSets and login records. Backend brings up the server either inside this process or as
 * separate processes. Test parallelization is switched off for the assembly because every test
 * shares that database and its truncating reset. Backend caches each controller in a static field,
 * so each kind is started at most once per process; Started relies on InProcess registering the
 * outgoing TCP channel before it asks for a remote proxy.
 */
using System;
using System.Configuration;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Npgsql;
using PrileVex.Finance.Common;
using PrileVex.Finance.Server.Common;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrileVex.Finance.Tests
{
    /// <summary>
    /// The test database: made as the README says, emptied and seeded before each test.
    /// </summary>
    internal static class TestDb
    {
        /// <summary>
        /// TRUNCATE with RESTART IDENTITY empties every table the tests touch and restarts their
        /// identity values at 1 on each reset. The inserts then seed users, companies, permissions,
        /// menus, a report lock and pay permissions with fixed IDs.
        /// </summary>
        private const string Seed = @"
TRUNCATE T_User, T_UserValue, T_SysParam, T_RegCompany, T_FuncPermission, T_Menu, T_RptPermission, T_RptSetPermission,
  T_RptLock, T_StatementSysParam, T_StatementType, T_PayPermission, T_SystemLog RESTART IDENTITY;
INSERT INTO T_User (FUserName, FPassword, FUrl, FEndDate) VALUES ('admin', md5('secret'), 'home', NULL),
  ('clerk', md5('pass'), NULL, now() - interval '1 day');
INSERT INTO T_RegCompany (FDWDM, FName, FAccreditCode, FStopFlag, FLevel) VALUES ('A01', 'Head', 'SN1', 0, 0), ('B02', 'Branch', 'SN2', 1, 1);
INSERT INTO T_FuncPermission VALUES ('1', 1, 10, NULL, NULL), ('1', 1, 11, now() - interval '2 day', now() - interval '1 day');
INSERT INTO T_Menu VALUES (1, 0, 'Statement', 1, 'Reports', NULL), (2, 1, 'Statement', 1, 'Edit', 10), (3, 1, 'Statement', 1, 'Audit', 11),
  (4, 0, 'Statement', 2, 'Tools', NULL);
INSERT INTO T_RptPermission VALUES ('1', 1, 100, 1, 2026, 2), ('1', 1, 101, 1, 2026, 1);
INSERT INTO T_RptSetPermission VALUES ('1', 1, 100);
INSERT INTO T_RptLock VALUES ('1', 100, 1, '2026-03-31', 2);
INSERT INTO T_StatementType (FName) VALUES ('Monthly'), ('Yearly');
INSERT INTO T_PayPermission VALUES ('AC1', 1, 'ACCT', NULL, NULL, NULL), ('AC1', 1, 'ITEM', 'I1', NULL, NULL),
  ('AC1', 1, 'DEPT', 'D1', NULL, NULL), ('AC1', 1, 'QUERY', NULL, '2026-01-01', '2026-06-30');";

        public static void Reset()
        {
            // The whole multi-statement seed goes through one ExecuteScalar call, and its return
            // value is ignored.
            Scalar(Seed);
        }

        /// <summary>
        /// Opens a new connection for each call and closes it on return. It returns the first
        /// column of the first row, or null when the statements return no rows.
        /// </summary>
        public static object Scalar(string sql)
        {
            using (NpgsqlConnection conn = new NpgsqlConnection(ConfigurationManager.ConnectionStrings["PrileVexFinance"].ConnectionString))
            {
                conn.Open();
                return new NpgsqlCommand(sql, conn).ExecuteScalar();
            }
        }

        /// <summary>
        /// One table of rows with an ID column and a FName column.
        /// </summary>
        public static DataSet Rows(string idColumn, params object[] idsAndNames)
        {
            // Values are taken in pairs, so Rows("FID", 1, "A", 2, "B") makes two rows. Each first
            // value must convert to int, and the count must be even or the loop runs past the
            // array.
            DataTable dt = new DataTable();
            dt.Columns.Add(idColumn, typeof(int));
            dt.Columns.Add("FName", typeof(string));
            for (int i = 0; i < idsAndNames.Length; i += 2)
            {
                dt.Rows.Add(idsAndNames[i], idsAndNames[i + 1]);
            }
            DataSet ds = new DataSet();
            ds.Tables.Add(dt);
            return ds;
        }

        /// <summary>
        /// Every login carries the same IP, workstation and application name, the name the server
        /// tests pass to removeUser.
        /// </summary>
        public static UserLoginInfo Login(string name, string password, SubSysModule module = SubSysModule.Finance)
        {
            return new UserLoginInfo { UserName = name, Password = password, AppName = "集团报表", ComputerIP = "127.0.0.1",
                ComputerName = "test", module = module };
        }
    }

    /// <summary>
    /// The back end: its classes served in this process (for SpringConnector), or the
    /// back end program and the web service stand-in started as the README says (for WSConnector).
    /// </summary>
    internal static class Backend
    {
        /// <summary>
        /// App settings key whose value is a URI; only its port is used.
        /// </summary>
        public const string SpringSetting = "PrileVex_Finance_Interface_Statement_ISpringConnector";
        /// <summary>
        /// Cached controllers: one served in this process and one remote proxy to the started
        /// server.
        /// </summary>
        private static TSeverCommnInfoCtrl inProcess;
        private static TSeverCommnInfoCtrl started;

        public static TSeverCommnInfoCtrl InProcess()
        {
            if (inProcess == null)
            {
                // served on the port the test settings name for SpringConnector
                int port = new Uri(ConfigurationManager.AppSettings[SpringSetting]).Port;
                // The first call serves the controller on that port and keeps the returned object
                // for every later call.
                inProcess = PrileVex.Finance.Server.Program.Serve(port, "TSeverCommnInfoCtrl", "ISpringConnector");
            }
            return inProcess;
        }

        public static TSeverCommnInfoCtrl Started()
        {
            if (started == null)
            {
                InProcess(); // registers the TCP channel this process calls out on
                // Repository root, four directories above the test output directory; both
                // executables are found from it.
                string root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
                Start(Path.Combine(root, "PrileVex.Finance.Server/bin/Debug/net48/PrileVex.Finance.Server.exe"), 8085);
                Start(Path.Combine(root, "stubs/WSBroker54/bin/WSBroker54.exe"), 8086);
                // A remoting proxy to the controller the server process exposes on port 8085, so
                // calls on it cross TCP rather than running here.
                started = (TSeverCommnInfoCtrl)Activator.GetObject(typeof(TSeverCommnInfoCtrl), "tcp://localhost:8085/TSeverCommnInfoCtrl");
            }
            return started;
        }

        private static void Start(string exe, int port)
        {
            // Runs the executable under mono from its own directory.
            Process process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(exe) });
            // Kills the process when this application domain unloads, so started servers do not
            // outlive the test run.
            AppDomain.CurrentDomain.DomainUnload += delegate { process.Kill(); };
            // Makes up to 100 tries at 200 ms apart, about 20 seconds, for the port to accept a
            // connection; the first success means the process is listening.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    new TcpClient("localhost", port).Close();
                    return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(200);
                }
            }
            // Reached only if no connection succeeded in that time.
            throw new Exception(exe + " did not start listening on " + port);
        }
    }
}

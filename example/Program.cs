/*
 * Command-line sample that picks a connector from the first argument and logs in with the given
 * user and password. It then runs a menu query, a parameter read and a permission check, and takes
 * and frees a report lock before disconnecting. It returns 2 for wrong usage, 1 if login is
 * refused or any call throws, and 0 when every step finishes.
 */
using System;
using System.Data;
using PrileVex.Finance.Common;
using PrileVex.Finance.Interface.Statement;
using PrileVex.Finance.Statement.Connector;

namespace PrileVex.Finance.Statement.Connector.Example
{
    /// <summary>
    /// How a report client uses a connector: ConnectorExample local|ws|spring address user password
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.WriteLine("usage: ConnectorExample local|ws|spring address user password");
                return 2;
            }
            try
            {
                // Any first argument other than ws or spring, a misspelling included, yields a
                // LocalConnector. The cast gives the inner conditional the type IConnector, so
                // both branches of the outer conditional convert to it.
                IConnector connector = args[0] == "ws" ? new WSConnector(args[1], "")
                    : args[0] == "spring" ? (IConnector)new SpringConnector(args[1], "") : new LocalConnector(args[1], "");
                UserLoginInfo info = new UserLoginInfo { UserName = args[2], Password = args[3], AppName = "集团报表",
                    ComputerIP = "127.0.0.1", ComputerName = Environment.MachineName, module = SubSysModule.Finance };
                int iErrCode;
                if (!connector.Login(ref info, out iErrCode))
                {
                    Console.WriteLine("login refused, error code {0}", iErrCode);
                    return 1;
                }
                Console.WriteLine("logged in as {0} (user {1})", info.UserName, info.UserID);
                // Tables[0] is read without a check, so a null result or one with no tables throws
                // and ends in the catch below.
                foreach (DataRow menu in connector.GetMenus("1", "Statement", info.UserID, false).Tables[0].Rows)
                {
                    Console.WriteLine("menu: {0}", menu["FName"]);
                }
                Console.WriteLine("system parameter Year: {0}", connector.GetSysParam("Year"));
                Console.WriteLine("permission on report 100: {0}", connector.CheckUserRptPermission("1", info.UserID, 100, 1, DateTime.Today.Year));
                Console.WriteLine("report lock taken: {0}", connector.AddReportDataLock("100", 1, DateTime.Today, 1, info.UserID));
                // The lock is released whatever AddReportDataLock returned.
                connector.removeReportDataLock("100", 1, DateTime.Today, info.UserID);
                Console.WriteLine("report lock freed");
                // Disconnect is reached only when every earlier call succeeded; an exception jumps
                // straight to the catch.
                connector.Disconnect();
                Console.WriteLine("disconnected");
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine("error: {0}", ex.Message);
                return 1;
            }
        }
    }
}

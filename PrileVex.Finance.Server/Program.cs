/*
 * Starts the remoting server. Main reads the port and two object URIs from appSettings, Serve
 * registers one TCP channel and publishes a single TSeverCommnInfoCtrl together with a
 * SpringConnectorService that wraps that same instance, and the main thread then sleeps forever
 * while remoting threads serve the calls. Each time the controller raises its user-list event, the
 * list is printed to the console.
 */
using System;
using System.Configuration;
using System.Data;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Threading;
using PrileVex.Finance.Server.Common;

namespace PrileVex.Finance.Server
{
    /// <summary>
    /// 后台程序：在TCP远程通道上提供TSeverCommnInfoCtrl和ISpringConnector服务，端口及名称取自配置
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            // int.Parse throws if Port is missing or is not a number, before any channel is
            // opened.
            int port = int.Parse(ConfigurationManager.AppSettings["Port"]);
            string sCommonInfoName = ConfigurationManager.AppSettings["ServerCommonInfoName"];
            string sSpringName = ConfigurationManager.AppSettings["SpringConnectorName"];
            Serve(port, sCommonInfoName, sSpringName);
            Console.WriteLine("Listening on tcp://localhost:{0}/{1} and tcp://localhost:{0}/{2}", port, sCommonInfoName, sSpringName);
            // The process stays alive only through this sleep; returning from Main would end the
            // server.
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// 注册通道并发布两个服务对象，返回发布的TSeverCommnInfoCtrl
        /// </summary>
        public static TSeverCommnInfoCtrl Serve(int port, string sCommonInfoName, string sSpringName)
        {
            // false turns off channel security for this registration.
            ChannelServices.RegisterChannel(new TcpChannel(port), false);
            TSeverCommnInfoCtrl ctrl = new TSeverCommnInfoCtrl();
            ctrl.OnUserListUpdated += new UserListUpdated(PrintUserList);
            RemotingServices.Marshal(ctrl, sCommonInfoName);
            // Passing ctrl lets the connector endpoint share its sessions and locks.
            RemotingServices.Marshal(new SpringConnectorService(ctrl), sSpringName);
            return ctrl;
        }

        /// <summary>
        /// 在控制台显示在线用户列表：每个用户一行，无人在线时另说明
        /// </summary>
        private static void PrintUserList(DataSet dsUser)
        {
            Console.WriteLine("Online users: {0}", dsUser.Tables[0].Rows.Count == 0 ? "none" : dsUser.Tables[0].Rows.Count.ToString());
            foreach (DataRow dr in dsUser.Tables[0].Rows)
            {
                Console.WriteLine("  {0} {1} {2} {3} {4} {5}", dr["FUSERID"], dr["FUSERNAME"], dr["FMODULE"], dr["FIPADDRESS"], dr["FLOGINTIME"], dr["FLOGINCOMPANY"]);
            }
        }
    }
}

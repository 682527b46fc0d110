/*
 * The client fills in the name, password, module and machine details; after a successful login,
 * SpringConnectorService.Login fills in UserID and UserName and puts the session in AuthKey.
 */
using System;

namespace PrileVex.Finance.Common
{
    /// <summary>
    /// 登录用户信息；在远程调用及Web服务中按值传递
    /// </summary>
    [Serializable]
    public class UserLoginInfo
    {
        public int UserID;
        public string UserName;
        /// <summary>
        /// 登录时输入的密码，只用于登录校验
        /// </summary>
        public string Password;
        public string AppName;
        public string ComputerIP;
        public string ComputerName;
        public SubSysModule module;
        /// <summary>
        /// 会话标识，登录成功后由服务器返回
        /// </summary>
        public string AuthKey = "";
    }
}

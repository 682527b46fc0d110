using System.Configuration;
using System.Windows.Forms;

namespace PrileVex.Finance.Common
{
    /// <summary>
    /// 读取应用程序配置(appSettings)
    /// </summary>
    public static class ConfigHandle
    {
        /// <summary>
        /// 连接的最大空闲时间(毫秒)，未配置时为0
        /// </summary>
        public static int MaxServicePointIdleTime
        {
            get
            {
                int value;
                int.TryParse(ConfigurationManager.AppSettings["MaxServicePointIdleTime"], out value);
                return value;
            }
        }
    }

    public static class MsgBox
    {
        public static void MsgInfo(string message)
        {
            MessageBox.Show(message, "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}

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
                // Read from the application's configuration file itself: under Mono, making the first web
                // service proxy lets System.Web replace ConfigurationManager's own settings.
                KeyValueConfigurationElement setting = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None)
                    .AppSettings.Settings["MaxServicePointIdleTime"];
                int value;
                int.TryParse(setting == null ? null : setting.Value, out value);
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

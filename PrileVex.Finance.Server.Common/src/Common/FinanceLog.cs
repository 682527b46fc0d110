/*
 * Appends one timestamped line per call to a log file beside the application, with a static lock
 * so callers in this process write one at a time.
 */
using System;
using System.IO;

namespace PrileVex.Finance.Common
{
    /// <summary>
    /// 信息日志，写入程序目录下的FinanceLog.log
    /// </summary>
    public static class FinanceLog
    {
        private static readonly object fileLock = new object();

        public static void writeInformationLog(string message)
        {
            lock (fileLock)
            {
                // The file is opened, appended to and closed again on every call.
                File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FinanceLog.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine);
            }
        }
    }
}

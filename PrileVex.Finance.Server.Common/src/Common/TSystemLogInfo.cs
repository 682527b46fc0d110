/*
 * Carries one operation log entry by value; LogHandle.AddLog writes its fields in order and stores
 * null strings as NULL.
 */
using System;

namespace PrileVex.Finance.Common
{
    /// <summary>
    /// 系统操作日志，一条对应表T_SystemLog中的一行
    /// </summary>
    [Serializable]
    public class TSystemLogInfo
    {
        public int FUserID;
        public int FSubSysID;
        public DateTime FDate;
        public int FFinished;
        public string FOperFunc;
        public string FOperInfo;
        public string FWorkStationIP;
        public string FWorkStationName;
    }
}

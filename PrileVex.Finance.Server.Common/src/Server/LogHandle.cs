/*
 * Writes one operation log row and reads back its generated FLogID through RETURNING, so a single
 * Scalar call both inserts the row and yields the key.
 */
using System;
using PrileVex.Finance.Common;

namespace PrileVex.Finance.Server
{
    /// <summary>
    /// 系统操作日志(T_SystemLog)
    /// </summary>
    public static class LogHandle
    {
        /// <summary>
        /// 写入一条日志，返回并输出其ID；失败时为-1，原因在sError中
        /// </summary>
        public static int AddLog(TSystemLogInfo log, out string sError, out int iLogID)
        {
            sError = "";
            try
            {
                // The casts to object let ?? pick DBNull.Value for null strings, which the
                // parameter then stores as NULL.
                iLogID = Convert.ToInt32(DBHelper.Scalar("INSERT INTO T_SystemLog (FUserID, FSubSysID, FDate, FFinished, FOperFunc," +
                    " FOperInfo, FWorkStationIP, FWorkStationName) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7) RETURNING FLogID",
                    log.FUserID, log.FSubSysID, log.FDate, log.FFinished, (object)log.FOperFunc ?? DBNull.Value,
                    (object)log.FOperInfo ?? DBNull.Value, (object)log.FWorkStationIP ?? DBNull.Value, (object)log.FWorkStationName ?? DBNull.Value));
            }
            catch (Exception ex)
            {
                sError = ex.Message;
                iLogID = -1;
            }
            // The return value is always equal to iLogID.
            return iLogID;
        }
    }
}

/*
 * Runs parameterised SQL against PostgreSQL through Npgsql: Command opens a new connection for
 * each call and binds the values by position, and Query, Scalar and Execute dispose of the command
 * and its connection before returning. Exists and TryExecute are built on Scalar and Execute.
 */
using System;
using System.Configuration;
using System.Data;
using Npgsql;

namespace PrileVex.Finance.Server
{
    /// <summary>
    /// 数据库访问：连接串取自配置中的PrileVexFinance，SQL中的@p0、@p1…依次取values
    /// </summary>
    internal static class DBHelper
    {
        private static NpgsqlCommand Command(string sql, object[] values)
        {
            // A missing PrileVexFinance entry makes the indexer return null, so this line throws
            // NullReferenceException.
            NpgsqlConnection conn = new NpgsqlConnection(ConfigurationManager.ConnectionStrings["PrileVexFinance"].ConnectionString);
            NpgsqlCommand cmd = new NpgsqlCommand(sql, conn);
            for (int i = 0; i < values.Length; i++)
            {
                // Index i becomes parameter pi, so values[0] fills @p0 and values[2] fills @p2.
                cmd.Parameters.AddWithValue("p" + i, values[i]);
            }
            // The command is returned with its connection open; the caller owns the connection and
            // closes it through the using on cmd.Connection.
            conn.Open();
            return cmd;
        }

        public static DataSet Query(string sql, params object[] values)
        {
            using (NpgsqlCommand cmd = Command(sql, values))
            using (cmd.Connection)
            {
                DataSet ds = new DataSet();
                // Fill adds a table even when there are zero rows, which is why callers can read
                // Tables[0] after a selecting query.
                new NpgsqlDataAdapter(cmd).Fill(ds);
                return ds;
            }
        }

        public static object Scalar(string sql, params object[] values)
        {
            using (NpgsqlCommand cmd = Command(sql, values))
            using (cmd.Connection)
            {
                return cmd.ExecuteScalar();
            }
        }

        public static int Execute(string sql, params object[] values)
        {
            using (NpgsqlCommand cmd = Command(sql, values))
            using (cmd.Connection)
            {
                return cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// 执行SQL，失败时返回false并给出原因
        /// </summary>
        public static bool TryExecute(out string sError, string sql, params object[] values)
        {
            sError = "";
            try
            {
                // The affected-row count is dropped, so an update that matches nothing still
                // counts as success.
                Execute(sql, values);
                return true;
            }
            catch (Exception ex)
            {
                sError = ex.Message;
                return false;
            }
        }

        public static bool Exists(string sql, params object[] values)
        {
            // The inner query becomes a boolean subquery, and "is true" yields false for anything
            // that is not a boxed true.
            return Scalar("SELECT EXISTS (" + sql + ")", values) is true;
        }
    }
}

/*
 * Runs one SQL statement against the SQLite database named by the pos connection string and
 * returns its rows as a DataTable. Each call opens and disposes its own connection.
 */
using System.Configuration;
using System.Data;
using Microsoft.Data.Sqlite;

namespace PosServer.DAL
{
    /// <summary>
    /// SQLite 配置库(连接串 pos)
    /// </summary>
    public static class DbHelperSQLite
    {
        public static DataTable Query(string sql, params SqliteParameter[] parameters)
        {
            using (SqliteConnection conn = new SqliteConnection(ConfigurationManager.ConnectionStrings["pos"].ConnectionString))
            {
                conn.Open();
                using (SqliteCommand cmd = new SqliteCommand(sql, conn))
                {
                    cmd.Parameters.AddRange(parameters);
                    DataTable dt = new DataTable();
                    using (SqliteDataReader reader = cmd.ExecuteReader())
                    {
                        // Load reads every row before the reader and connection are disposed, so
                        // the returned table stays usable once the using blocks close.
                        dt.Load(reader);
                    }
                    return dt;
                }
            }
        }
    }
}

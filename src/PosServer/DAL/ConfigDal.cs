using System.Data;
using Microsoft.Data.Sqlite;

namespace PosServer.DAL
{
    /// <summary>
    /// 门店配置(表 config)
    /// </summary>
    public class ConfigDal
    {
        /// <summary>
        /// 所有门店的 auth_code 与 active
        /// </summary>
        public DataTable SelectByUserActive()
        {
            return DbHelperSQLite.Query("SELECT auth_code, active FROM config");
        }

        /// <summary>
        /// 门店配置
        /// </summary>
        public DataTable SelectCfg(string shop_id)
        {
            return DbHelperSQLite.Query("SELECT * FROM config WHERE shop_id = @shop_id", new SqliteParameter("@shop_id", shop_id));
        }
    }
}

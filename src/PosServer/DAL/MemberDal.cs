/*
 * Reads a shop's member by card id from the table the caller names; the table name is joined into
 * the SQL text, while shop and card are bound as parameters.
 */
using System.Data;
using Microsoft.Data.Sqlite;

namespace PosServer.DAL
{
    /// <summary>
    /// 会员(表 member / member_yun)
    /// </summary>
    public class MemberDal
    {
        public DataTable SelectByCard(string table, string shop_id, string card_id)
        {
            return DbHelperSQLite.Query("SELECT card_id, vip_name FROM " + table + " WHERE shop_id = @shop_id AND card_id = @card_id",
                new SqliteParameter("@shop_id", shop_id), new SqliteParameter("@card_id", card_id));
        }
    }
}

/*
 * Hands a shop id to the config data layer and returns that shop's config rows as they come back.
 */
using System.Data;
using PosServer.DAL;

namespace PosServer.BLL
{
    public class ConfigBll
    {
        private static ConfigDal _dal = new ConfigDal();

        public static DataTable SelectCfg(string shopId)
        {
            return _dal.SelectCfg(shopId);
        }
    }
}

/*
 * Points PosService3 at the BLL and Model assemblies, then reads every shop's auth_code and active
 * flag from config. For each shop whose active value is "1", it starts three threads listening on
 * the auth code's plain, queue1 and queue2 queues.
 */
using System.Data;
using System.Threading;
using RabbitMQ.Client.Examples;
using PosServer.DAL;

namespace RequestService
{
    public class Program
    {
        /// <summary>
        /// 为每个启用的门店启动三个队列的监听
        /// </summary>
        public static void Main(string[] args)
        {
            PosService3.mAssemblyAssBLL = typeof(PosServer.BLL.BLL).Assembly;
            PosService3.mAssemblyModel = typeof(PosServer.Model.Request<>).Assembly;

            DataTable dt = new ConfigDal().SelectByUserActive();
            foreach (DataRow row in dt.Rows)
            {
                // The comparison is on text, so 0, an empty value or anything other than "1" skips
                // the shop.
                if (row["active"].ToString() != "1")
                {
                    continue;
                }
                string authCode = row["auth_code"].ToString();
                new Thread(() => AddServer.Start(authCode)).Start();
                new Thread(() => AddServer_1.Start(authCode + "queue1")).Start();
                new Thread(() => AddServer_2.Start(authCode + "queue2")).Start();
            }
        }
    }
}

/*
 * Integration tests for the request service. A fixture rebuilds pos.db from schema.sql, adds four
 * shops and their members, runs Program.Main and waits for the active shops' listeners. Tests then
 * act as RabbitMQ RPC callers, sending RMQRequest JSON that names a BLL class and action, and
 * check the JSON replies, the log file, one-way handling and listener restarts.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using PosServer.Model;
using RabbitMQ.Client;
using RabbitMQ.Client.Examples;
using RabbitMQ.Client.MessagePatterns;
using RequestService;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace RequestService.Tests
{
    /// <summary>
    /// pos.db from the shipped schema, then Program.Main starts the listeners of its active shops.
    /// </summary>
    public class BackEndFixture
    {
        /// <summary>
        /// An eight-character suffix from a fresh GUID keeps shop ids, and therefore auth codes and
        /// queue names, distinct between runs against the same broker.
        /// </summary>
        private static readonly string run = Guid.NewGuid().ToString("N").Substring(0, 8);

        public readonly string LocalShop = "local-" + run;
        public readonly string YunShop = "yun-" + run;
        public readonly string OffShop = "off-" + run;
        public readonly string ClosingShop = "closing-" + run;

        public BackEndFixture()
        {
            // Every run starts from an empty database; File.Delete does nothing when the file is
            // missing.
            File.Delete("pos.db");
            Execute(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schema.sql")));
            AddShop(LocalShop, 1, "sxposflag9");
            AddShop(YunShop, 1, "sxposflag10");
            AddShop(OffShop, 0, "sxposflag9");
            AddShop(ClosingShop, 1, "sxposflag9");
            AddMember("member", LocalShop, "Alice");
            // YunShop also gets a row in member with a different name, so a reply of "Bob (local)"
            // would show that the wrong table was read.
            AddMember("member", YunShop, "Bob (local)");
            AddMember("member_yun", YunShop, "Bob");

            // Main returns once its threads are started, so the listeners may not exist yet.
            Program.Main(new string[0]);

            // One 30-second deadline is shared by all three shops; if it passes, waiting stops and
            // the constructor returns without failing.
            DateTime until = DateTime.Now.AddSeconds(30);
            foreach (string shop in new[] { LocalShop, YunShop, ClosingShop })
            {
                // A shop counts as ready only when each of the three listener dictionaries holds
                // its queue name, e.g. auth-local-xxxxxxxx, then the same name with queue1 and
                // with queue2 appended.
                while (!(AddServer.dic.ContainsKey(Auth(shop)) && AddServer_1.dic.ContainsKey(Auth(shop) + "queue1")
                    && AddServer_2.dic.ContainsKey(Auth(shop) + "queue2")) && DateTime.Now < until)
                {
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// AddShop uses this same mapping, so tests can compute queue names without reading config.
        /// </summary>
        public static string Auth(string shop)
        {
            return "auth-" + shop;
        }

        /// <summary>
        /// It uses the same pos connection string as DbHelperSQLite.Query, so test writes reach the
        /// database the in-process service reads.
        /// </summary>
        public static void Execute(string sql, params SqliteParameter[] parameters)
        {
            using (SqliteConnection conn = new SqliteConnection(ConfigurationManager.ConnectionStrings["pos"].ConnectionString))
            {
                conn.Open();
                using (SqliteCommand cmd = new SqliteCommand(sql, conn))
                {
                    cmd.Parameters.AddRange(parameters);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        private static void AddShop(string shop, int active, string prodType)
        {
            Execute("INSERT INTO config (shop_id, auth_code, active, evmetor_prod_type) VALUES (@shop, @auth, @active, @type)",
                new SqliteParameter("@shop", shop), new SqliteParameter("@auth", Auth(shop)),
                new SqliteParameter("@active", active), new SqliteParameter("@type", prodType));
        }

        private static void AddMember(string table, string shop, string vipName)
        {
            // Every member gets card C1, so the same card id reaches a different person for each
            // shop and table.
            Execute("INSERT INTO " + table + " (shop_id, card_id, vip_name) VALUES (@shop, 'C1', @name)",
                new SqliteParameter("@shop", shop), new SqliteParameter("@name", vipName));
        }
    }

    /// <summary>
    /// Runs the tests in the order they are written: MqRestart leaves its shop without a Start loop.
    /// </summary>
    public class WrittenOrderer : ITestCaseOrderer
    {
        public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : ITestCase
        {
            return testCases.OrderBy(t => t.TestMethod.Method.ToRuntimeMethod().MetadataToken);
        }
    }

    /// <summary>
    /// Must match the orderer's full type name and its assembly name for xUnit to find it.
    /// </summary>
    [TestCaseOrderer("RequestService.Tests.WrittenOrderer", "RequestService.Tests")]
    public class BackEndTests : IClassFixture<BackEndFixture>
    {
        private readonly BackEndFixture shops;

        public BackEndTests(BackEndFixture fixture)
        {
            shops = fixture;
        }

        #region helpers
        /// <summary>
        /// Builds the JStr payload: a Request&lt;MemberQueryRequest&gt; for the shop and card,
        /// serialized to JSON.
        /// </summary>
        private static string Query(string shop, string card)
        {
            return JsonConvert.SerializeObject(new Request<MemberQueryRequest> { ShopID = shop, Data = new MemberQueryRequest { card_id = card } });
        }

        /// <summary>
        /// A caller's RPC call: the RMQRequest JSON as the one argument of a stream message; null when unanswered.
        /// </summary>
        private static string Call(string queue, string className, string actionName, string jstr, int timeout = 15000)
        {
            // Names ending in queue1 or queue2 are reached on AddServer_1's virtual host; every
            // other name uses AddServer's.
            string virtualHost = queue.EndsWith("queue1") || queue.EndsWith("queue2") ? AddServer_1.virtualHost : AddServer.virtualHost;
            ConnectionFactory cf = new ConnectionFactory { HostName = AddServer.hostName, VirtualHost = virtualHost, UserName = AddServer.userName, Password = AddServer.password };
            // Each call opens and disposes its own connection instead of using MQHelper's pool.
            using (IConnection conn = cf.CreateConnection())
            using (IModel model = conn.CreateModel())
            {
                // The client waits up to timeout milliseconds for a reply; when none comes, Call
                // returns null, which the checks on inactive or closed shops rely on.
                SimpleRpcClient client = new SimpleRpcClient(model, queue) { TimeoutMilliseconds = timeout };
                // The whole RMQRequest JSON goes as the single argument, and reply[0] is taken as
                // the service's JSON response.
                object[] reply = client.Call(JsonConvert.SerializeObject(new RMQRequest { ClassName = className, ActionName = actionName, JStr = jstr }));
                return reply == null ? null : reply[0].ToString();
            }
        }

        private static Response<MemberQueryResponse> Read(string reply)
        {
            // A timed-out call fails here with a plain assertion instead of an exception from
            // deserializing null.
            Assert.NotNull(reply);
            return JsonConvert.DeserializeObject<Response<MemberQueryResponse>>(reply);
        }
        #endregion

        [Fact]
        public void ActiveShopsAreServedOnTheirThreeQueues()
        {
            string auth = BackEndFixture.Auth(shops.LocalShop);
            // The same query must succeed on all three queues, so each listener has to dispatch
            // Member/Query the same way.
            foreach (string queue in new[] { auth, auth + "queue1", auth + "queue2" })
            {
                Response<MemberQueryResponse> response = Read(Call(queue, "Member", "Query", Query(shops.LocalShop, "C1")));
                Assert.Equal(Codes.SUCCESS, response.Code);
                Assert.Equal("Alice", response.Data.vip_name);
            }

            // The log is expected under qrLog in the base directory, named by shop id, an
            // underscore, today's date as yyyyMMdd, then MQ.txt.
            string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "qrLog", shops.LocalShop + "_" + DateTime.Now.ToString("yyyyMMdd") + "MQ.txt");
            // The exact JStr that was sent must appear in the log text.
            Assert.Contains(Query(shops.LocalShop, "C1"), File.ReadAllText(log));

            // The inactive shop has no listener, so the call must go unanswered within the shorter
            // 3-second timeout.
            Assert.Null(Call(BackEndFixture.Auth(shops.OffShop), "Member", "Query", Query(shops.OffShop, "C1"), 3000));
        }

        [Fact]
        public void CloudProductMembersComeFromMemberYun()
        {
            Response<MemberQueryResponse> response = Read(Call(BackEndFixture.Auth(shops.YunShop), "Member", "Query", Query(shops.YunShop, "C1")));

            Assert.Equal(Codes.SUCCESS, response.Code);
            // Bob rather than "Bob (local)" shows that member_yun was read for the sxposflag10
            // shop.
            Assert.Equal("Bob", response.Data.vip_name);
        }

        [Fact]
        public void FailuresAreAnsweredWithTheirMessage()
        {
            string auth = BackEndFixture.Auth(shops.LocalShop);

            // An unknown class is still answered, with FAILED and a message naming
            // PosServer.BLL.Nope.
            Response<MemberQueryResponse> noClass = Read(Call(auth, "Nope", "Query", Query(shops.LocalShop, "C1")));
            Assert.Equal(Codes.FAILED, noClass.Code);
            Assert.Equal("请联系管理员:Nope#Query:请求对象[PosServer.BLL.Nope]不存在", noClass.Message);

            Response<MemberQueryResponse> noAction = Read(Call(auth, "Member", "Delete", Query(shops.LocalShop, "C1")));
            Assert.Equal(Codes.FAILED, noAction.Code);
            Assert.Equal("请联系管理员:Member#Delete:请求对象方法[PosServer.BLL.Member.Delete]不存在", noAction.Message);

            // C9 was never inserted, so this FAILED code and message come from Member.Query
            // itself.
            Response<MemberQueryResponse> noCard = Read(Call(auth, "Member", "Query", Query(shops.LocalShop, "C9")));
            Assert.Equal(Codes.FAILED, noCard.Code);
            Assert.Equal("会员卡[C9]不存在", noCard.Message);
        }

        [Fact]
        public void ClosedListenersRestartWhileTheirShopIsActive()
        {
            // The local shop must still answer after the close, since its config row stays active.
            AddServer.MqClose();
            Assert.Equal(Codes.SUCCESS, Read(Call(BackEndFixture.Auth(shops.LocalShop), "Member", "Query", Query(shops.LocalShop, "C1"))).Code);

            // ClosingShop is made inactive before the next close, so its listener is expected not
            // to come back and the call times out.
            BackEndFixture.Execute("UPDATE config SET active = 0 WHERE shop_id = @shop", new SqliteParameter("@shop", shops.ClosingShop));
            AddServer.MqClose();
            Assert.Null(Call(BackEndFixture.Auth(shops.ClosingShop), "Member", "Query", Query(shops.ClosingShop, "C1"), 3000));
        }

        [Fact]
        public void OneWayMessagesAreDumpedToTheConsole()
        {
            // A synchronized writer is used because the listener prints from its own thread.
            StringWriter console = new StringWriter();
            TextWriter stdout = Console.Out;
            Console.SetOut(TextWriter.Synchronized(console));
            try
            {
                ConnectionFactory cf = new ConnectionFactory { HostName = AddServer.hostName, VirtualHost = AddServer.virtualHost, UserName = AddServer.userName, Password = AddServer.password };
                using (IConnection conn = cf.CreateConnection())
                using (IModel model = conn.CreateModel())
                {
                    // A publish to the default exchange routes by queue name, and with no
                    // properties there is no reply-to, so the service sees a one-way message.
                    model.BasicPublish("", BackEndFixture.Auth(shops.LocalShop), null, Encoding.UTF8.GetBytes("ping"));
                }
                DateTime until = DateTime.Now.AddSeconds(15);
                // Polls for up to 15 seconds, since the listener prints asynchronously.
                while (!console.ToString().Contains("one-way message") && DateTime.Now < until)
                {
                    Thread.Sleep(100);
                }
            }
            finally
            {
                // Restored in finally so that a failure does not leave later tests writing into
                // the captured writer.
                Console.SetOut(stdout);
            }
            Assert.Contains("AddServer received a new one-way message.", console.ToString());
        }

        [Fact]
        public void MqRestartRecreatesEveryListenerOnItsOwnQueue()
        {
            // Snapshots the plain and queue2 listeners by queue name; queue2 keys carry their
            // suffix, so the two key sets do not collide in ToDictionary.
            Dictionary<string, AddServer> before = AddServer.dic.Concat(AddServer_2.dic).ToDictionary(d => d.Key, d => d.Value);

            // Each restart must finish within 5 seconds, so the test fails instead of hanging.
            Assert.True(Task.Run(() => AddServer.MqRestart()).Wait(5000));
            Assert.True(Task.Run(() => AddServer_2.MqRestart()).Wait(5000));
            // the closed listeners' Start loops come back after 200 ms and must not take calls from the new ones
            Thread.Sleep(1000);

            foreach (string queue in before.Keys)
            {
                // The unknown class Nope fails at dispatch, so any reply only shows that a
                // listener answered; asking twice checks that both calls are served.
                Assert.NotNull(Call(queue, "Nope", "Query", "{}", 5000));
                Assert.NotNull(Call(queue, "Nope", "Query", "{}", 5000));
                // Each dictionary entry must be a new listener object, not the one captured before
                // the restart.
                Assert.NotSame(before[queue], queue.EndsWith("queue2") ? AddServer_2.dic[queue] : AddServer.dic[queue]);
            }
            // CreateMq redeclared each queue2 as AddServer_2.Start had declared it
            Assert.All(AddServer_2.dic.Keys, queue => Assert.True(AddServer_2.err_count_dic.ContainsKey(queue)));
        }
    }
}

/*
 * Hosts RabbitMQ RPC listeners, one queue per store code, in three parallel classes that differ in
 * the queue-name suffix, broker settings and TTL units. Start connects through a class-wide shared
 * connection, declares the queue, registers a server in the static dictionary and blocks in
 * MainLoop. When that loop ends or fails, Start re-checks the active-user table and loops back to
 * reconnect only while the code is still active. Each incoming call's JSON is unpacked and sent
 * through PosService3.WebWorkCall, and its result string is written back as the reply. MqClose and
 * MqRestart act on the dictionary, ending or replacing running loops.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Threading.Tasks;

using RabbitMQ.Client;
using RabbitMQ.Client.Content;
using RabbitMQ.Client.MessagePatterns;
using RabbitMQ.Client.Exceptions;
using RabbitMQ.Util;
using Newtonsoft.Json;
using PosServer.Model;
using RequestService;

using System.Threading;
using System.Data;
using PosServer.DAL;

namespace RabbitMQ.Client.Examples
{
    /// <summary>
    /// Start keeps running only for queue names equal to an active auth code plus "queue2". The
    /// servers it registers are AddServer instances, so calls arriving through Start or CreateMq
    /// are handled by AddServer's HandleStreamMessageCall, not the one in this class.
    /// </summary>
    public class AddServer_2: SimpleRpcServer
    {
        /// <summary>
        /// A single factory shared by every Start call in this class; each pass of Start rewrites
        /// its host, credentials and heartbeat before connecting.
        /// </summary>
        public static ConnectionFactory cf = new ConnectionFactory();

        // 用户计数(All listeners)
        public static int sum = 0;

        //^MQ信息^...................................
        public static readonly string hostName = ConfigurationManager.AppSettings["shopmq_host"] ?? "shopmq.example";
        public static readonly string virtualHost = "shopoffline";
        public static readonly string userName = ConfigurationManager.AppSettings["shopmq_user"] ?? "<mq-user>";
        public static readonly string password = ConfigurationManager.AppSettings["shopmq_password"] ?? "<mq-password>";

        /// <summary>
        /// Test broker settings, chosen instead of the ones above when
        /// PosServer.BLL.BLL.wxsf_testurl is true.
        /// </summary>
        public static readonly string hostNameTest = "203.0.113.10";
        public static readonly string virtualHostTest = "test_storev3_offline";
        public static readonly string userNameTest = "admin";
        public static readonly string passwordTest = "<mq-test-password>";

        /// <summary>
        /// One connection for the whole class, shared by every queue started here, with each Start
        /// call opening its own channel on it. Start replaces it under lock obj when it is found
        /// closed, and the outer catch sets it to null so the next pass reconnects.
        /// </summary>
        public static IConnection conn;
        /// <summary>
        /// Maps a queue name to its running server. An entry means a MainLoop is active for that
        /// queue, and Start will not start a second one; Start removes the entry when the loop ends
        /// or fails.
        /// </summary>
        public static ConcurrentDictionary<string, AddServer> dic = new ConcurrentDictionary<string, AddServer>();
        
        /// <summary>
        /// Per-queue counter; in this class it is only reset to 0 or removed, and only by CreateMq.
        /// </summary>
        public static ConcurrentDictionary<string, int> err_count_dic = new ConcurrentDictionary<string, int>();

        /// <summary>
        /// Runs on the calling thread for as long as the queue is wanted. It returns when another
        /// server already owns the queue or when the auth code is no longer active; otherwise it
        /// loops back to begin after each ended or failed session. messagettl is in seconds, so the
        /// default 30 gives an x-message-ttl of 30 * 1000 = 30000 ms.
        /// </summary>
        public static void Start(string autocode, int messagettl = 30)
        {
            // Re-entry point for every reconnect. The factory settings are applied again each
            // time, so a change of the test flag takes effect on the next pass.
            begin:
            if (!PosServer.BLL.BLL.wxsf_testurl)
            {
                cf.HostName = hostName;
                cf.VirtualHost = virtualHost;
                cf.UserName = userName;
                cf.Password = password;
            }
            else
            {
                cf.HostName = hostNameTest;
                cf.VirtualHost = virtualHostTest;
                cf.UserName = userNameTest;
                cf.Password = passwordTest;
            }

            // A 60-second heartbeat lets a dead broker link be detected. Automatic recovery is off
            // because this method's own goto loop does the reconnecting.
            cf.RequestedHeartbeat = 60;
            cf.AutomaticRecoveryEnabled = false;

            try
            {
                //连接
                if (conn != null && !conn.IsOpen)
                {
                    // Disposal errors are ignored, since the only aim is to drop a closed
                    // connection so the block below creates a fresh one.
                    try
                    {
                        lock (obj)
                        {
                            conn.Dispose();
                            conn = null;
                        }
                    }
                    catch (Exception) { }
                }
                // Double-checked creation: the outer test skips the lock when a connection already
                // exists, and the inner test keeps two threads that both saw null from each
                // opening one.
                if (conn == null)
                {
                    lock (obj)
                    {
                        if (conn == null)
                        {
                            conn = cf.CreateConnection();
                        }
                    }
                }

                // Each queue gets its own channel on the shared connection. A failure here, like a
                // failure to connect, goes to the outer catch and its 5-second retry.
                IModel myModel = conn.CreateModel();
                // 1 means the session ended or failed and the reconnect path below should run; 0
                // means the queue is already served and the method just returns.
                int restart = 0;

                #region 声明队列

                #region MQ信息
                // Counts live listeners across all queues of this class; the matching decrement is
                // on the restart path.
                Interlocked.Increment(ref sum);
                PosServer.BLL.GLog.WriteLog2("mq sum=" + sum.ToString());
                #endregion

                // RabbitMQ expects milliseconds here. If the queue already exists with a different
                // x-message-ttl, the broker rejects QueueDeclare; that failure lands in the catch
                // below and is retried.
                Dictionary<string, object> arguments = new Dictionary<string, object>
                {
                    {"x-message-ttl", messagettl * 1000 }
                };
                try
                {
                    // The flags are durable false, exclusive false and autoDelete false, so the
                    // queue outlives this consumer but not a broker restart.
                    myModel.QueueDeclare(autocode, false, false, false, arguments);
                    // Prefetch of 5: the broker has at most five unacknowledged messages
                    // outstanding on this channel at once.
                    myModel.BasicQos(0, 5, false);
                    // The subscription is built before the duplicate check. On the duplicate
                    // branch it is created on this channel but never run.
                    AddServer server = new AddServer(new Subscription(myModel, autocode));
                    if (!dic.ContainsKey(autocode))
                    {
                        dic.TryAdd(autocode, server);
                        // Blocks while it handles requests, until the subscription is closed (for
                        // example by MqClose) or the connection breaks. Any return is then treated
                        // as a restart.
                        server.MainLoop();
                        restart = 1;
                    }
                    else
                    {
                        restart = 0;
                    }
                }
                catch (Exception ex)
                {
                    restart = 1;
                    LogUtils.Log(autocode, "autocode:" + autocode + " ex:" + ex.Message);

                }
                // Reached on every path inside the outer try, whether the loop ran, was skipped or
                // threw, so the channel is always released before the next pass.
                myModel.Dispose();
                #endregion

                #region 循环
                if (restart == 1)
                {
                    #region MQ信息
                    Interlocked.Decrement(ref sum);
                    PosServer.BLL.GLog.WriteLog2("--mq sum=" + sum.ToString());
                    #endregion

                    // Logs the interruption under this queue's name before the active check
                    // decides whether to retry.
                    LogUtils.Log(autocode, "autocode:" + autocode + " 网络中断，1秒后重新发起");


                    // The entry must go before looping back; otherwise the next pass would find it
                    // and take the duplicate branch.
                    if (dic.ContainsKey(autocode))
                    {
                        dic.TryRemove(autocode, out _);
                    }

                    // The queue is restarted only while an active user row maps to it: auth_code
                    // "S01" with active "1" matches queue "S01queue2". No match, including an
                    // empty table, ends the method.
                    DataTable dt = _liteDal.SelectByUserActive();
                    bool start = false;
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        if (dt.Rows[i]["auth_code"].ToString()+ "queue2" == autocode && dt.Rows[i]["active"].ToString() == "1")
                        {
                            start = true; break;
                        }
                    }
                    if (!start)
                    {
                        return;
                    }
                    // A short pause before reconnecting. conn is left as it is and is replaced at
                    // begin only if it is no longer open.
                    Thread.Sleep(200);

                    goto begin;
                }
                #endregion

            }
            catch (Exception ex1)
            {
                // Reached when connecting, opening the channel or the restart path's table query
                // fails. The cleanup and active check are the same, but the connection is dropped
                // and the wait is longer; a failure of the query here escapes Start.
                LogUtils.Log(autocode, "autocode:" + autocode + " ex:" + ex1.Message);

                if (dic.ContainsKey(autocode))
                {
                    dic.TryRemove(autocode, out _);
                }

                DataTable dt = _liteDal.SelectByUserActive();
                bool start = false;
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    if (dt.Rows[i]["auth_code"].ToString()+ "queue2" == autocode && dt.Rows[i]["active"].ToString() == "1")
                    {
                        start = true; break;
                    }
                }
                if (!start)
                {
                    return;
                }

                // Clearing conn forces a new connection on the next pass; the old object is not
                // disposed here.
                conn = null;
                // A 5-second back-off keeps a broker that is down from being retried in a tight
                // loop.
                Thread.Sleep(5000);

                goto begin;
            }

        }

        /// <summary>
        /// Closes each registered server's subscription, which makes its MainLoop return. Each
        /// owning Start then goes through its restart path and reconnects if the auth code is still
        /// active.
        /// </summary>
        public static void MqClose()
        {
            foreach (KeyValuePair<string, AddServer> item in dic)
            {
                item.Value.Close();
            }
        }
        /// <summary>
        /// Closes each server and starts a replacement through CreateMq on its own long-running
        /// thread. The Start call that owned the closed server also resumes into its restart path.
        /// </summary>
        public static void MqRestart()
        {
            foreach (KeyValuePair<string, AddServer> item in dic)
            {
                item.Value.Close();
                // item is a fresh variable on each iteration, so each task captures its own key.
                Task.Factory.StartNew(() => CreateMq(item.Key), TaskCreationOptions.LongRunning);
            }
        }

        /// <summary>
        /// Starts a listener on a connection obtained from MQHelper rather than the class-wide
        /// conn, then blocks in MainLoop until the listener is closed. The TTL is fixed at 30 *
        /// 1000 = 30000 ms, equal to Start's default, because the broker rejects a redeclare with a
        /// different TTL. No prefetch limit is set here, unlike in Start.
        /// </summary>
        public static void CreateMq(string authcode)
        {

            // Passes this class's factory cf; AddServer's version calls the overload without it.
            IConnection conn = MQHelper.CreateMQConnectionInPoolNew(cf);
            IModel model = conn.CreateModel();

            Dictionary<string, object> arguments = new Dictionary<string, object>
            {
                {"x-message-ttl", 30 * 1000 }
            };
            model.QueueDeclare(authcode, false, false, false, arguments);
            // Called right after the declaration, while the channel opened on this connection is
            // still used by the subscription below.
            MQHelper.ResetMQConnectionToFree(conn);

            AddServer server = new AddServer(new Subscription(model, authcode));

            // An existing entry is replaced and its error counter reset to 0, so the dictionary
            // points at the new server.
            if (dic.ContainsKey(authcode))//如果存在线程
            {
                try
                {
                    //移除
                    dic.TryRemove(authcode, out _);

                    err_count_dic.TryRemove(authcode, out _);
                }
                catch (Exception) { }
            }
            //新建
            dic.TryAdd(authcode, server);

            err_count_dic.TryAdd(authcode, 0);

            //开始线程
            server.MainLoop();
            // Reached only after MainLoop returns.
            model.Dispose();

        }

        /// <summary>
        /// Hands the subscription to SimpleRpcServer, whose MainLoop reads requests from it.
        /// </summary>
        public AddServer_2(Subscription sub) : base(sub)  { }

        /// <summary>
        /// Lock guarding the disposal and creation of conn in Start.
        /// </summary>
        public static object obj = new object();

        public static object obj2 = new object();

        /// <summary>
        /// Reads the active-user table that decides whether Start keeps restarting a queue.
        /// </summary>
        private static ConfigDal _liteDal = new ConfigDal();

        #region HandleStreamMessageCall
        //消息数量
        private static int i = 0;

        /// <summary>
        /// Called by SimpleRpcServer for each RPC request. args[0] holds RMQRequest JSON whose JStr
        /// is itself JSON; that inner text is read once as Request&lt;object&gt; to get ShopID and
        /// is passed unchanged to PosService3.WebWorkCall, whose UTF-8 result becomes the reply.
        /// When args is null, the reply is the text "args is null".
        /// </summary>
        public override void HandleStreamMessageCall(IStreamMessageBuilder replyWriter, bool isRedelivered, IBasicProperties requestProperties, object[] args)
        {
            try
            {
                i = 1;
                // The work runs on a pool thread, but Wait blocks this handler until it finishes,
                // so requests on this subscription are still handled one at a time. An exception
                // inside reaches the catch wrapped in an AggregateException, and then no reply is
                // written.
                Task.Factory.StartNew(() =>
                {
                    string _stemp = "args is null";
                    if (args != null)
                    {
                        Console.Out.WriteLine(args[0].ToString());
                        RMQRequest request = JsonConvert.DeserializeObject<RMQRequest>(args[0].ToString());
                        Request<object> requestTemp = JsonConvert.DeserializeObject<Request<object>>(request.JStr);
                        LogUtils.Log("", string.Format("receive data: {0}", request.JStr));
                        // Failures inside WebWorkCall come back as an error JSON response rather
                        // than as an exception.
                        byte[] rbyte = PosService3.WebWorkCall(System.Text.Encoding.UTF8.GetBytes(request.JStr), request.ClassName, request.ActionName, requestTemp.ShopID);
                        string returnData= System.Text.Encoding.UTF8.GetString(rbyte);
                        LogUtils.Log("", string.Format("response data: {0}", returnData));
                        _stemp = returnData;
                    }
                    replyWriter.WriteObject(_stemp);
                }).Wait();
            }
            catch (Exception ex2)
            {
                // Logged under an empty auth code, so the line goes to the daily file whose name
                // starts with "_".
                LogUtils.Log("", "HandleStreamMessageCall ex:" + ex2.Message + "入参：" + args[0].ToString());
            }
        }
        #endregion

        #region HandleCast
        /// <summary>
        /// One-way messages only have their properties and body written to the console; nothing is
        /// dispatched and no reply is sent.
        /// </summary>
        public override void HandleCast(bool isRedelivered, IBasicProperties requestProperties, byte[] body)
        {
            Console.Out.WriteLine("AddServer received a {0} one-way message.",
                isRedelivered ? "redelivered" : "new");
            DebugUtil.DumpProperties(requestProperties, Console.Out, 0);
            DebugUtil.DumpProperties(body, Console.Out, 0);
        }
        #endregion
    }

    /// <summary>
    /// Same structure as AddServer_2, for queue names ending in "queue1". Its static connection,
    /// factory, counter and dictionary are separate from those of the other two classes.
    /// </summary>
    public class AddServer_1 : SimpleRpcServer
    {
        public static ConnectionFactory cf = new ConnectionFactory();

        // 用户计数(All listeners)
        public static int sum = 0;

        //^MQ信息^...................................
        public static readonly string hostName = ConfigurationManager.AppSettings["shopmq_host"] ?? "shopmq.example";
        public static readonly string virtualHost = "shopoffline";
        public static readonly string userName = ConfigurationManager.AppSettings["shopmq_user"] ?? "<mq-user>";
        public static readonly string password = ConfigurationManager.AppSettings["shopmq_password"] ?? "<mq-password>";

        public static readonly string hostNameTest = "203.0.113.10";
        public static readonly string virtualHostTest = "test_storev3_offline";
        public static readonly string userNameTest = "admin";
        public static readonly string passwordTest = "<mq-test-password>";

        /// <summary>
        /// Independent of AddServer_2.conn and AddServer.conn, so each class holds its own broker
        /// connection.
        /// </summary>
        public static IConnection conn;
        public static ConcurrentDictionary<string, AddServer> dic = new ConcurrentDictionary<string, AddServer>();
        
        public static ConcurrentDictionary<string, int> err_count_dic = new ConcurrentDictionary<string, int>();

        /// <summary>
        /// The same loop as AddServer_2.Start. messagettl is in seconds, so the default gives 30000
        /// ms.
        /// </summary>
        public static void Start(string autocode, int messagettl = 30)
        {
            begin:
            if (!PosServer.BLL.BLL.wxsf_testurl)
            {
                cf.HostName = hostName;
                cf.VirtualHost = virtualHost;
                cf.UserName = userName;
                cf.Password = password;
            }
            else
            {
                cf.HostName = hostNameTest;
                cf.VirtualHost = virtualHostTest;
                cf.UserName = userNameTest;
                cf.Password = passwordTest;
            }

            cf.RequestedHeartbeat = 60;
            cf.AutomaticRecoveryEnabled = false;

            try
            {
                //连接
                if (conn != null && !conn.IsOpen)
                {
                    try
                    {
                        lock (obj)
                        {
                            conn.Dispose();
                            conn = null;
                        }
                    }
                    catch (Exception) { }
                }
                if (conn == null)
                {
                    lock (obj)
                    {
                        if (conn == null)
                        {
                            conn = cf.CreateConnection();
                        }
                    }
                }

                IModel myModel = conn.CreateModel();
                int restart = 0;

                #region 声明队列

                #region MQ信息
                Interlocked.Increment(ref sum);
                PosServer.BLL.GLog.WriteLog2("mq sum=" + sum.ToString());
                #endregion

                Dictionary<string, object> arguments = new Dictionary<string, object>
                {
                    {"x-message-ttl", messagettl * 1000 }
                };
                try
                {
                    // The same non-durable, non-exclusive, non-auto-delete queue as in
                    // AddServer_2, with the TTL from the argument.
                    myModel.QueueDeclare(autocode, false, false, false, arguments);
                    myModel.BasicQos(0, 5, false);
                    // Built before the duplicate check, as in AddServer_2; the handler that serves
                    // the queue is AddServer's.
                    AddServer server = new AddServer(new Subscription(myModel, autocode));
                    if (!dic.ContainsKey(autocode))
                    {
                        dic.TryAdd(autocode, server);
                        server.MainLoop();
                        restart = 1;
                    }
                    else
                    {
                        restart = 0;
                    }
                }
                catch (Exception ex)
                {
                    restart = 1;
                    LogUtils.Log(autocode, "autocode:" + autocode + " ex:" + ex.Message);

                }
                myModel.Dispose();
                #endregion

                #region 循环
                if (restart == 1)
                {
                    #region MQ信息
                    Interlocked.Decrement(ref sum);
                    PosServer.BLL.GLog.WriteLog2("--mq sum=" + sum.ToString());
                    #endregion

                    LogUtils.Log(autocode, "autocode:" + autocode + " 网络中断，1秒后重新发起");


                    // Removed before the retry so the next pass does not take the duplicate
                    // branch.
                    if (dic.ContainsKey(autocode))
                    {
                        dic.TryRemove(autocode, out _);
                    }

                    DataTable dt = _liteDal.SelectByUserActive();
                    bool start = false;
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        // Example: auth_code "S01" with active "1" keeps queue "S01queue1" alive.
                        if (dt.Rows[i]["auth_code"].ToString()+ "queue1" == autocode && dt.Rows[i]["active"].ToString() == "1")
                        {
                            start = true; break;
                        }
                    }
                    if (!start)
                    {
                        return;
                    }
                    // A 200 ms pause; the closed-connection check at begin decides whether conn is
                    // replaced.
                    Thread.Sleep(200);

                    goto begin;
                }
                #endregion

            }
            catch (Exception ex1)
            {
                // The connection-level failure path: it logs, cleans up and retries after 5
                // seconds only while the code is active.
                LogUtils.Log(autocode, "autocode:" + autocode + " ex:" + ex1.Message);

                if (dic.ContainsKey(autocode))
                {
                    dic.TryRemove(autocode, out _);
                }

                DataTable dt = _liteDal.SelectByUserActive();
                bool start = false;
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    if (dt.Rows[i]["auth_code"].ToString()+ "queue1" == autocode && dt.Rows[i]["active"].ToString() == "1")
                    {
                        start = true; break;
                    }
                }
                if (!start)
                {
                    return;
                }

                // Forces a fresh connection on the next pass.
                conn = null;
                Thread.Sleep(5000);

                goto begin;
            }

        }

        /// <summary>
        /// Ends every loop registered in this class's dictionary; each Start then decides from the
        /// active-user table whether to reconnect.
        /// </summary>
        public static void MqClose()
        {
            foreach (KeyValuePair<string, AddServer> item in dic)
            {
                item.Value.Close();
            }
        }
        /// <summary>
        /// Closes and recreates each listener on a long-running thread through CreateMq.
        /// </summary>
        public static void MqRestart()
        {
            foreach (KeyValuePair<string, AddServer> item in dic)
            {
                item.Value.Close();
                Task.Factory.StartNew(() => CreateMq(item.Key), TaskCreationOptions.LongRunning);
            }
        }

        /// <summary>
        /// The fixed TTL of 30000 ms matches Start's default messagettl of 30, so the redeclare
        /// succeeds on a queue Start made with that default.
        /// </summary>
        public static void CreateMq(string authcode)
        {

            IConnection conn = MQHelper.CreateMQConnectionInPoolNew(cf);
            IModel model = conn.CreateModel();

            Dictionary<string, object> arguments = new Dictionary<string, object>
            {
                {"x-message-ttl", 30 * 1000 }
            };
            model.QueueDeclare(authcode, false, false, false, arguments);
            MQHelper.ResetMQConnectionToFree(conn);

            // Like the one in Start, this registers an AddServer, not an AddServer_1.
            AddServer server = new AddServer(new Subscription(model, authcode));

            // Replaces any existing entry and resets its error counter.
            if (dic.ContainsKey(authcode))//如果存在线程
            {
                try
                {
                    //移除
                    dic.TryRemove(authcode, out _);

                    err_count_dic.TryRemove(authcode, out _);
                }
                catch (Exception) { }
            }
            //新建
            dic.TryAdd(authcode, server);

            err_count_dic.TryAdd(authcode, 0);

            //开始线程
            server.MainLoop();
            model.Dispose();

        }

        public AddServer_1(Subscription sub) : base(sub)  { }

        public static object obj = new object();

        public static object obj2 = new object();

        private static ConfigDal _liteDal = new ConfigDal();

        #region HandleStreamMessageCall
        //消息数量
        private static int i = 0;

        /// <summary>
        /// Unlike AddServer's version, both log lines go to the empty-code file rather than one
        /// file per ShopID.
        /// </summary>
        public override void HandleStreamMessageCall(IStreamMessageBuilder replyWriter, bool isRedelivered, IBasicProperties requestProperties, object[] args)
        {
            try
            {
                i = 1;
                Task.Factory.StartNew(() =>
                {
                    string _stemp = "args is null";
                    if (args != null)
                    {
                        Console.Out.WriteLine(args[0].ToString());
                        RMQRequest request = JsonConvert.DeserializeObject<RMQRequest>(args[0].ToString());
                        Request<object> requestTemp = JsonConvert.DeserializeObject<Request<object>>(request.JStr);
                        LogUtils.Log("", string.Format("receive data: {0}", request.JStr));
                        byte[] rbyte = PosService3.WebWorkCall(System.Text.Encoding.UTF8.GetBytes(request.JStr), request.ClassName, request.ActionName, requestTemp.ShopID);
                        string returnData= System.Text.Encoding.UTF8.GetString(rbyte);
                        LogUtils.Log("", string.Format("response data: {0}", returnData));
                        _stemp = returnData;
                    }
                    replyWriter.WriteObject(_stemp);
                }).Wait();
            }
            catch (Exception ex2)
            {
                // Logged to the "_" daily file.
                LogUtils.Log("", "HandleStreamMessageCall ex:" + ex2.Message + "入参：" + args[0].ToString());
            }
        }
        #endregion

        #region HandleCast
        /// <summary>
        /// Console-only, as in the other classes.
        /// </summary>
        public override void HandleCast(bool isRedelivered, IBasicProperties requestProperties, byte[] body)
        {
            Console.Out.WriteLine("AddServer received a {0} one-way message.",
                isRedelivered ? "redelivered" : "new");
            DebugUtil.DumpProperties(requestProperties, Console.Out, 0);
            DebugUtil.DumpProperties(body, Console.Out, 0);
        }
        #endregion

    }

    /// <summary>
    /// Listener host for queues named exactly by the auth code, on its own broker settings read
    /// from the mq_* app settings. Its TTL is in minutes. It is also the type stored in all three
    /// classes' dictionaries, so its HandleStreamMessageCall serves their queues too.
    /// </summary>
    public class AddServer : SimpleRpcServer
    {
        public static ConnectionFactory cf = new ConnectionFactory();

        // 用户计数(All listeners)
        public static int sum = 0;

        //^MQ信息^...................................
        public static string hostName = ConfigurationManager.AppSettings["mq_host"] ?? "mq.example";
        /// <summary>
        /// These four are not readonly here, so assigning them at run time takes effect on the next
        /// Start pass.
        /// </summary>
        public static string virtualHost = "wxdshop_offline";
        public static string userName = ConfigurationManager.AppSettings["mq_user"] ?? "<mq-user-offline>";
        public static string password = ConfigurationManager.AppSettings["mq_password"] ?? "<mq-password-offline>";

        public static readonly string hostNameTest = "203.0.113.11";
        public static readonly string virtualHostTest = "test_storev3_offline";
        public static readonly string userNameTest = "guest";
        public static readonly string passwordTest = "guest";

        /// <summary>
        /// This class's own shared connection, replaced under lock obj exactly as in the other two
        /// classes.
        /// </summary>
        public static IConnection conn;
        public static ConcurrentDictionary<string, AddServer> dic = new ConcurrentDictionary<string, AddServer>();
        
        public static ConcurrentDictionary<string, int> err_count_dic = new ConcurrentDictionary<string, int>();

        /// <summary>
        /// ttl is in minutes here: 60 * ttl * 1000, so the default 30 gives 1,800,000 ms. The queue
        /// name must equal an active auth_code exactly.
        /// </summary>
        public static void Start(string autocode, int ttl = 30)
        {
            begin:
            if (!PosServer.BLL.BLL.wxsf_testurl)
            {
                cf.HostName = hostName;
                cf.VirtualHost = virtualHost;
                cf.UserName = userName;
                cf.Password = password;
            }
            else
            {
                cf.HostName = hostNameTest;
                cf.VirtualHost = virtualHostTest;
                cf.UserName = userNameTest;
                cf.Password = passwordTest;
            }

            cf.RequestedHeartbeat = 60;
            cf.AutomaticRecoveryEnabled = false;

            try
            {

                //连接
                if (conn != null && !conn.IsOpen)
                {
                    try
                    {
                        lock (obj)
                        {
                            conn.Dispose();
                            conn = null;
                        }
                    }
                    catch (Exception) { }
                }
                if (conn == null)
                {
                    lock (obj)
                    {
                        if (conn == null)
                        {
                            conn = cf.CreateConnection();
                        }
                    }
                }

                IModel myModel = conn.CreateModel();
                int restart = 0;



                #region 声明队列

                #region MQ信息
                // Counts live listeners of this class, decremented on the restart path.
                Interlocked.Increment(ref sum);
                PosServer.BLL.GLog.WriteLog2("mq sum=" + sum.ToString());
                #endregion

                Dictionary<string, object> arguments = new Dictionary<string, object>
                {
                    {"x-message-ttl", 60 * ttl * 1000 }
                };
                try
                {
                    myModel.QueueDeclare(autocode, false, false, false, arguments);
                    myModel.BasicQos(0, 5, false);
                    // Here the subscription is created only after the duplicate check passes.
                    if (!dic.ContainsKey(autocode))
                    {
                        AddServer server = new AddServer(new Subscription(myModel, autocode));
                        dic.TryAdd(autocode, server);
                        // Blocks until the subscription is closed or the connection breaks; the
                        // return is then treated as a restart.
                        server.MainLoop();
                        restart = 1;
                    }
                    else
                    {
                        restart = 0;
                    }
                }
                catch (Exception ex)
                {
                    restart = 1;
                    LogUtils.Log(autocode, "autocode:" + autocode + " ex:" + ex.Message);

                }
                myModel.Dispose();
                #endregion

                #region 循环
                if (restart == 1)
                {
                    #region MQ信息
                    Interlocked.Decrement(ref sum);
                    PosServer.BLL.GLog.WriteLog2("--mq sum=" + sum.ToString());
                    #endregion

                    LogUtils.Log(autocode, "autocode:" + autocode + " 网络中断，1秒后重新发起");


                    // Removed before looping back so the next pass can register again.
                    if (dic.ContainsKey(autocode))
                    {
                        dic.TryRemove(autocode, out _);
                    }

                    DataTable dt = _liteDal.SelectByUserActive();
                    bool start = false;
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        // An exact match: the queue name is the auth code itself, with no suffix.
                        if (dt.Rows[i]["auth_code"].ToString() == autocode && dt.Rows[i]["active"].ToString() == "1")
                        {
                            start = true; break;
                        }
                    }
                    if (!start)
                    {
                        return;
                    }
                    // A 200 ms pause before the next connection attempt.
                    Thread.Sleep(200);

                    goto begin;
                }
                #endregion

            }
            catch (Exception ex1)
            {
                // Connection or channel failure: cleanup, active check, then a 5-second wait.
                LogUtils.Log(autocode, "autocode:" + autocode + " ex:" + ex1.Message);

                if (dic.ContainsKey(autocode))
                {
                    dic.TryRemove(autocode, out _);
                }

                //循环查看数据库是否有这个门店
                //存在则start()


                DataTable dt = _liteDal.SelectByUserActive();
                bool start = false;
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    // The same exact auth_code match as on the restart path.
                    if (dt.Rows[i]["auth_code"].ToString() == autocode && dt.Rows[i]["active"].ToString() == "1")
                    {
                        start = true; break;
                    }
                }
                if (!start)
                {
                    return;
                }

                // Forces a new connection at begin.
                conn = null;
                Thread.Sleep(5000);

                goto begin;
            }

        }

        /// <summary>
        /// mq关闭
        /// </summary>
        public static void MqClose()
        {
            // Closing ends each MainLoop, and each owning Start then retries if the code is still
            // active.
            foreach (KeyValuePair<string, AddServer> item in dic)
            {
                item.Value.Close();
            }
        }
        /// <summary>
        /// Each key gets a new listener through CreateMq on a long-running thread.
        /// </summary>
        public static void MqRestart()
        {
            foreach (KeyValuePair<string, AddServer> item in dic)
            {
                item.Value.Close();
                Task.Factory.StartNew(() => CreateMq(item.Key), TaskCreationOptions.LongRunning);
            }
        }

        /// <summary>
        /// Uses MQHelper's overload without a factory. The fixed TTL of 60 * 30 * 1000 = 1,800,000
        /// ms equals Start's default of 30 minutes; a queue declared by Start with another ttl
        /// would make this declaration fail.
        /// </summary>
        public static void CreateMq(string authcode)
        {

            IConnection conn = MQHelper.CreateMQConnectionInPoolNew();
            IModel model = conn.CreateModel();

            Dictionary<string, object> arguments = new Dictionary<string, object>
            {
                {"x-message-ttl", 60 * 30 * 1000 }
            };
            model.QueueDeclare(authcode, false, false, false, arguments);
            // Called while the channel from this connection is still used by the subscription.
            MQHelper.ResetMQConnectionToFree(conn);

            AddServer server = new AddServer(new Subscription(model, authcode));

            // Replaces any existing server for the key and resets its error counter to 0.
            if (dic.ContainsKey(authcode))//如果存在线程
            {
                try
                {
                    //移除
                    dic.TryRemove(authcode, out _);

                    err_count_dic.TryRemove(authcode, out _);
                }
                catch { }
            }
            //新建
            dic.TryAdd(authcode, server);

            err_count_dic.TryAdd(authcode, 0);

            //开始线程
            server.MainLoop();
            model.Dispose();

        }

        public AddServer(Subscription sub) : base(sub)  { }

        public static object obj = new object();

        public static object obj2 = new object();

        private static ConfigDal _liteDal = new ConfigDal();

        #region HandleStreamMessageCall
        //消息数量
        private static int i = 0;

        public override void HandleStreamMessageCall(IStreamMessageBuilder replyWriter, bool isRedelivered, IBasicProperties requestProperties, object[] args)
        {
            try
            {
                i = 1;
                // Wait keeps requests sequential on this subscription, and errors arrive in the
                // catch as AggregateException.
                Task.Factory.StartNew(() =>
                {
                    string _stemp = "args is null";
                    if (args != null)
                    {
                        Console.Out.WriteLine(args[0].ToString());
                        RMQRequest request = JsonConvert.DeserializeObject<RMQRequest>(args[0].ToString());
                        Request<object> requestTemp = JsonConvert.DeserializeObject<Request<object>>(request.JStr);
                        // Logs under the request's ShopID, so each shop's traffic goes to its own
                        // daily file; LogUtils replaces characters that are invalid in file names.
                        LogUtils.Log(requestTemp.ShopID, string.Format("receive data: {0}", request.JStr));
                        byte[] rbyte = PosService3.WebWorkCall(System.Text.Encoding.UTF8.GetBytes(request.JStr), request.ClassName, request.ActionName, requestTemp.ShopID);
                        string returnData = System.Text.Encoding.UTF8.GetString(rbyte);
                        LogUtils.Log(requestTemp.ShopID, string.Format("response data: {0}", returnData));
                        _stemp = returnData;
                    }
                    replyWriter.WriteObject(_stemp);
                }).Wait();
            }
            catch (Exception ex2)
            {
                // Errors go to the empty-code "_" file, not the shop's file.
                LogUtils.Log("", "HandleStreamMessageCall ex:" + ex2.Message + "入参：" + args[0].ToString());
            }
        }
        #endregion

        #region HandleCast
        /// <summary>
        /// Console-only, as in the other classes.
        /// </summary>
        public override void HandleCast(bool isRedelivered, IBasicProperties requestProperties, byte[] body)
        {
            Console.Out.WriteLine("AddServer received a {0} one-way message.",
                isRedelivered ? "redelivered" : "new");
            DebugUtil.DumpProperties(requestProperties, Console.Out, 0);
            DebugUtil.DumpProperties(body, Console.Out, 0);
        }
        #endregion

    }
}

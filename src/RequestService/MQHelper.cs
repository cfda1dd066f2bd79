/*
 * Keeps one process-wide list of idle RabbitMQ connections, guarded by a lock on that list. A
 * caller takes a connection whose client name matches its user, host and virtual host, or gets a
 * newly opened one, and later gives it back with ResetMQConnectionToFree.
 */
using System.Collections.Generic;
using RabbitMQ.Client;
using RabbitMQ.Client.Examples;

namespace RequestService
{
    /// <summary>
    /// AddServer, AddServer_1, AddServer_2 的 MQ 连接池
    /// </summary>
    public class MQHelper
    {
        //空闲连接
        private static List<IConnection> freeConnections = new List<IConnection>();

        /// <summary>
        /// 取一个连到 cf 所指 MQ 的空闲连接, 没有则新建; cf 为空时连 AddServer 的 MQ
        /// </summary>
        public static IConnection CreateMQConnectionInPoolNew(ConnectionFactory cf = null)
        {
            if (cf == null)
            {
                cf = new ConnectionFactory
                {
                    HostName = AddServer.hostName,
                    VirtualHost = AddServer.virtualHost,
                    UserName = AddServer.userName,
                    Password = AddServer.password
                };
            }
            // The name is both the new connection's label and the pool key; for example, user
            // guest, host h and vhost v give guest@h/v.
            string name = cf.UserName + "@" + cf.HostName + "/" + cf.VirtualHost;
            lock (freeConnections)
            {
                // Closed connections are pruned inside the lock, so they are never handed out.
                freeConnections.RemoveAll(c => !c.IsOpen);
                IConnection conn = freeConnections.Find(c => c.ClientProvidedName == name);
                if (conn != null)
                {
                    freeConnections.Remove(conn);
                    return conn;
                }
            }
            // Opened outside the lock; a new connection joins the pool only when it is returned.
            return cf.CreateConnection(name);
        }

        /// <summary>
        /// 连接用完, 放回池中
        /// </summary>
        public static void ResetMQConnectionToFree(IConnection conn)
        {
            lock (freeConnections)
            {
                // The Contains check keeps a connection returned twice from being listed twice.
                if (!freeConnections.Contains(conn))
                {
                    freeConnections.Add(conn);
                }
            }
        }
    }
}

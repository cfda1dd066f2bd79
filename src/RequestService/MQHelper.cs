using System.Collections.Generic;
using RabbitMQ.Client;
using RabbitMQ.Client.Examples;

namespace RequestService
{
    /// <summary>
    /// AddServer 的 MQ 连接池
    /// </summary>
    public class MQHelper
    {
        //空闲连接
        private static List<IConnection> freeConnections = new List<IConnection>();

        /// <summary>
        /// 取一个空闲连接, 没有则新建
        /// </summary>
        public static IConnection CreateMQConnectionInPoolNew()
        {
            lock (freeConnections)
            {
                freeConnections.RemoveAll(c => !c.IsOpen);
                if (freeConnections.Count > 0)
                {
                    IConnection conn = freeConnections[0];
                    freeConnections.RemoveAt(0);
                    return conn;
                }
            }
            ConnectionFactory cf = new ConnectionFactory
            {
                HostName = AddServer.hostName,
                VirtualHost = AddServer.virtualHost,
                UserName = AddServer.userName,
                Password = AddServer.password
            };
            return cf.CreateConnection();
        }

        /// <summary>
        /// 连接用完, 放回池中
        /// </summary>
        public static void ResetMQConnectionToFree(IConnection conn)
        {
            lock (freeConnections)
            {
                if (!freeConnections.Contains(conn))
                {
                    freeConnections.Add(conn);
                }
            }
        }
    }
}

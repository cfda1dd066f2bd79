namespace PosServer.Model
{
    /// <summary>
    /// MQ请求
    /// </summary>
    public interface IRMQRequest
    {
    }

    /// <summary>
    /// MQ响应
    /// </summary>
    public interface IRMQResponse
    {
    }
}

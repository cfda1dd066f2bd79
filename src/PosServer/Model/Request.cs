namespace PosServer.Model
{
    /// <summary>
    /// 请求(JStr)
    /// </summary>
    public class Request<T>
    {
        public string ShopID { get; set; }

        public T Data { get; set; }
    }

    /// <summary>
    /// 没有[Class][Action]Request时的请求参数
    /// </summary>
    public class DefaultRequest
    {
    }
}

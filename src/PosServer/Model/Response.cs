/*
 * Defines the reply envelope of Code, Message and typed Data. A new Response starts with Code
 * SUCCESS, the enum's zero value.
 */
namespace PosServer.Model
{
    public enum Codes
    {
        SUCCESS,
        FAILED
    }

    /// <summary>
    /// 响应
    /// </summary>
    public class Response<T>
    {
        public Codes Code { get; set; }

        public string Message { get; set; }

        public T Data { get; set; }
    }

    public class DefaultResponse
    {
    }
}

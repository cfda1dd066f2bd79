namespace PosServer.Model
{
    /// <summary>
    /// Member.Query 请求参数
    /// </summary>
    public class MemberQueryRequest
    {
        public string card_id { get; set; }
    }

    /// <summary>
    /// Member.Query 响应
    /// </summary>
    public class MemberQueryResponse
    {
        public string card_id { get; set; }

        public string vip_name { get; set; }
    }
}

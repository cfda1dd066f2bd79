namespace PosServer.BLL
{
    public class BLL
    {
        /// <summary>
        /// true: 使用测试MQ
        /// </summary>
        public static bool wxsf_testurl = false;
    }
}

/*
 * Passes a log string on to LogUtils.WriteLog, always with true as its second argument.
 */
using RequestService;

namespace PosServer.BLL
{
    /// <summary>
    /// 全局日志
    /// </summary>
    public class GLog
    {
        public static void WriteLog2(string str)
        {
            LogUtils.WriteLog(str, true);
        }
    }
}

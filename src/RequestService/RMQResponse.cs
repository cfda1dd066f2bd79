/*
 * Holds a single JStr string behind the IRMQResponse interface.
 */
using PosServer.Model;

namespace RequestService
{
    public class RMQResponse : IRMQResponse
    {
        public string JStr { get; set; }
    }
}

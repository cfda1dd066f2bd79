/*
 * Envelope read from RPC args: target BLL class, action, inner request JSON and timestamp.
 */
using PosServer.Model;
using System;

namespace RequestService
{
    public class RMQRequest : IRMQRequest
    {
        public string ClassName { get; set; }

        public string ActionName { get; set; }

        public string JStr { get; set; }

        public DateTime Timestamp { get; set; }
    }
}

/*
 * Connection settings for one queue manager; MQProxy.InitParameter fills every field from
 * configuration.
 */
using System;

namespace Com.Zalribex.Ixverix
{
    class MQParameter
    {
        public String hostName = "192.168.197.231";
        public int port = 1431;
        public String channelName = "chServerApi";
        public String queueManagerName = "mqManager";
    }
}

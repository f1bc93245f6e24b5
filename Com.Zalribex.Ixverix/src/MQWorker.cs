using System;
using System.Collections.Generic;
using IBM.XMS;

namespace Com.Zalribex.Ixverix
{
    /// <summary>
    /// Holds one connection to a single queue manager, plus one session and one listener thread per
    /// registered queue name.
    /// </summary>
    class MQWorker
    {
        private XMSFactoryFactory factoryFactory = null;
        private IConnectionFactory cf = null;
        public IConnection connectionWMQ = null;
        private ISession sessionWMQ = null;
        private Dictionary<string, ListenerThread> threads = new Dictionary<string, ListenerThread>();
        public void RegisterQueueListener(MQParameter mqParameter ,string queueName, CommonListener.OnMessage callback)
        {
            // A session serves one thread, and its client acknowledge covers every message it has
            // received, so each queue gets a session of its own.
            sessionWMQ = null;
            sessionWMQ = GetDestination(mqParameter);
            // threads.Add throws if the same queue name is registered twice before StopListener
            // clears the map.
            IDestination queueListener = sessionWMQ.CreateQueue(queueName);
            IMessageConsumer consumer = sessionWMQ.CreateConsumer(queueListener);
            CommonListener cl = new CommonListener() { destinationName = queueName, onMessage = callback };
            ListenerThread slThread = new ListenerThread() { commonListener = cl, consumer = consumer, destination = queueListener };
            threads.Add(queueName, slThread);
        }
        /// <summary>
        /// Lazily builds the factory, connection factory, connection and session, and reuses
        /// whichever already exist. The connection factory is kept across reconnects, so its host
        /// settings are fixed by the first call.
        /// </summary>
        public ISession GetDestination(MQParameter param)
        {
            if (factoryFactory == null)
                factoryFactory = XMSFactoryFactory.GetInstance(XMSC.CT_WMQ);

            if (cf == null)
            {
                cf = factoryFactory.CreateConnectionFactory();
                
                cf.SetStringProperty(XMSC.WMQ_HOST_NAME, param.hostName);
                cf.SetIntProperty(XMSC.WMQ_PORT, param.port);
                cf.SetStringProperty(XMSC.WMQ_CHANNEL, param.channelName);
                cf.SetIntProperty(XMSC.WMQ_CONNECTION_MODE, XMSC.WMQ_CM_CLIENT);
                cf.SetStringProperty(XMSC.WMQ_QUEUE_MANAGER, param.queueManagerName);
            }
            if (connectionWMQ == null)
                connectionWMQ = cf.CreateConnection();

            if (sessionWMQ == null)
                sessionWMQ = connectionWMQ.CreateSession(false, AcknowledgeMode.ClientAcknowledge);

            return sessionWMQ;
        }
        public void StartListener()
        {
            //接受消息必须要启动连接。    
            connectionWMQ.Start();
            foreach (ListenerThread lThread in threads.Values)
            {
                lThread.start();
            }
        }
        /// <summary>
        /// Clears runFlg before closing the consumer, so a Receive that fails during the close does
        /// not keep the loop spinning.
        /// </summary>
        public void StopListener()
        {
            foreach (ListenerThread lThread in threads.Values)
            {
                lThread.runFlg = false;
                lThread.consumer.Close();
                lThread.destination.Dispose();
                lThread.commonListener.onMessage = null;
            }
            threads.Clear();
            // Close errors are ignored so the connection is still closed, with the sessions of the
            // other queues, and the fields are reset to null, which forces a fresh connection on the
            // next register.
            try
            {
                sessionWMQ.Dispose();
            }
            catch (Exception)
            {
            }
            try
            {
                connectionWMQ.Close();
            }
            catch (Exception)
            {
            }
            sessionWMQ = null;
            connectionWMQ = null;
        }
        /// <summary>
        /// Reports stopped when no threads are registered or when any single listener has ended.
        /// </summary>
        public bool IsStop()
        {
            if (threads.Count == 0)
            {
                return true;
            }
            foreach (ListenerThread lThread in threads.Values)
            {
                if (!lThread.runFlg)
                {
                    return true;
                }
            }
            return false;
        }
    }
}

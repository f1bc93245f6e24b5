/*
 * Connects to an IBM MQ queue manager in client mode through XMS, attaches listeners to named
 * queues, and hands each incoming message to a caller-supplied delegate as a string. MQProxy
 * builds the factory, connection factory, connection and one session lazily, caching each in a
 * field so later calls reuse them. Every queue listener is created on that shared session.
 * StartListener must come after a listener is registered or GetDestination is called, since only
 * those create the connection it starts.
 */
using System;
using System.Text;

using IBM;
using IBM.XMS;

namespace MqProxyDemo
{
    public class CommonListener
    {
        public String destinationName;
        /// <summary>
        /// Receives the parsed message text; if left null, messages are only written to the
        /// console.
        /// </summary>
        public delegate void OnMessage(string content);

        public OnMessage onMessage = null;

        /// <summary>
        /// XMS calls this for each message delivered to the consumer: it logs the destination and
        /// message, converts the body to a string, then invokes onMessage when it is set.
        /// </summary>
        public void OnMessageCallback(IMessage message)
        {
            Console.Write("this.destinationName:" + destinationName);
            Console.Write(message);
            string msg = MessageParse(message);
            if (null != onMessage)
                onMessage(msg);
        }

        /// <summary>
        /// Text messages return their Text and unknown kinds return the type name plus a note; byte
        /// messages return their bytes as BitConverter.ToString text.
        /// </summary>
        private string MessageParse(IMessage message)
        {
            string content = "te";
            if (message is IBytesMessage)
            {
                IBytesMessage m = (IBytesMessage)message;
                // The array is sized to the whole body, so a single ReadBytes call reads
                // everything.
                byte[] body = new byte[m.BodyLength];
                m.ReadBytes(body);

                // Produces hyphen-separated hex pairs; for example, bytes 0x01, 0xAB become
                // "01-AB".
                content = BitConverter.ToString(body);
            }
            else if (message is ITextMessage)
            {
                ITextMessage m = (ITextMessage)message;
                content = m.Text;
            }
            else
            {
                content = message.GetType().Name + "not support.";
            }
            return content;
        }
    }
    /// <summary>
    /// Holds default connection settings, which RegisterQueueListener uses because it never changes
    /// them.
    /// </summary>
    public class MQParameter
    {
        public String hostName = "192.168.197.231";
        public int port = 1431;
        public String channelName = "chServerApi";
        public String queueManagerName = "mqManager";
    }

    public class MQProxy
    {
        XMSFactoryFactory factoryFactory = null;
        IConnectionFactory cf = null;
        public IConnection connectionWMQ = null;

        ISession sessionWMQ = null;

        /// <summary>
        /// Each object is created only while its field is null, so param takes effect only on the
        /// first call; later calls return the cached session whatever param holds.
        /// </summary>
        public ISession GetDestination(MQParameter param)
        {
            if (null == factoryFactory)
                factoryFactory = XMSFactoryFactory.GetInstance(XMSC.CT_WMQ);

            if (null == cf)
            {
                cf = factoryFactory.CreateConnectionFactory();
                cf.SetStringProperty(XMSC.WMQ_HOST_NAME, param.hostName);
                cf.SetIntProperty(XMSC.WMQ_PORT, param.port);
                cf.SetStringProperty(XMSC.WMQ_CHANNEL, param.channelName);
                // Client mode reaches the queue manager over the network using the host, port and
                // channel set above.
                cf.SetIntProperty(XMSC.WMQ_CONNECTION_MODE, XMSC.WMQ_CM_CLIENT);
                cf.SetStringProperty(XMSC.WMQ_QUEUE_MANAGER, param.queueManagerName);
            }

            if (null == connectionWMQ)
                connectionWMQ = cf.CreateConnection();

            if (null == sessionWMQ)
                sessionWMQ = connectionWMQ.CreateSession(false, AcknowledgeMode.AutoAcknowledge);

            return sessionWMQ;
        }

        public void RegisterQueueListener(string queueName, CommonListener.OnMessage callback)
        {
            IDestination destinationObj;
            IMessageConsumer consumerObj;
            // A fresh default MQParameter matters only when no connection factory exists yet.
            var session = GetDestination(new MQParameter());
            destinationObj = session.CreateQueue(queueName);
            consumerObj = session.CreateConsumer(destinationObj);
            CommonListener listener = new CommonListener() { destinationName = queueName,onMessage = callback};
            // The MessageListener delegate keeps the CommonListener reachable for as long as the
            // consumer holds it.
            consumerObj.MessageListener = new MessageListener(listener.OnMessageCallback);
        }

        public void StartListener()
        {
            // Starts message delivery to every consumer on the connection; connectionWMQ must
            // already have been created.
            connectionWMQ.Start();
        }
    }
}

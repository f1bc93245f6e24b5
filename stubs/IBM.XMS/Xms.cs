// Stand-in for IBM's XMS .NET client, which no registry serves: a small working replacement with
// only the members this project calls. It talks a line protocol of its own over TCP to the stand-in
// queue manager in stubs/QueueManager.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace IBM.XMS
{
    public delegate void MessageListener(IMessage message);

    public enum AcknowledgeMode { AutoAcknowledge, ClientAcknowledge }

    public static class XMSC
    {
        public const int CT_WMQ = 1;
        public const int WMQ_CM_CLIENT = 1;
        public const string WMQ_HOST_NAME = "hostName";
        public const string WMQ_PORT = "port";
        public const string WMQ_CHANNEL = "channel";
        public const string WMQ_CONNECTION_MODE = "connectionMode";
        public const string WMQ_QUEUE_MANAGER = "queueManager";
    }

    public class XMSException : Exception
    {
        public XMSException(string message) : base(message) { }
    }

    public class IllegalStateException : XMSException
    {
        public IllegalStateException(string message) : base(message) { }
    }

    public interface IConnectionFactory
    {
        void SetStringProperty(string name, string value);
        void SetIntProperty(string name, int value);
        IConnection CreateConnection();
    }

    public interface IConnection
    {
        ISession CreateSession(bool transacted, AcknowledgeMode acknowledgeMode);
        void Start();
        void Close();
    }

    public interface ISession : IDisposable
    {
        IDestination CreateQueue(string queueName);
        IMessageConsumer CreateConsumer(IDestination destination);
    }

    public interface IDestination : IDisposable
    {
    }

    public interface IMessageConsumer
    {
        IMessage Receive(long timeout);
        void Close();
        MessageListener MessageListener { get; set; }
    }

    public interface IMessage
    {
        string JMSCorrelationID { get; }
        long JMSTimestamp { get; }
        string JMSType { get; }
        void Acknowledge();
    }

    public interface ITextMessage : IMessage
    {
        string Text { get; }
    }

    public interface IBytesMessage : IMessage
    {
        long BodyLength { get; }
        int ReadBytes(byte[] array);
    }

    public class XMSFactoryFactory
    {
        /// <summary>
        /// This stub ignores connectionType and returns a new factory on every call, whereas XMS
        /// returns the factory for the connection type it is given.
        /// </summary>
        public static XMSFactoryFactory GetInstance(int connectionType)
        {
            return new XMSFactoryFactory();
        }

        public IConnectionFactory CreateConnectionFactory()
        {
            return new ConnectionFactory();
        }
    }

    class ConnectionFactory : IConnectionFactory
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        public void SetStringProperty(string name, string value) { properties[name] = value; }

        public void SetIntProperty(string name, int value) { properties[name] = value; }

        public IConnection CreateConnection()
        {
            // A property left unset throws KeyNotFoundException here, where XMS falls back to its
            // defaults. The connection mode is stored but never read.
            return new Connection((string)properties[XMSC.WMQ_HOST_NAME], (int)properties[XMSC.WMQ_PORT],
                (string)properties[XMSC.WMQ_CHANNEL], (string)properties[XMSC.WMQ_QUEUE_MANAGER]);
        }
    }

    /// <summary>
    /// One TCP connection to the queue manager; its consumers share it, one request and reply at a time.
    /// </summary>
    class Connection : IConnection
    {
        private readonly TcpClient client;
        private readonly StreamReader reader;
        private readonly StreamWriter writer;
        internal volatile bool started;
        internal volatile bool closed;

        public Connection(string hostName, int port, string channel, string queueManager)
        {
            client = new TcpClient(hostName, port);
            reader = new StreamReader(client.GetStream(), new UTF8Encoding(false));
            writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
            string reply = Call("HELLO " + queueManager + " " + channel);
            if (reply != "OK")
            {
                client.Close();
                throw new XMSException(reply);
            }
        }

        internal string Call(string request)
        {
            lock (this)
            {
                try
                {
                    writer.WriteLine(request);
                    string reply = reader.ReadLine();
                    if (reply != null)
                        return reply;
                }
                catch (Exception)
                {
                }
                throw new IllegalStateException("The connection to the queue manager is lost.");
            }
        }

        public ISession CreateSession(bool transacted, AcknowledgeMode acknowledgeMode)
        {
            // This stub ignores transacted. In XMS a transacted session delivers messages inside a
            // transaction that Commit or Rollback ends.
            return new Session { connection = this, acknowledgeMode = acknowledgeMode };
        }

        public void Start() { started = true; }

        public void Close()
        {
            closed = true;
            client.Close();
        }
    }

    class Session : ISession
    {
        internal Connection connection;
        internal AcknowledgeMode acknowledgeMode;

        public IDestination CreateQueue(string queueName) { return new Queue { name = queueName }; }

        public IMessageConsumer CreateConsumer(IDestination destination)
        {
            return new Consumer { session = this, queueName = ((Queue)destination).name };
        }

        public void Dispose() { }
    }

    class Queue : IDestination
    {
        internal string name;

        public void Dispose() { }
    }

    class Consumer : IMessageConsumer
    {
        internal Session session;
        internal string queueName;
        private volatile bool closed;
        private MessageListener listener;

        /// <summary>
        /// Asks the queue manager for the queue's next message until one comes or the timeout ends.
        /// </summary>
        public IMessage Receive(long timeout)
        {
            // With a timeout of 0 this stub makes a single attempt and then returns null, whereas
            // XMS, like JMS, waits without limit.
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeout);
            do
            {
                if (closed)
                    return null;
                if (session.connection.closed)
                    throw new IllegalStateException("The connection is closed.");
                if (session.connection.started)
                {
                    string reply = session.connection.Call("GET " + queueName);
                    if (reply != "NONE")
                        return Delivered(reply.Split(' '));
                }
                Thread.Sleep(10);
            } while (DateTime.UtcNow < end);
            return null;
        }

        // MSG id kind timestamp correlationId body, the body in Base64.
        private IMessage Delivered(string[] fields)
        {
            Message message = fields[2] == "bytes" ? new BytesMessage() : (Message)new TextMessage();
            message.connection = session.connection;
            message.id = fields[1];
            message.timestamp = long.Parse(fields[3]);
            message.correlationId = fields[4] == "-" ? null : fields[4];
            message.body = Convert.FromBase64String(fields[5]);
            if (session.acknowledgeMode == AcknowledgeMode.AutoAcknowledge)
                message.Acknowledge();
            return message;
        }

        public void Close() { closed = true; }

        /// <summary>
        /// Setting a listener hands each message to it on a thread of its own, until the consumer
        /// closes or the connection ends.
        /// </summary>
        public MessageListener MessageListener
        {
            get { return listener; }
            set
            {
                listener = value;
                // Each consumer's listener gets its own thread here, so two consumers of one
                // session can run at the same time. XMS calls the listeners of one session one
                // after another.
                new Thread(() =>
                {
                    try
                    {
                        while (!closed)
                        {
                            IMessage message = Receive(100);
                            if (message != null)
                                listener(message);
                        }
                    }
                    catch (IllegalStateException)
                    {
                    }
                }) { IsBackground = true }.Start();
            }
        }
    }

    abstract class Message : IMessage
    {
        internal Connection connection;
        internal string id;
        internal long timestamp;
        internal string correlationId;
        internal byte[] body;

        public string JMSCorrelationID { get { return correlationId; } }

        public long JMSTimestamp { get { return timestamp; } }

        /// <summary>
        /// Always null in this stub, whereas XMS returns the type the sender set.
        /// </summary>
        public string JMSType { get { return null; } }

        public void Acknowledge() { connection.Call("ACK " + id); }
    }

    class TextMessage : Message, ITextMessage
    {
        public string Text { get { return Encoding.UTF8.GetString(body); } }
    }

    class BytesMessage : Message, IBytesMessage
    {
        private int position;

        public long BodyLength { get { return body.Length; } }

        public int ReadBytes(byte[] array)
        {
            int count = Math.Min(array.Length, body.Length - position);
            if (count <= 0)
                return -1;
            Array.Copy(body, position, array, 0, count);
            position += count;
            return count;
        }
    }
}

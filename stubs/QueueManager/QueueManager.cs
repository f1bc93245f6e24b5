// Stand-in for an IBM MQ queue manager, which cannot run here: it keeps named queues in memory and
// serves the stand-in XMS client of stubs/IBM.XMS over a line protocol of its own on a TCP port of
// this machine. Messages are put by typing them on its standard input.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace QueueManagerStandIn
{
    public class QueueManager
    {
        class Message
        {
            public long id;
            public string queueName;
            public string kind;
            public string correlationId;
            public long timestamp;
            public byte[] body;
        }

        private readonly int port;
        private readonly string name;
        private readonly Dictionary<string, LinkedList<Message>> queues = new Dictionary<string, LinkedList<Message>>();
        private readonly List<TcpClient> clients = new List<TcpClient>();
        private TcpListener listener;
        private long lastId;

        public QueueManager(int port, string name)
        {
            this.port = port;
            this.name = name;
        }

        /// <summary>
        /// Usage: QueueManager.exe PORT NAME, then one message a line: QUEUE text|bytes CORRELID|- BODY.
        /// </summary>
        public static void Main(string[] args)
        {
            QueueManager queueManager = new QueueManager(int.Parse(args[0]), args[1]);
            queueManager.Start();
            Console.WriteLine("Queue manager " + args[1] + " on port " + args[0] + ". Put a message a line: QUEUE text|bytes CORRELID|- BODY");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] fields = line.Split(new[] { ' ' }, 4);
                if (fields.Length == 4 && (fields[1] == "text" || fields[1] == "bytes"))
                    queueManager.Put(fields[0], fields[1], fields[2] == "-" ? null : fields[2], Encoding.UTF8.GetBytes(fields[3]));
                else
                    Console.WriteLine("Not put. Form: QUEUE text|bytes CORRELID|- BODY");
            }
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            TcpListener accepting = listener;
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = accepting.AcceptTcpClient();
                        lock (clients)
                            clients.Add(client);
                        new Thread(() => Serve(client)) { IsBackground = true }.Start();
                    }
                }
                catch (Exception)
                {
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Goes away: stops listening and drops every connection. The queues stay for the next Start.
        /// </summary>
        public void Stop()
        {
            listener.Stop();
            lock (clients)
            {
                foreach (TcpClient client in clients)
                {
                    try { client.Client.Shutdown(SocketShutdown.Both); } catch (Exception) { }
                    client.Close();
                }
            }
        }

        /// <summary>
        /// Puts a message at the end of the queue and returns its timestamp, in milliseconds since 1970 (UTC).
        /// </summary>
        public long Put(string queueName, string kind, string correlationId, byte[] body)
        {
            Message message = new Message
            {
                id = Interlocked.Increment(ref lastId),
                queueName = queueName,
                kind = kind,
                correlationId = correlationId ?? "-",
                timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                body = body
            };
            lock (queues)
                Queue(queueName).AddLast(message);
            return message.timestamp;
        }

        public int Depth(string queueName)
        {
            lock (queues)
                return Queue(queueName).Count;
        }

        /// <summary>
        /// Here a queue is created the first time its name is used, whereas a real queue manager
        /// refuses a queue that is not defined.
        /// </summary>
        private LinkedList<Message> Queue(string queueName)
        {
            LinkedList<Message> queue;
            if (!queues.TryGetValue(queueName, out queue))
                queues[queueName] = queue = new LinkedList<Message>();
            return queue;
        }

        /// <summary>
        /// Answers one connection's requests. Messages it took and did not acknowledge go back to the
        /// front of their queues when it ends.
        /// </summary>
        private void Serve(TcpClient client)
        {
            Dictionary<long, Message> held = new Dictionary<long, Message>();
            try
            {
                StreamReader reader = new StreamReader(client.GetStream(), new UTF8Encoding(false));
                StreamWriter writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string[] fields = line.Split(' ');
                    if (fields[0] == "HELLO")
                    {
                        // Only the queue manager name is checked. The channel in HELLO is ignored,
                        // whereas a real queue manager refuses a channel it does not define.
                        writer.WriteLine(fields[1] == name ? "OK" : "No queue manager " + fields[1] + " here.");
                    }
                    else if (fields[0] == "GET")
                    {
                        Message message;
                        lock (queues)
                        {
                            message = Queue(fields[1]).FirstOrDefault();
                            if (message != null)
                                Queue(fields[1]).RemoveFirst();
                        }
                        if (message == null)
                        {
                            writer.WriteLine("NONE");
                            continue;
                        }
                        held[message.id] = message;
                        writer.WriteLine(string.Join(" ", "MSG", message.id, message.kind, message.timestamp,
                            message.correlationId, Convert.ToBase64String(message.body)));
                    }
                    else if (fields[0] == "ACK")
                    {
                        // An unknown or repeated id is still answered OK here.
                        held.Remove(long.Parse(fields[1]));
                        writer.WriteLine("OK");
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                client.Close();
                lock (clients)
                    clients.Remove(client);
                lock (queues)
                {
                    foreach (Message message in held.Values.OrderByDescending(m => m.id))
                        Queue(message.queueName).AddFirst(message);
                }
            }
        }
    }
}

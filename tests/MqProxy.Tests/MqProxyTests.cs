/*
 * Integration tests of the MQProxy library. They run against two in-process queue managers and an
 * HTTP listener that collects receipts, all shared through the StandIns class fixture. The
 * listener tests register a queue with a BlockingCollection, start the static MQProxy, put
 * messages, and wait up to 15 seconds for each one through Next. Every test that starts a proxy
 * stops it in a finally block. Other tests run the demo as a separate mono process, roll the log
 * inside a separate AppDomain, and call AckService and CommonListener directly with hand-made
 * messages.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Com.Zalribex.Ixverix;
using Com.Zalribex.Ixverix.MqProxy.Utils;
using Com.Zalribex.Ixverix.Utils;
using IBM.XMS;
using QueueManagerStandIn;
using Xunit;

namespace MqProxy.Tests
{
    /// <summary>
    /// The stand-in queue managers and the receipt server that MqProxy.cfg.xml of the tests points at.
    /// </summary>
    public class StandIns : IDisposable
    {
        /// <summary>
        /// These ports and names must match the primary and backup in the test configuration. A
        /// wrong name makes the HELLO exchange fail; a wrong port refuses the connection.
        /// </summary>
        public readonly QueueManager primary = new QueueManager(14310, "qmPrimary");
        public readonly QueueManager backup = new QueueManager(14311, "qmBackup");
        /// <summary>
        /// Each POST body the ack server receives ends up here, so a test can wait on it with a
        /// timeout.
        /// </summary>
        public readonly BlockingCollection<string> receipts = new BlockingCollection<string>();
        private readonly HttpListener ackServer = new HttpListener();

        public StandIns()
        {
            primary.Start();
            backup.Start();
            // HttpListener prefixes must end with a slash. This address is where the configured
            // ack URL has to point for receipts to arrive.
            ackServer.Prefixes.Add("http://127.0.0.1:14312/");
            ackServer.Start();
            // Serves requests until Dispose closes the listener. At that point GetContext throws
            // and the catch ends the thread. Closing each response lets the poster's request
            // complete.
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        HttpListenerContext context = ackServer.GetContext();
                        using (StreamReader reader = new StreamReader(context.Request.InputStream))
                            receipts.Add(reader.ReadToEnd());
                        context.Response.Close();
                    }
                }
                catch (Exception)
                {
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            ackServer.Close();
            primary.Stop();
            backup.Stop();
        }
    }

    /// <summary>
    /// Kept apart from the xunit types, for a domain that loads only this assembly and the library.
    /// </summary>
    static class LogInItsOwnDomain
    {
        /// <summary>
        /// A static method, so DoCallBack has no target object to carry across into the other
        /// domain.
        /// </summary>
        public static void LogOnce()
        {
            LogUtil.Log("first line");
        }
    }

    public class MqProxyTests : IClassFixture<StandIns>
    {
        private readonly StandIns standIns;

        public MqProxyTests(StandIns standIns)
        {
            this.standIns = standIns;
        }

        [Fact]
        public void DemoPrintsEachMessageUntilEnter()
        {
            // Moves from the test output folder to the demo's matching one, for example from
            // …/tests/MqProxy.Tests/bin/Debug/ to …/MqProxyDemo/bin/Debug/. This relies on the two
            // projects sharing that layout.
            string demoDir = AppDomain.CurrentDomain.BaseDirectory.Replace(Path.Combine("tests", "MqProxy.Tests"), "MqProxyDemo");
            // A separate queue manager on port 1431 named mqManager, apart from the fixture's two,
            // for the demo process to reach. It is stopped in the finally block.
            QueueManager queueManager = new QueueManager(1431, "mqManager");
            queueManager.Start();
            // Input is redirected so the test can press Enter with an empty line; output is
            // redirected so the printed lines can be watched.
            ProcessStartInfo start = new ProcessStartInfo("mono", "MqProxyDemo.exe Q.DEMO")
            {
                WorkingDirectory = demoDir,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            using (Process demo = Process.Start(start))
            {
                try
                {
                    StringBuilder output = new StringBuilder();
                    // Output lines arrive on another thread, hence the lock on the StringBuilder
                    // here and in the check below.
                    demo.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
                    demo.BeginOutputReadLine();
                    queueManager.Put("Q.DEMO", "text", null, Utf8("hello demo"));
                    Assert.True(Eventually(() => { lock (output) return output.ToString().Contains("Q.DEMO: hello demo"); }));
                    // The empty line ends the demo's wait for Enter; the process then has 10
                    // seconds to exit.
                    demo.StandardInput.WriteLine();
                    Assert.True(demo.WaitForExit(10000));
                }
                finally
                {
                    // Kills the demo if an assertion failed before it exited, so no process is
                    // left running.
                    if (!demo.HasExited)
                        demo.Kill();
                    queueManager.Stop();
                }
            }
        }

        [Fact]
        public void PrimaryMessagesReachTheirHandlersAndAreAcknowledged()
        {
            BlockingCollection<string> texts = Listen("Q.TEXT");
            BlockingCollection<string> bytes = Listen("Q.BYTES");
            MQProxy.StartListener();
            try
            {
                standIns.primary.Put("Q.TEXT", "text", null, Utf8("hello"));
                // The é takes two bytes in UTF-8. The expected value requires the bytes message to
                // be handed on as its UTF-8 text.
                standIns.primary.Put("Q.BYTES", "bytes", null, Utf8("héllo bytes"));
                Assert.Equal("hello", Next(texts));
                Assert.Equal("héllo bytes", Next(bytes));
            }
            finally
            {
                MQProxy.StopListener();
            }
            // The queue manager puts unacknowledged messages back on their queue when a connection
            // ends. A depth of 0 after stopping therefore means both messages were acknowledged,
            // and the empty collections mean neither arrived twice.
            Assert.Equal(0, standIns.primary.Depth("Q.TEXT") + standIns.primary.Depth("Q.BYTES"));
            Assert.Equal(0, texts.Count + bytes.Count);
        }

        [Fact]
        public void BackupMessagesReachTheHandler()
        {
            BlockingCollection<string> received = Listen("Q.BACKUP");
            MQProxy.StartListener();
            try
            {
                // Put only on the backup, so the handler gets it only if the proxy listens there
                // too.
                standIns.backup.Put("Q.BACKUP", "text", null, Utf8("from backup"));
                Assert.Equal("from backup", Next(received));
            }
            finally
            {
                MQProxy.StopListener();
            }
        }

        [Fact]
        public void ReceiptIsPostedForAMessageHandedOn()
        {
            BlockingCollection<string> received = Listen("Q.RECEIPT");
            MQProxy.StartListener();
            try
            {
                // Put returns the timestamp it stored, from which the expected operTime is built.
                long timestamp = standIns.primary.Put("Q.RECEIPT", "text", "corr-42", Utf8("paid"));
                Assert.Equal("paid", Next(received));
                // Milliseconds since 1970 in UTC, so a timestamp of 0 would give
                // 1970-01-01T00:00:00.000.
                string operTime = DateTimeOffset.FromUnixTimeMilliseconds(timestamp).UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fff");
                string receipt = null;
                // Receipts posted by other tests may still be waiting in the shared collection.
                // This skips them until one names Q.RECEIPT, failing if 15 seconds pass with none.
                while (receipt == null || !receipt.Contains("Q.RECEIPT"))
                    Assert.True(standIns.receipts.TryTake(out receipt, 15000));
                // The whole text must match, including the space after each comma and the domain
                // from the test configuration.
                Assert.Equal("{\"queue\":\"Q.RECEIPT\", \"localTransId\":\"corr-42\", \"operTime\":\"" + operTime + "\", \"domain\":\"test.domain\"}", receipt);
            }
            finally
            {
                MQProxy.StopListener();
            }
        }

        [Fact]
        public void NoReceiptWithoutAckUrlAndAFailedPostIsLogged()
        {
            string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs", "MqProxy.log");
            // Writing one line first makes sure the log exists. Its length then marks where this
            // test's own lines start.
            LogUtil.Log("receipt rules");
            long logged = new FileInfo(log).Length;
            // CfgHelper.Instance is shared with the other tests, so the URL is put back in the
            // finally block.
            string ackUrl = CfgHelper.Instance.AckUrl;
            try
            {
                CfgHelper.Instance.AckUrl = "";
                AckService.CallServer("Q.NO.RECEIPT", new PlainMessage());
                // No scheme, and port 1, where nothing listens; this post is expected to fail and
                // be logged.
                CfgHelper.Instance.AckUrl = "127.0.0.1:1/ack";
                AckService.CallServer("Q.REFUSED", new PlainMessage());
                // A plain TCP listener that reads only the first byte. 0x16 is the TLS handshake
                // record type, so it proves an https URL starts TLS. The handshake then fails, and
                // that failure is logged.
                TcpListener tlsServer = new TcpListener(IPAddress.Loopback, 14313);
                tlsServer.Start();
                Task<int> firstByte = Task.Run(() => { using (TcpClient client = tlsServer.AcceptTcpClient()) return client.GetStream().ReadByte(); });
                CfgHelper.Instance.AckUrl = "https://127.0.0.1:14313/ack";
                AckService.CallServer("Q.TLS", new PlainMessage());
                tlsServer.Stop();
                Assert.True(firstByte.Wait(5000));
                Assert.Equal(0x16, firstByte.Result);
            }
            finally
            {
                CfgHelper.Instance.AckUrl = ackUrl;
            }
            string added = File.ReadAllText(log).Substring((int)logged);
            // Exactly two error lines: the refused post and the failed TLS post. The empty URL
            // must add none.
            Assert.Equal(2, added.Split('\n').Count(line => line.Contains("Call ack server error")));
        }

        [Fact]
        public void ListeningResumesWhenThePrimaryIsBack()
        {
            BlockingCollection<string> received = Listen("Q.RECONNECT");
            MQProxy.StartListener();
            try
            {
                standIns.primary.Put("Q.RECONNECT", "text", null, Utf8("before"));
                Assert.Equal("before", Next(received));
                // Stop drops the proxy's connection. After 1.5 seconds the manager is back on the
                // same port with its queues intact, and the second message is expected to arrive
                // without any new call to StartListener.
                standIns.primary.Stop();
                Thread.Sleep(1500);
                standIns.primary.Start();
                standIns.primary.Put("Q.RECONNECT", "text", null, Utf8("after"));
                Assert.Equal("after", Next(received));
            }
            finally
            {
                MQProxy.StopListener();
            }
        }

        [Fact]
        public void ListeningStopsAndStartsAgain()
        {
            BlockingCollection<string> received = Listen("Q.RESTART");
            MQProxy.StartListener();
            MQProxy.StopListener();
            // Put after the stop; a depth of 1 a second later shows the stopped proxy took
            // nothing.
            standIns.primary.Put("Q.RESTART", "text", null, Utf8("while stopped"));
            Thread.Sleep(1000);
            Assert.Equal(1, standIns.primary.Depth("Q.RESTART"));
            // A further start and stop before the last start checks that repeated cycles still
            // deliver the message left waiting.
            MQProxy.StartListener();
            MQProxy.StopListener();
            MQProxy.StartListener();
            try
            {
                Assert.Equal("while stopped", Next(received));
            }
            finally
            {
                MQProxy.StopListener();
            }
        }

        [Fact]
        public void LogIsRolledAtStartAndTenCopiesAreKept()
        {
            // The trailing separator makes the folder usable as the new domain's ApplicationBase.
            string dir = Path.Combine(Path.GetTempPath(), "mqproxy-log-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
            string logs = Path.Combine(dir, "Logs");
            Directory.CreateDirectory(logs);
            // The new domain loads only these two assemblies, which contain LogInItsOwnDomain and
            // LogUtil.
            foreach (Assembly assembly in new[] { typeof(MqProxyTests).Assembly, typeof(MQProxy).Assembly })
                File.Copy(assembly.Location, Path.Combine(dir, Path.GetFileName(assembly.Location)));
            // One byte over 10 × 1024 × 1024, so the log is expected to be rolled on the first
            // write.
            File.WriteAllBytes(Path.Combine(logs, "MqProxy.log"), new byte[10 * 1024 * 1024 + 1]);
            // Eleven old copies, old0 one day old through old10 eleven days old. Add the rolled
            // log and that makes twelve; keeping ten means the two oldest, old9 and old10, must
            // go.
            for (int i = 0; i < 11; i++)
            {
                string copy = Path.Combine(logs, "MqProxy-old" + i + ".log");
                File.WriteAllText(copy, "");
                File.SetLastWriteTime(copy, DateTime.Now.AddDays(-1 - i));
            }
            // A domain of its own, based in that folder, so that LogUtil's own code finds the log there.
            AppDomain domain = AppDomain.CreateDomain("log", null, new AppDomainSetup { ApplicationBase = dir });
            domain.DoCallBack(LogInItsOwnDomain.LogOnce);
            AppDomain.Unload(domain);
            string[] copies = Directory.GetFiles(logs, "MqProxy-*.log").Select(Path.GetFileName).ToArray();
            // The fresh log holds only the "first line" entry.
            Assert.True(new FileInfo(Path.Combine(logs, "MqProxy.log")).Length < 100);
            Assert.Equal(10, copies.Length);
            Assert.DoesNotContain("MqProxy-old9.log", copies);
            Assert.DoesNotContain("MqProxy-old10.log", copies);
            // Exactly one copy has the full size: the log that was just rolled.
            Assert.Single(copies, copy => new FileInfo(Path.Combine(logs, copy)).Length == 10 * 1024 * 1024 + 1);
            Directory.Delete(dir, true);
        }

        [Fact]
        public void DemoProxyDeliversTextAndBytes()
        {
            MqProxyDemo.MQProxy proxy = new MqProxyDemo.MQProxy();
            // This demo proxy gets the primary's address directly instead of reading it from
            // configuration.
            proxy.GetDestination(new MqProxyDemo.MQParameter { hostName = "127.0.0.1", port = 14310, queueManagerName = "qmPrimary" });
            BlockingCollection<string> received = new BlockingCollection<string>();
            proxy.RegisterQueueListener("Q.DEMO.TEXT", content => received.Add(content));
            proxy.RegisterQueueListener("Q.DEMO.BYTES", content => received.Add(content));
            proxy.StartListener();
            try
            {
                standIns.primary.Put("Q.DEMO.TEXT", "text", null, Utf8("hello"));
                Assert.Equal("hello", Next(received));
                standIns.primary.Put("Q.DEMO.BYTES", "bytes", null, new byte[] { 1, 171, 255 });
                // A bytes message arrives in dashed hex form: 1, 171 and 255 give "01-AB-FF".
                Assert.Equal("01-AB-FF", Next(received));
            }
            finally
            {
                // The demo proxy is shut down by closing its connection.
                proxy.connectionWMQ.Close();
            }
        }

        [Fact]
        public void CommonListenerHandsOnOnlyWhatItCanRead()
        {
            BlockingCollection<string> received = new BlockingCollection<string>();
            // Built directly, with no queue manager, so each callback can be given a hand-made
            // message.
            CommonListener listener = new CommonListener { destinationName = "Q.RULES", onMessage = content => received.Add(content) };
            listener.OnMessageCallback(new EmptyTextMessage());
            listener.OnMessageCallback(new PlainMessage());
            listener.OnMessageCallback(new PlainMessage { JMSType = "custom" });
            // Of the three messages, only one leads to a hand-off, and its text is "not support.".
            Assert.Equal(new[] { "not support." }, received.ToArray());
        }

        /// <summary>
        /// Implements only IMessage, so it is neither a text nor a bytes message. JMSType can be
        /// set to vary the case.
        /// </summary>
        private class PlainMessage : IMessage
        {
            public string JMSCorrelationID { get { return null; } }
            public long JMSTimestamp { get { return 0; } }
            public string JMSType { get; set; }
            public void Acknowledge() { }
        }

        private class EmptyTextMessage : PlainMessage, ITextMessage
        {
            public string Text { get { return ""; } }
        }

        /// <summary>
        /// Registers the handler with the static MQProxy; call it before StartListener.
        /// </summary>
        private static BlockingCollection<string> Listen(string queueName)
        {
            BlockingCollection<string> received = new BlockingCollection<string>();
            MQProxy.RegisterQueueListener(queueName, content => received.Add(content));
            return received;
        }

        private static string Next(BlockingCollection<string> received)
        {
            string content;
            Assert.True(received.TryTake(out content, 15000), "No message arrived.");
            return content;
        }

        /// <summary>
        /// Polls up to 200 times, 100 ms apart (about 20 seconds), then checks once more so a
        /// change during the last sleep still counts.
        /// </summary>
        private static bool Eventually(Func<bool> condition)
        {
            for (int i = 0; i < 200 && !condition(); i++)
                Thread.Sleep(100);
            return condition();
        }

        private static byte[] Utf8(string text)
        {
            return Encoding.UTF8.GetBytes(text);
        }
    }
}

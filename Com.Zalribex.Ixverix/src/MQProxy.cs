/*
 * Static entry point that keeps queue listeners running against a primary queue manager and, when
 * configured, a replica. Callers register a callback per queue name, then StartListener builds one
 * MQWorker per queue for each server, all feeding the same callback, and starts a monitor thread.
 * Every 500 ms that thread rebuilds any worker whose listener has stopped, and StopListener makes
 * it close all workers and exit. The worker dictionaries are filled before the monitor starts and
 * are afterwards touched only by it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Com.Zalribex.Ixverix.MqProxy.Utils;

namespace Com.Zalribex.Ixverix
{
    public class MQProxy
    {
        private static MQParameter mqParameter = null;
        private static MQParameter replicaParameter = null;
        /// <summary>
        /// Queue name to callback; the only source of queue names for both worker sets and for
        /// reconnects.
        /// </summary>
        private static Dictionary<string, CommonListener.OnMessage> Listeners = new Dictionary<string, CommonListener.OnMessage>();
        private static Dictionary<string, MQWorker> mqWorkers = new Dictionary<string, MQWorker>();
        private static Dictionary<string, MQWorker> replicaWorkers = new Dictionary<string, MQWorker>();
        private static Thread thread = null;
        /// <summary>
        /// Written by StopListener on the caller thread and polled by the monitor every 500 ms.
        /// </summary>
        private static bool toStop = false;
        public static void RegisterQueueListener(string queueName, CommonListener.OnMessage callback)
        {
            // The first registration for a queue name wins; later ones are ignored. Registering
            // after StartListener has no effect until the next StartListener.
            if (!Listeners.ContainsKey(queueName))
            {
                Listeners.Add(queueName, callback);
            }
        }
        public static void StartListener()
        {
            // A second call while running returns at once.
            if (thread != null)
            {
                return;
            }
            toStop = false;
            // Configuration is read before any worker exists, so an empty or non-numeric port
            // string throws FormatException here and nothing is started; a null one, as when the
            // config file is absent, converts to 0.
            InitParameter();
            foreach (string queueName in Listeners.Keys)
            {
                MQWorker mqWorker = new MQWorker();
                mqWorker.RegisterQueueListener(mqParameter, queueName, Listeners[queueName]);
                mqWorker.StartListener();
                mqWorkers.Add(queueName, mqWorker);
            }
            // Replica workers share the same callbacks, so a message from either server reaches
            // the same delegate.
            if(replicaParameter != null)
            {
                foreach (string queueName in Listeners.Keys)
                { 
                    MQWorker replicaWorker = new MQWorker();
                    replicaWorker.RegisterQueueListener(replicaParameter, queueName, Listeners[queueName]);
                    replicaWorker.StartListener();
                    replicaWorkers.Add(queueName, replicaWorker);
                }
            }
            // The monitor starts only after every worker has been added, so it never sees a
            // half-filled dictionary.
            thread = new Thread(run);
            thread.Start();
        }
        public static void StopListener()
        {
            if (thread == null)
            {
                return;
            }
            // Raises the flag and waits for the monitor thread, which closes the workers within
            // about 500 ms, so that a following StartListener finds none left.
            toStop = true;
            thread.Join();
            thread = null;
        }
        private static void InitParameter()
        {
            mqParameter = new MQParameter()
            {
                hostName = CfgHelper.Instance.IbmHostName,
                port = Convert.ToInt32(CfgHelper.Instance.IbmHostPort),
                channelName = CfgHelper.Instance.IbmChannelName,
                queueManagerName = CfgHelper.Instance.IbmMqManagerName
            };
            // A replica is set up only when ReplicaHostName is non-empty; its port follows the
            // same conversion rules as the primary's.
            if(!String.IsNullOrEmpty(CfgHelper.Instance.ReplicaHostName))
            {
                replicaParameter = new MQParameter()
                {
                    hostName = CfgHelper.Instance.ReplicaHostName,
                    port = Convert.ToInt32(CfgHelper.Instance.ReplicaHostPort),
                    channelName = CfgHelper.Instance.ReplicaChannelName,
                    queueManagerName = CfgHelper.Instance.ReplicaMqManagerName
                };
            }
        }
        private static void run()
        {
            while (true)
            {
                try
                {
                    Thread.Sleep(500);
                    // Stopping is checked before reconnects, so a worker found dead in the same
                    // tick is closed rather than rebuilt.
                    if (toStop)
                    {
                        foreach (MQWorker mqWorker in mqWorkers.Values)
                        {
                            mqWorker.StopListener();
                        }
                        foreach (MQWorker mqWorker in replicaWorkers.Values)
                        {
                            mqWorker.StopListener();
                        }
                        mqWorkers.Clear();
                        replicaWorkers.Clear();
                        return;
                    }
                    foreach (string queueName in mqWorkers.Keys)
                    {
                        MQWorker mqWorker = mqWorkers[queueName];
                        if (mqWorker != null)
                        {
                            // A worker whose register failed holds no listener threads, so IsStop
                            // stays true and the rebuild is retried on the next tick, the
                            // exception landing in the catch below.
                            if (mqWorker.IsStop())
                            {
                                Console.Write("------re connect . ------ \r\n");
                                mqWorker.StopListener();
                                Thread.Sleep(200);
                                // Every worker is created for a single queue and listens to it alone.
                                mqWorker.RegisterQueueListener(mqParameter, queueName, Listeners[queueName]);
                                mqWorker.StartListener();
                            }
                        }
                    }
                    foreach (string queueName in replicaWorkers.Keys)
                    {
                        MQWorker mqWorker = replicaWorkers[queueName];
                        if (mqWorker != null)
                        {
                            if (mqWorker.IsStop())
                            {
                                Console.Write("------replicaWorker reconnect . ------ \r\n");
                                mqWorker.StopListener();
                                Thread.Sleep(200);
                                mqWorker.RegisterQueueListener(replicaParameter, queueName, Listeners[queueName]);
                                mqWorker.StartListener();
                            }
                        }
                    }
                }                
                catch (Exception ex)
                {
                    // Any error ends only the current tick: workers not yet checked wait for the
                    // next pass, and the loop keeps running.
                    Console.Write(ex.Message);
                }
            }
        }
    }
}

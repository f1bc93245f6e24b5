/*
 * Polls one XMS consumer on its own thread and passes each received message to a CommonListener,
 * acknowledging it after the callback returns.
 */
using IBM.XMS;
using System;
using System.Threading;

namespace Com.Zalribex.Ixverix
{
    public class ListenerThread:OpenThread
    {
        public IDestination destination;
        public IMessageConsumer consumer;
        public CommonListener commonListener;
        /// <summary>
        /// Cleared by MQWorker.StopListener or by an IllegalStateException below; MQWorker.IsStop
        /// reads it to spot a dead listener.
        /// </summary>
        public bool runFlg = true;
        public override void run()
        {
            while (runFlg)
            {
                try
                {
                    // Waits at most 100 ms, so a cleared runFlg is noticed quickly; null means
                    // nothing arrived.
                    IMessage message = consumer.Receive(TIMEOUTTIME);
                    if (message != null)
                    {
                        commonListener.OnMessageCallback(message);
                        // If the callback throws, this is skipped and the message stays
                        // unacknowledged.
                        message.Acknowledge();
                    }                    
                }
                catch (IllegalStateException ex)
                {
                    Console.Write("IBM.XMS.IllegalStateException:" + ex.Message);
                    Utils.LogUtil.Log("IBM.XMS.IllegalStateException:" + ex.Message);
                    // Ends the loop for good; the MQProxy monitor then rebuilds the worker.
                    runFlg = false;
                }
                catch (Exception objE)
                {
                    Console.Write(objE.Message);
                    Utils.LogUtil.Log("[ListenerThread异常]:" + objE.Message);                    
                    // Other errors keep the loop alive, pausing 200 ms between attempts.
                    Thread.Sleep(200);
                }
            }
        }
        private const int TIMEOUTTIME = 100;
    }
}

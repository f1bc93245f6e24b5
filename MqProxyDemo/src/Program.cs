using System;

namespace MqProxyDemo
{
    class Program
    {
        /// <summary>
        /// Listens on the queues named on the command line and prints each message's text until
        /// Enter is pressed or the input ends.
        /// </summary>
        static void Main(string[] args)
        {
            foreach (string queueName in args)
            {
                Com.Zalribex.Ixverix.MQProxy.RegisterQueueListener(queueName, content => Console.WriteLine(queueName + ": " + content));
            }
            Com.Zalribex.Ixverix.MQProxy.StartListener();
            Console.WriteLine("Listening on " + string.Join(", ", args) + ". Press Enter to stop.");
            Console.ReadLine();
            Com.Zalribex.Ixverix.MQProxy.StopListener();
        }
    }
}

/*
 * Turns one received XMS message into a string and hands it to the registered callback, while a
 * separate thread reports the message to the acknowledgement service. MessageParse picks the
 * string by message type, and OnMessageCallback fires the callback and the report only when that
 * string is not empty.
 */
using IBM.XMS;
using System;
using System.Text;
using System.Threading;

namespace Com.Zalribex.Ixverix
{
    public class CommonListener
    {
        public string destinationName;
        public OnMessage onMessage = null;
        public void OnMessageCallback(IMessage message)
        {
            Console.Write("this.destinationName:" + this.destinationName);
            Console.Write(message);
            String rtnString = MessageParse(message);
            // Clearing onMessage, as a stopping worker does, suppresses both steps. The report
            // thread runs alongside the callback, which runs on the caller's thread, so the report
            // may finish first.
            if (onMessage != null && !string.IsNullOrEmpty(rtnString))
            {
                Thread t = new Thread(
                    () => AckService.CallServer(this.destinationName, message)
                    );
                t.Start();
                onMessage.Invoke(rtnString);
            }
        }

        public delegate void OnMessage(String content);

        private String MessageParse(IMessage message)
        {
            String rtnString = "not support.";
            if (message is IBytesMessage)
            {
                IBytesMessage msg = (IBytesMessage)message;
                // The body is decoded as UTF-8 whatever encoding the sender used.
                byte[] bytes = new byte[msg.BodyLength];
                msg.ReadBytes(bytes);
                rtnString = System.Text.Encoding.UTF8.GetString(bytes);
            }
            else if (message is ITextMessage)
            {
                ITextMessage msg = (ITextMessage)message;
                rtnString = msg.Text;
            }
            else if (message != null)
            {
                // Any other message with no JMSType yields an empty string, so it gets neither
                // callback nor report.
                if (message.JMSType == null)
                {
                    rtnString = "";
                }
            }
            else
            {
                rtnString = message.GetType().Name + " not support.";
            }
            return rtnString;
        }
    }
}

/*
 * Reports a consumed queue message to an HTTP acknowledgement endpoint named in configuration.
 * CallServer reads the URL and domain from CfgHelper and builds a small JSON body from the queue
 * name, the message's correlation ID and its timestamp. It posts that body through HttpHelper with
 * short timeouts, logs a non-OK status to the console and LogUtil, and prints the elapsed time.
 */
using System;
using System.Text;
using IBM.XMS;
using System.Diagnostics;
using Com.Zalribex.Ixverix.MqProxy.Utils;

namespace Com.Zalribex.Ixverix
{
    public class AckService
    {
        public static void CallServer(string destinationName, IMessage message)
        {
            Stopwatch watch = new Stopwatch();
            watch.Start();
            string ackUrl = CfgHelper.Instance.AckUrl;
            // With no AckUrl configured the call does nothing, not even the timing output.
            if (string.IsNullOrEmpty(ackUrl))
            {
                return;
            }
            if (!ackUrl.StartsWith("http://") && !ackUrl.StartsWith("https://"))
            {
                ackUrl = "http://" + ackUrl;
            }
            // Values are written in as they stand, and a null correlation ID becomes an empty
            // string.
            string param = String.Format("\"queue\":\"{0}\", \"localTransId\":\"{1}\", \"operTime\":\"{2}\", \"domain\":\"{3}\"", destinationName, message.JMSCorrelationID == null ? "" : message.JMSCorrelationID, longToDateStr(message.JMSTimestamp), CfgHelper.Instance.Domain);
            param = "{" + param + "}";
            HttpHelper _http = new HttpHelper();
            HttpItem item = new HttpItem()
            {
                URL = ackUrl, //URL     必需项
                Method = "post",//URL     可选项 默认为Get
                IsToLower = false,//得到的HTML代码是否转成小写     可选项默认转小写
                Postdata = param,//Post数据     可选项GET时不需要写
                PostEncoding=Encoding.UTF8,//Post的数据格式默认为UTF-8     可选项 
                Timeout = 1000, //连接超时时间 可用于设置Connection超时时间。     可选项默认为100000
                ReadWriteTimeout = 3000, //写入Post数据超时时间     可选项默认为30000
                ContentType="application/json;charset=UTF-8",//Content-Type标头信息
                ResultType = ResultType.String,//返回数据类型，是Byte还是String     可选项默认为String
                Expect100Continue = false,//Expect100Continue     可选项默认为True
                ProtocolVersion = System.Net.HttpVersion.Version10,  //请求时使用的协议版本     可选项默认为1.1
                KeepAlive = false //长久链接     可选项
            };
            HttpResult result = _http.GetHtml(item);
            // No retry is made, and the listener thread acknowledges the queue message whatever
            // this call returns.
            if (result.StatusCode != System.Net.HttpStatusCode.OK)
            {
                Console.WriteLine("Call ack server error. msg:" + result.Html);
                Utils.LogUtil.Log("Call ack server error. msg:" + result.Html);
            }
            watch.Stop();
            Console.WriteLine("Call ack server 总共花费{0}ms.", watch.Elapsed.TotalMilliseconds);
        }
        /// <summary>
        /// JMSTimestamp counts milliseconds from the Unix epoch in UTC, so 1500 becomes one and a
        /// half seconds past it, printed as seconds "01.500"; the T is a literal and no zone suffix
        /// is added.
        /// </summary>
        private static string longToDateStr(long time)
        {
            DateTime startTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            DateTime date = startTime.AddMilliseconds(time).ToUniversalTime();
            return date.ToString("yyyy-MM-ddTHH:mm:ss.fff");
        }
    }
}

/*
 * Sends one HTTP request described by an HttpItem and returns the status code and body text as an
 * HttpResult. GetHtml copies the item's settings onto an HttpWebRequest, writes the encoded
 * Postdata as the body when there is one, and hands whichever response arrives to ReadResponse. An
 * error status such as 404 or 500 is read the same way as a success. Any other failure leaves
 * StatusCode at 0 and puts the exception message in Html.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace Com.Zalribex.Ixverix.MqProxy.Utils
{
    public enum ResultType
    {
        String
    }

    /// <summary>
    /// The settings of one HTTP request.
    /// </summary>
    public class HttpItem
    {
        public string URL { get; set; }
        public string Method { get; set; }
        public bool IsToLower { get; set; }
        public string Postdata { get; set; }
        public Encoding PostEncoding { get; set; }
        public int Timeout { get; set; }
        public int ReadWriteTimeout { get; set; }
        public string ContentType { get; set; }
        public ResultType ResultType { get; set; }
        public bool Expect100Continue { get; set; }
        public Version ProtocolVersion { get; set; }
        public bool KeepAlive { get; set; }
    }

    /// <summary>
    /// The status code and body of an answer. With no answer at all the status code stays 0 and
    /// Html tells why.
    /// </summary>
    public class HttpResult
    {
        public HttpStatusCode StatusCode { get; set; }
        public string Html { get; set; }
    }

    public class HttpHelper
    {
        public HttpResult GetHtml(HttpItem item)
        {
            HttpResult result = new HttpResult();
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(item.URL);
                // A null Method throws here; the general catch turns that into an error message in
                // Html.
                request.Method = item.Method.ToUpperInvariant();
                request.Timeout = item.Timeout;
                request.ReadWriteTimeout = item.ReadWriteTimeout;
                request.ContentType = item.ContentType;
                request.ServicePoint.Expect100Continue = item.Expect100Continue;
                request.ProtocolVersion = item.ProtocolVersion;
                request.KeepAlive = item.KeepAlive;
                // An empty Postdata still opens the request stream and sends a body of length 0.
                // PostEncoding must be set whenever Postdata is set, or the failure ends in the
                // general catch.
                if (item.Postdata != null)
                {
                    byte[] data = item.PostEncoding.GetBytes(item.Postdata);
                    // The length is the encoded byte count, not the character count: "é" is one
                    // character but two bytes in UTF-8.
                    request.ContentLength = data.Length;
                    using (Stream stream = request.GetRequestStream())
                    {
                        stream.Write(data, 0, data.Length);
                    }
                }
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    ReadResponse(response, result);
                }
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse)
            {
                using (HttpWebResponse response = (HttpWebResponse)ex.Response)
                {
                    ReadResponse(response, result);
                }
            }
            catch (Exception ex)
            {
                result.Html = ex.Message;
            }
            if (item.IsToLower)
            {
                // ToLower uses the current culture and applies to error messages as well as
                // bodies.
                result.Html = result.Html.ToLower();
            }
            return result;
        }

        /// <summary>
        /// Reads the whole body as text. The StreamReader decodes UTF-8, or whatever a byte order
        /// mark names; the response's charset header is not consulted.
        /// </summary>
        private static void ReadResponse(HttpWebResponse response, HttpResult result)
        {
            result.StatusCode = response.StatusCode;
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                result.Html = reader.ReadToEnd();
            }
        }
    }
}

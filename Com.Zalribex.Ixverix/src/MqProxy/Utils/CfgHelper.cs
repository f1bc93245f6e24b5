/*
 * Loads configuration once per process from an XML file in the application folder and exposes it
 * as string properties on a single shared instance. The private constructor reads the file through
 * InitCfg, which looks up each item with SafeGetItemValue; GetCfgValue rereads the file for any
 * other key.
 */
using System;
using System.IO;
using System.Xml;

namespace Com.Zalribex.Ixverix.MqProxy.Utils
{
    sealed class CfgHelper
    {          
        static readonly CfgHelper inst = new CfgHelper();
        private CfgHelper()
        {
            InitCfg();
        }
        /// <summary>
        /// The empty static constructor keeps the type from being marked beforefieldinit, so the
        /// instance is built on first use of a static member.
        /// </summary>
        static CfgHelper()
        {
        }


        public static CfgHelper Instance
        {
            get
            {
                return inst;
            }
        }

        /// <summary>
        /// Appended directly to AppDomain.BaseDirectory, so the file must sit in the application
        /// folder.
        /// </summary>
        private const string cfgFileName = @"\MqProxy.cfg.xml";
        //IBM本地Mq服务器配置
        public string IbmHostName { get; set; }
        public string IbmHostPort { get; set; }
        public string IbmChannelName { get; set; }
        public string IbmMqManagerName { get; set; }

        //IBM备份Mq服务器配置
        public string ReplicaHostName { get; set; }
        public string ReplicaHostPort { get; set; }
        public string ReplicaChannelName { get; set; }
        public string ReplicaMqManagerName { get; set; }

        //AckUrl
        public string AckUrl { get; set; }
        public string Domain { get; set; }
        public string Key { get; set; }

        /// <summary>
        /// Reads the file fresh on every call and returns an empty string when the file or item is
        /// absent.
        /// </summary>
        public string GetCfgValue(String key) {
            string path = AppDomain.CurrentDomain.BaseDirectory + CfgHelper.cfgFileName;
            if (!File.Exists(path))
            {
                return "";
            }
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(path);
            return SafeGetItemValue(doc, key, string.Empty);
        }

        private  void InitCfg()
        {
            string path = AppDomain.CurrentDomain.BaseDirectory+CfgHelper.cfgFileName;
            // Without the file every property stays null rather than empty.
            if (!File.Exists(path))
            {
                return;
            }
            XmlDocument doc = new XmlDocument();
            // With no resolver, external entities and DTDs referenced by the file are not fetched.
            doc.XmlResolver = null;
            doc.Load(path);
            IbmHostName = SafeGetItemValue(doc, "IbmHostName", string.Empty);
            IbmHostPort = SafeGetItemValue(doc, "IbmHostPort", string.Empty);
            IbmChannelName = SafeGetItemValue(doc, "IbmChannelName", string.Empty);
            IbmMqManagerName = SafeGetItemValue(doc, "IbmMqManagerName", string.Empty);

            ReplicaHostName = SafeGetItemValue(doc, "ReplicaHostName", string.Empty);
            ReplicaHostPort = SafeGetItemValue(doc, "ReplicaHostPort", string.Empty);
            ReplicaChannelName = SafeGetItemValue(doc, "ReplicaChannelName", string.Empty);
            ReplicaMqManagerName = SafeGetItemValue(doc, "ReplicaMqManagerName", string.Empty);

            AckUrl = SafeGetItemValue(doc, "AckUrl", string.Empty);
            Domain = SafeGetItemValue(doc, "Domain", string.Empty);
            Key = SafeGetItemValue(doc, "Key", string.Empty);
        }

        private string SafeGetItemValue(XmlDocument doc, string key, string defaultValue)
        {
            try
            {
                // Expects items shaped like <root><item key="Domain" value="x"/></root>; the first
                // match wins and a missing value attribute gives the default. A key holding a
                // single quote breaks the XPath, and the catch turns that into the default.
                string xpath = string.Format("root/item[@key='{0}']", key);
                XmlNode node = doc.SelectSingleNode(xpath);
                return (node != null && node.Attributes["value"] != null)
                    ? node.Attributes["value"].Value
                    : defaultValue;
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }
    }
}

// Stand-in for the host platform that loads the WSE module (the maker's libraries, not to be
// had): its configuration, logging, application base class, heartbeat, JSON and XML helpers,
// the cross-domain Spring context proxy, and the interfaces of its service observer and cache,
// with an in-memory cache in place of the cache server.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Xml;
using Newtonsoft.Json;
using Spring.Context;
using Spring.Objects.Events;
using vs.com.dalbero.evdalor.pdss.flnet.itf;
using vs.com.dalbero.evdalor.telrerel.dci.ped.itf;
using vs.com.dalbero.quabenex.telrerel.dci.ped.itf;

namespace vs.com.dalbero.quabenex.telrerel.dci.ped.itf
{
    public enum DCILogLevel
    {
        WARN,
        STATE,
        DEBUG
    }
}

namespace vs.com.dalbero.evdalor.telrerel.dci.ped.itf
{
    public interface IDCIConfiguration
    {
        Dictionary<string, object> GlobalParamMap { get; }
        DCILogLevel LogLevel { get; }
        int compareGlobalParam(string key, int value, int valueIfMissing);
        void HandleApplicationEvent(object sender, ApplicationEventArgs args);
    }

    public interface IDCILog
    {
        void log(DCILogLevel level, string msg);
    }
}

namespace vs.com.dalbero.evdalor.telrerel.dci.ped.impl
{
    /// <summary>
    /// The configuration of the host: its params are the config file's appSettings, and the
    /// param "LogLevel" (WARN, STATE or DEBUG) sets LogLevel.
    /// </summary>
    public class DCIConfiguration : MarshalByRefObject, IDCIConfiguration
    {
        private Dictionary<string, object> m_mapParams = new Dictionary<string, object>();
        private DCILogLevel m_LogLevel = DCILogLevel.STATE;

        public DCIConfiguration()
        {
            foreach (string sKey in ConfigurationManager.AppSettings.AllKeys)
            {
                m_mapParams[sKey] = ConfigurationManager.AppSettings[sKey];
            }
            if (m_mapParams.ContainsKey("LogLevel"))
            {
                m_LogLevel = (DCILogLevel)Enum.Parse(typeof(DCILogLevel), m_mapParams["LogLevel"] as string, true);
            }
        }

        public Dictionary<string, object> GlobalParamMap
        {
            get { return m_mapParams; }
        }

        public DCILogLevel LogLevel
        {
            get { return m_LogLevel; }
        }

        /// <summary>
        /// Compares the param with value as numbers: 0 when they are equal, and valueIfMissing when
        /// the param is missing or not a number.
        /// </summary>
        public int compareGlobalParam(string key, int value, int valueIfMissing)
        {
            object o;
            int iParam;
            if (!m_mapParams.TryGetValue(key, out o) || o == null || !int.TryParse(o.ToString(), out iParam)) return valueIfMissing;
            return iParam.CompareTo(value);
        }

        public void HandleApplicationEvent(object sender, ApplicationEventArgs args)
        {
            Console.Out.WriteLine("DCIConfiguration.HandleApplicationEvent(): sender = {0}, event = {1}", sender, args);
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }
    }

    public class DCIApplicationBase
    {
        protected IDCIConfiguration m_idcic;
        protected bool m_IsConsoleMessageShown;
        private IDCILog m_idcil;

        public DCIApplicationBase(IDCIConfiguration idcic, IDCILog idcil)
        {
            m_idcic = idcic;
            m_idcil = idcil;
        }

        public IDCIConfiguration ConfigInfo
        {
            get { return m_idcic; }
        }

        public virtual bool IsConsoleMessageShown
        {
            get { return m_IsConsoleMessageShown; }
            set { m_IsConsoleMessageShown = value; }
        }

        public bool IsStopped { get; private set; }
        public bool IsTaskDisposing { get; set; }

        public virtual bool init()
        {
            return true;
        }

        public virtual bool start()
        {
            return true;
        }

        public virtual void stop()
        {
            IsStopped = true;
        }

        /// <summary>
        /// Hands the message to the host's log when the configured level lets it through.
        /// </summary>
        public void log(DCILogLevel level, string msg)
        {
            if (level <= m_idcic.LogLevel) m_idcil.log(level, msg);
        }
    }
}

namespace vs.com.dalbero.evdalor.telrerel.dci.ped.util
{
    public static class DCIProcessLife
    {
        private static DateTime s_dtLastHeartBeat;

        public static void onHeartBeating()
        {
            s_dtLastHeartBeat = DateTime.Now;
        }
    }
}

namespace vs.com.dalbero.quabenex.telrerel.dci.ped.helper
{
    public class JsonHelper
    {
        private static readonly JsonHelper s_instance = new JsonHelper();

        public static JsonHelper getInstance()
        {
            return s_instance;
        }

        public object Deserialize(string sJson, Type t)
        {
            return JsonConvert.DeserializeObject(sJson, t);
        }
    }
}

namespace vs.com.dalbero.quabenex.telrerel.dci.ped.util
{
    public class XMLReaderHelper
    {
        private XmlDocument m_doc = new XmlDocument();
        private XmlNamespaceManager m_nsm;

        public XMLReaderHelper(string sFile, XmlNamespaceManager nsm)
        {
            m_doc.Load(sFile);
            m_nsm = nsm;
        }

        /// <summary>
        /// The inner text of the first node that the path selects, or null when none does.
        /// </summary>
        public string getSingleTagContent(string sXPath)
        {
            XmlNode xn = m_nsm == null ? m_doc.SelectSingleNode(sXPath) : m_doc.SelectSingleNode(sXPath, m_nsm);
            return xn == null ? null : xn.InnerText;
        }
    }
}

namespace vs.com.dalbero.quabenex.telrerel.dci.ped.reflection.wrapper
{
    /// <summary>
    /// Forwards every call to the real context, so that another AppDomain can use it.
    /// </summary>
    public class SpringApplicationContextProxy : MarshalByRefObject, IApplicationContext
    {
        private IApplicationContext m_iac;

        private SpringApplicationContextProxy(IApplicationContext iac)
        {
            m_iac = iac;
        }

        public static object NewInstance(IApplicationContext iac, Type t)
        {
            if (!t.IsAssignableFrom(typeof(SpringApplicationContextProxy))) throw new ArgumentException("cannot proxy " + t);
            return new SpringApplicationContextProxy(iac);
        }

        public object GetObject(string name)
        {
            return m_iac.GetObject(name);
        }

        // Explicit, so that a call from another AppDomain finds one public GetObject(string).
        T IApplicationContext.GetObject<T>(string name)
        {
            return m_iac.GetObject<T>(name);
        }

        public void Subscribe(object subscriber)
        {
            m_iac.Subscribe(subscriber);
        }

        public void PublishEvent(object sender, ApplicationEventArgs e)
        {
            m_iac.PublishEvent(sender, e);
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }
    }
}

namespace vs.com.galretro.dds.util.wcf.itf
{
    public interface IWCFServiceObserver
    {
        void onServiceOpened(string sInfo);
    }
}

namespace vs.com.dalbero.evdalor.pdss.flnet.itf
{
    public interface IDDSCache
    {
        void HashSet(string key, string field, string value);
        void clear(string key);
    }
}

namespace vs.com.dalbero.evdalor.pdss.flnet.impl
{
    /// <summary>
    /// Keeps the hashes in memory in place of the cache server; clear(null) empties it.
    /// </summary>
    public class MemoryDDSCache : MarshalByRefObject, IDDSCache
    {
        private Dictionary<string, Dictionary<string, string>> m_mapHashes = new Dictionary<string, Dictionary<string, string>>();

        public void HashSet(string key, string field, string value)
        {
            lock (m_mapHashes)
            {
                Dictionary<string, string> hash;
                if (!m_mapHashes.TryGetValue(key, out hash)) m_mapHashes[key] = hash = new Dictionary<string, string>();
                hash[field] = value;
            }
        }

        public void clear(string key)
        {
            lock (m_mapHashes)
            {
                if (key == null) m_mapHashes.Clear();
                else m_mapHashes.Remove(key);
            }
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }
    }
}

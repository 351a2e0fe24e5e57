/*
 * Provides the base that the module tests share: HostedTest takes the Spring context and the
 * configuration as the host does, clears the session pool and hands out EntryPoints that log to
 * the console. RecordingSessionUser and RecordingCache keep what is done to them so that tests can
 * check it. Parallel runs are turned off because every test uses the same per-AppDomain context,
 * configuration and singletons.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Spring.Context;
using Spring.Context.Support;
using vs.com.dalbero.evdalor.pdss.flnet.itf;
using vs.com.dalbero.evdalor.telrerel.dci.ped.itf;
using vs.com.dalbero.evdalor.telrerel.dci.wse;
using vs.com.dalbero.evdalor.telrerel.dci.wse.itf;
using vs.com.dalbero.evdalor.telrerel.dci.wse.SessionManage;
using vs.com.dalbero.quabenex.telrerel.dci.ped.itf;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Does what the host does with the module: builds the Spring context from Tests.dll.config,
    /// takes the configuration from it and creates EntryPoint. Each test starts with an empty
    /// session pool.
    /// </summary>
    public class HostedTest : IDCILog
    {
        /// <summary>
        /// ContextRegistry keeps one context per AppDomain, so every test gets the same
        /// configuration object; a test that changes its GlobalParamMap has to undo the change
        /// itself.
        /// </summary>
        protected IApplicationContext m_iac = ContextRegistry.GetContext();
        protected IDCIConfiguration m_idcic;
        protected SessionFactory m_sf = SessionFactory.getInstance();

        public HostedTest()
        {
            // The variable is set only when missing, to a folder under the temp directory, and a
            // value already set is kept.
            if (Environment.GetEnvironmentVariable("WMSINSTALL_HOME") == null)
            {
                Environment.SetEnvironmentVariable("WMSINSTALL_HOME", Path.Combine(Path.GetTempPath(), "wse-tests-wowza"));
            }
            m_idcic = (IDCIConfiguration)m_iac.GetObject("IDCIConfiguration");
            // The pool is a shared singleton, so its list is cleared here to keep sessions from
            // earlier tests out of this one.
            SessionPool.getInstance().SessionEntityList.Clear();
        }

        protected EntryPoint createEntryPoint()
        {
            var ep = new EntryPoint(m_idcic, this);
            // The context is set after construction, in the same order that Program uses.
            ep.ApplicationContext = m_iac;
            return ep;
        }

        public void log(DCILogLevel level, string msg)
        {
            Console.Out.WriteLine("{0}: {1}", level, msg);
        }
    }

    public class RecordingSessionUser : ISessionUser
    {
        /// <summary>
        /// Entries are "release &lt;id&gt;" or "decorate &lt;id&gt;", in call order.
        /// </summary>
        public List<string> Calls = new List<string>();

        public SessionEntity attachResource(SessionEntity seUsr, string sResGroup)
        {
            // Any test that reaches attachResource fails here.
            throw new NotSupportedException();
        }

        public void releaseSessionResource(SessionEntity seUsr)
        {
            Calls.Add("release " + seUsr.SessionID);
        }

        public string decorateSessionID(SessionEntity seUsr)
        {
            Calls.Add("decorate " + seUsr.SessionID);
            // Hands back the ID unchanged.
            return seUsr.SessionID;
        }
    }

    public class RecordingCache : IDDSCache
    {
        /// <summary>
        /// Maps key to field to value; clear(null) empties everything and clear(key) drops one
        /// hash.
        /// </summary>
        public Dictionary<string, Dictionary<string, string>> Hashes = new Dictionary<string, Dictionary<string, string>>();

        public void HashSet(string key, string field, string value)
        {
            if (!Hashes.ContainsKey(key)) Hashes[key] = new Dictionary<string, string>();
            Hashes[key][field] = value;
        }

        public void clear(string key)
        {
            if (key == null) Hashes.Clear();
            else Hashes.Remove(key);
        }
    }
}

/*
 * Hosts an ASP.NET request loop behind an HttpListener for a DCIApplicationBase process, and runs
 * a session collector beside it. The constructor reads global parameters into the SessionFactory,
 * ProxyHelper and SessionGC singletons and seeds resource sessions. init prepares a web thread and
 * a session thread when bind.list has a non-blank entry, and start runs them and then heartbeats
 * until the process is stopped. The web thread builds an HttpListenerWrapper in a separate
 * application domain and feeds it one request at a time, rebuilding it when that domain unloads.
 * stop tears this down in order: listener, web thread, collector, session thread, then the base
 * class.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Remoting.Lifetime;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using System.Web.Security;
using System.Web.UI;
using System.Web.SessionState;
using Spring.Context;
using Spring.Objects.Factory;
using Spring.Context.Support;
using Spring.Objects.Events;
using vs.com.dalbero.quabenex.telrerel.dci.ped.util;
using vs.com.dalbero.quabenex.telrerel.dci.ped.itf;
using vs.com.dalbero.evdalor.telrerel.dci.ped.itf;
using vs.com.dalbero.evdalor.telrerel.dci.ped.impl;
using vs.com.dalbero.evdalor.telrerel.dci.ped.util;
using vs.com.dalbero.quabenex.telrerel.dci.ped.reflection.wrapper;
using vs.com.dalbero.evdalor.telrerel.dci.wse.Helper;

using vs.com.dalbero.evdalor.telrerel.dci.wse.SessionManage;
using vs.com.galretro.dds.util.wcf.itf;
using vs.com.dalbero.evdalor.telrerel.dci.wse.itf;

namespace vs.com.dalbero.evdalor.telrerel.dci.wse
{
    public class EntryPoint : DCIApplicationBase, ISponsor, IApplicationContextAware
    {
        /// <summary>
        /// Debug flag, read once in the constructor and handed to SessionGC both when it is given
        /// its lifetime values and when the session thread fetches it.
        /// </summary>
        private bool m_IsDebug;

        #region IApplicationContextAware
        /// <summary>
        /// Filled in by the Spring container through IApplicationContextAware.
        /// </summary>
        private IApplicationContext m_iac;
        public IApplicationContext ApplicationContext { set { m_iac = value; } }
        #endregion

        #region Event
        /// <summary>
        /// Handler for Spring application events; each one is passed unchanged to
        /// ConfigInfo.HandleApplicationEvent.
        /// </summary>
        public void HandleClientEvents(object sender, ApplicationEventArgs args)
        {
            ConfigInfo.HandleApplicationEvent(sender, args);
        }
        #endregion

        private Action<string> m_actsServiceOpened;

        /// <summary>
        /// Order matters here. SessionGC must be given its values before IsConsoleMessageShown is
        /// assigned, because that setter calls a member on SessionGC.getInstance(false). The Spring
        /// subscription comes last, after every singleton has been filled.
        /// </summary>
        public EntryPoint(IDCIConfiguration idcic, IDCILog idcil) :
            base(idcic, idcil)
        {
            // Starts false so that RunWSE's loop can run; stop sets it to true.
            m_IsWSEBroken = false;
            sCurrentAssembly = Assembly.GetExecutingAssembly().FullName;
            m_hlw = null;

            // Signalled by Renewal after it rebuilds the host.
            m_areReady = new AutoResetEvent(false);

            var context = ContextRegistry.GetContext();
            m_IsDebug = idcic.compareGlobalParam("IsDebug", 1, -1) == 0;

            // create and initialize SessionFactory instance.
            ISessionUser isu = null;
            // isu stays null in each of these cases, and SessionFactory then gets null as its ISU:
            // a missing SessionUserDDSAppName key, an empty name, a name with no Spring
            // definition, or an object that is not an ISessionUser.
            string su_name = null;
            try
            {
                su_name = idcic.GlobalParamMap["SessionUserDDSAppName"] as string;
            }
            catch (KeyNotFoundException)
            { }
            try { if (!string.IsNullOrEmpty(su_name)) isu = context.GetObject(su_name) as ISessionUser; }
            catch (NoSuchObjectDefinitionException) { Console.Out.WriteLine("EntryPoint.ctor: no such spring-object: name = {0}", su_name); }
            catch (TargetInvocationException) { Console.Out.WriteLine("EntryPoint.ctor: no such spring-object: name = {0}", su_name); }

            var _sf = SessionFactory.getInstance();
            _sf.IDCIC = idcic;
            _sf.ISU = isu;
            _sf.IsLoginOnceFromSingleIP = idcic.compareGlobalParam("IsLoginOnceFromSingleIP", 1, -1) == 0;
            // If no IDCIDBAccess object is defined, ProxyHelper keeps whatever DCIDBAccess it
            // already had.
            try { ProxyHelper.getInstance().DCIDBAccess = context.GetObject("IDCIDBAccess") as IDCIDBAccess; }
            catch (NoSuchObjectDefinitionException) { }

            // create gc.
            string sLifeTime = "1800";
            string sInterval = "600";
            // Both reads share one try. If SessionLifeTime is absent, the GCInterval read is
            // skipped and both values stay at 1800 and 600. An empty or non-string value also
            // falls back to its default.
            try
            {
                sLifeTime = idcic.GlobalParamMap["SessionLifeTime"] as string;
                if (string.IsNullOrEmpty(sLifeTime)) sLifeTime = "1800";
                sInterval = idcic.GlobalParamMap["GCInterval"] as string;
                if (string.IsNullOrEmpty(sInterval)) sInterval = "600";
            }
            catch (KeyNotFoundException)
            { }
            // Runs before the IsConsoleMessageShown assignment further down, whose setter needs
            // SessionGC.getInstance(false) to return an instance.
            SessionGC.getInstance(sLifeTime, sInterval, m_IsDebug);

            try
            {
                // load "PublicResourceSessionParamSet".
                string sPRSP = idcic.GlobalParamMap["PublicResourceSessionParamSet"] as string;
                if (!string.IsNullOrEmpty(sPRSP))
                {
                    // The parameter holds JSON for a DataSet with a table named PRSP. Each row
                    // becomes one resource session carrying every column of that row under the
                    // column's name, so a two-row table seeds two sessions.
                    var data = vs.com.dalbero.quabenex.telrerel.dci.ped.helper.JsonHelper.getInstance().Deserialize(sPRSP, typeof(DataSet)) as DataSet;

                    foreach (DataRow dr in data.Tables["PRSP"].Rows)
                    {
                        var se = _sf.createSessionEntity("127.0.0.1", "_res_", string.Empty);
                        se.Type = SessionEntity.TYPE.RESOURCE;

                        foreach (DataColumn dc in data.Tables["PRSP"].Columns)
                        {
                            se[dc.ColumnName] = dr[dc];
                        }
                        // Set after the column copy, so a PRSP column with this name is
                        // overwritten with null.
                        se["_OwnerSession_"] = null;
                    }
                }
            }
            catch (KeyNotFoundException)
            { }

            // Goes through the overridden setter, which also turns on SessionGC's console
            // messages.
            IsConsoleMessageShown = true;

            // Registers this instance with the Spring context's event registry once all the setup
            // above is done.
            context.Subscribe(this);
        }

        #region HTTP GET Proxy
        private bool m_IsWSEBroken;
        private string sCurrentAssembly;
        #endregion

        private HttpListenerWrapper m_hlw;
        private AutoResetEvent m_areReady;

        public override bool init()
        {
            base.init();

            bool isSpecNameValid = false;
            string strBindList = m_idcic.GlobalParamMap["bind.list"] as string;
            string[] _asPrefix = strBindList.Split(new char[] { ',' });
            foreach (string sPrefix in _asPrefix)
            {
                if (!string.IsNullOrEmpty(sPrefix.Trim())) isSpecNameValid = true;
            }

            if (isSpecNameValid)
            {
                // Threads are only created here and start runs them. The apartment state is set
                // now because it must be set before a thread starts.
                wesThread = new Thread(() => { RunWSE(); });
                wesThread.Name = "WSE.WebServer";
                wesThread.SetApartmentState(ApartmentState.STA);
                sessionThread = new Thread(() => { startSessionManager(); });
                sessionThread.Name = "WSE.SessionManager";
                sessionThread.SetApartmentState(ApartmentState.STA);
            }
            else
            {
                Console.Out.WriteLine("HttpListenerWrapper.Start(): no any prefixes is added !");
            }

            Console.Out.WriteLine(Assembly.GetExecutingAssembly().FullName + ": init() is called.");

            return true;
        }
#pragma warning disable 0169, 0414 // the field 'x' is never used
        /// <summary>
        /// Root folder read once from the WMSINSTALL_HOME environment variable, under which the
        /// static lookup methods build their file paths. If the variable is unset this is null, and
        /// string.Format then makes those paths begin with /conf/.
        /// </summary>
        public static readonly string m_sWowzaHome = Environment.GetEnvironmentVariable("WMSINSTALL_HOME");
        private class PRSPS { public string FEATURE_MONITOR_ID, SEQ_NO; }
#pragma warning restore 0169
        private Thread wesThread;
        private Thread sessionThread;
        /// <summary>
        /// Blocks the caller. After starting the threads made by init, it heartbeats every three
        /// seconds until IsStopped turns true, and a failed heartbeat is logged as a warning
        /// without ending the loop.
        /// </summary>
        public override bool start()
        {
            base.start();
            Console.Out.WriteLine(Assembly.GetExecutingAssembly().FullName + ": start() is called.");

            if (wesThread != null) wesThread.Start();
            if (sessionThread != null) sessionThread.Start();
            while (!IsStopped)
            {
                // do process
                try { DCIProcessLife.onHeartBeating(); }
                catch (Exception ex) { log(vs.com.dalbero.quabenex.telrerel.dci.ped.itf.DCILogLevel.WARN, "WSE.EntryPoint.start(): DCIProcessLife.onHeartBeating(): failed.\n" + ex); }
                Thread.Sleep(3000);
            }
            Console.Out.WriteLine("WSE.EntryPoint.start(): down.");

            return true;
        }

        public override void stop()
        {
            // Only the first call does the work; later calls return at once.
            if (IsTaskDisposing) return;
            IsTaskDisposing = true;

            // Writes each frame of the current call stack to the debug output as type::method =>
            // IL offset, skipping frames of a method named LogStack.
            StackTrace strace = new StackTrace();
            foreach (StackFrame sf in strace.GetFrames())
            {
                var mb = sf.GetMethod();
                if (mb.Name.Equals("LogStack")) continue;

                Debug.WriteLine(string.Format("{0}::{1} => {2}",
                    mb.ReflectedType != null ? mb.ReflectedType.Name : string.Empty,
                    mb.Name, sf.GetILOffset()));
            }

            // Set before the listener is stopped, so that RunWSE leaves its loop once
            // GetContext is released instead of rebuilding the host, or skips the loop when
            // the host is not up yet.
            m_IsWSEBroken = true;
            if (m_hlw != null)
            {
                try
                {
                    // The host lives in another application domain. If that domain is already
                    // unloaded this call throws, and the web thread is then aborted and cleared so
                    // the join below is skipped.
                    m_hlw.Stop();
                }
                catch (AppDomainUnloadedException)
                {
                    if (wesThread != null)
                    {
                        wesThread.Abort();
                        wesThread = null;
                    }
                }
            }

            if (wesThread != null)
            {
                // Waits for RunWSE to return before the session manager is shut down, also when
                // the host is still being created. A thread that start never started is not joined.
                if (wesThread.IsAlive) wesThread.Join();
                wesThread = null;
            }

            // The session thread is joined only when a SessionGC instance is returned, and only
            // after unloadGC has been called on it.
            var _sgc = SessionGC.getInstance(false);
            if (null != _sgc)
            {
                _sgc.unloadGC();
                if (sessionThread != null)
                {
                    if (sessionThread.IsAlive) sessionThread.Join();
                    sessionThread = null;
                }
            }

            // Runs last, after both threads have been joined or dropped.
            base.stop();
        }
        #region evt
        /// <summary>
        /// The setter pushes the value into SessionGC first, so a SessionGC instance must already
        /// exist; the constructor arranges this by calling SessionGC.getInstance with the lifetime
        /// values beforehand.
        /// </summary>
        public override bool IsConsoleMessageShown
        {
            get { return m_IsConsoleMessageShown; }
            set
            {
                SessionGC.getInstance(false).IsConsoleMessageShown = value;
                m_IsConsoleMessageShown = value;
            }
        }
        #endregion

        #region //.............................................
        /// <summary>
        /// Body of the session thread: it attaches the SessionPool singleton to the collector and
        /// then calls StartGC on this thread.
        /// </summary>
        private void startSessionManager()
        {
            var _gc = SessionGC.getInstance(m_IsDebug);
            _gc.SessionPool = SessionPool.getInstance();

            Console.WriteLine("EntryPoint.startSessionManager(): session-manager is started.");
            _gc.StartGC();
        }

        /// <summary>
        /// Body of the web thread. Each pass handles one request inside the host domain, and a true
        /// result means the host recovered from an aborted request, so its listener is stopped and
        /// started again. If the host domain unloads, a new host is built unless stop has begun. A
        /// null host, from a failed start or a failed rebuild, ends the loop at the next check,
        /// while any other exception is printed and the loop goes on.
        /// </summary>
        private void RunWSE()
        {
            m_hlw = createApplicationHost();

            while (!m_IsWSEBroken)
            {
                if (m_hlw == null) break; // the wes is stopped now.

                try
                {
                    // Both singletons are passed on every call because the host domain has its own
                    // statics; ProcessRequest stores them there.
                    if (m_hlw.ProcessRequest(SessionFactory.getInstance(),
                                ProxyHelper.getInstance()))
                    {
                        m_hlw.Stop();
                        m_hlw.Start();
                        Console.Out.WriteLine("EntryPoint.RunWSE(): m_hlw is reset.");
                    }
                }
                catch (AppDomainUnloadedException)
                {
                    if (!m_IsWSEBroken) m_hlw = createApplicationHost();
                }
                catch (Exception ex)
                {
                    Console.Out.WriteLine("EntryPoint.RunWSE(): Exception EXP\n{0}", ex);
                }
            }

            // After stop has already stopped the host, this call returns at once, since Stop
            // checks its own stopped flag.
            if (m_hlw != null) m_hlw.Stop();
        }

        private HttpListenerWrapper createApplicationHost()
        {
            // CreateApplicationHost creates the HttpListenerWrapper in a new ASP.NET application
            // domain rooted at the current directory, with virtual path /, and returns a proxy to
            // it.
            HttpListenerWrapper hlw = (HttpListenerWrapper)
                ApplicationHost.CreateApplicationHost(typeof(HttpListenerWrapper), "/",
                Directory.GetCurrentDirectory());

            // The Spring context is handed over through a proxy made by
            // SpringApplicationContextProxy.NewInstance, which Configure uses to look up
            // IDCIConfiguration.
            IApplicationContext iac = (IApplicationContext)
                SpringApplicationContextProxy.NewInstance(ContextRegistry.GetContext(),
                                typeof(IApplicationContext));

            string strBindList = m_idcic.GlobalParamMap["bind.list"] as string;
            string[] _asPrefix = strBindList.Split(new char[] { ',' });

            List<string> prefixes = new List<string>();
            foreach (string prefix in _asPrefix)
            {
                var _idx = prefix.IndexOf("/+:");
                if (_idx != -1 || prefix.IndexOf("/+/") != -1)
                {
                    foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                    {
                        foreach (UnicastIPAddressInformation ip in ni.GetIPProperties().UnicastAddresses)
                        {
                            if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
                            {
                                string newPrefix = prefix.Replace("/+", "/" + ip.Address.ToString());
                                prefixes.Add(newPrefix);
                                Console.Out.WriteLine("Prefix = {0} is added.", newPrefix);
                            }
                        }
                    }
                }
                else
                {
                    prefixes.Add(prefix);
                    Console.Out.WriteLine("Prefix = {0} is added.", prefix);
                }
            }
            _asPrefix = prefixes.ToArray();

            hlw.Configure(_asPrefix, "/", Directory.GetCurrentDirectory(), iac);
            try
            {
                hlw.Start();
                Console.Out.WriteLine("createApplicationHost(): The WSE module is started.");

                // tell your module that wse is opened.
                if (ConfigInfo.GlobalParamMap.ContainsKey("wcf.service.observer.component.id"))
                {
                    // The countdown is pre-decremented, so at most four lookups are made, 1.5
                    // seconds apart, while the observer object cannot yet be created. A null
                    // result or a completed notification ends the loop.
                    int nCountDown = 5;
                    while ((--nCountDown) != 0)
                    {
                        string s_id = ConfigInfo.GlobalParamMap["wcf.service.observer.component.id"] as string;
                        try
                        {
                            var context = ContextRegistry.GetContext();
                            var wso = context.GetObject<IWCFServiceObserver>(s_id);
                            if (null == wso)
                            {
                                Console.WriteLine("WSE\\EntryPoint.createApplicationHost(): component-id={0} 沒有實作接口 IWCFServiceObserver", s_id);
                                break;
                            }

                            wso.onServiceOpened("???");
                            break;
                        }
                        catch (ObjectCreationException)
                        {
                            Console.WriteLine("WSE\\EntryPoint.createApplicationHost(): component-id={0} 尚未在 spring context 中生成, 無法取得!!", s_id);
                            Thread.Sleep(1500);
                        }
                    }
                }
            }
            catch (HttpListenerException ex)
            {
                Console.Out.WriteLine("createApplicationHost(): The WSE module is failed to start! (ERROR)\n{0}\n{1}", ex.Message, ex.StackTrace);
                // A listener that fails to start makes the host null, which RunWSE treats as the
                // end of its loop.
                return null;
            }

            return hlw;
        }
        #endregion

        #region static methods
        /// <summary>
        /// Looks up an alias in conf/aliasmap.stream.txt under the WMSINSTALL_HOME folder. Lines
        /// are left-trimmed, and reading stops at end of file or at the first blank line, so
        /// entries after a blank line are never seen. For alias live and a line live=abc the result
        /// is abc, and null means not found. A missing file throws rather than returning null.
        /// </summary>
        public static string lookupWowza(string sAlias)
        {
            using (StreamReader sr = File.OpenText(string.Format("{0}/conf/aliasmap.stream.txt", m_sWowzaHome)))
            {
                while (true)
                {
                    string curLine = sr.ReadLine();
                    if (curLine == null) break;
                    curLine = curLine.TrimStart();
                    if (string.IsNullOrEmpty(curLine)) break;
                    if (curLine.StartsWith(sAlias + "=")) return curLine.Substring(sAlias.Length + 1);
                }
            }
            return null;
        }

        /// <summary>
        /// Reads one tag's content from conf/&lt;sAppID&gt;/Application.xml under the same folder;
        /// any failure, a missing file included, returns null.
        /// </summary>
        public static string getWowzaConfigData(string sAppID, string sXMLPath)
        {
            try
            {
                XMLReaderHelper wa = new XMLReaderHelper(string.Format("{0}/conf/{1}/Application.xml", m_sWowzaHome, sAppID), null);
                return wa.getSingleTagContent(sXMLPath);
            }
            catch (Exception)
            {
                return null;
            }
        }
        #endregion

        public static string test()
        {
            return "This is a TEST";
        }

        #region ISponsor Members

        /// <summary>
        /// When a host exists, this replaces it with a freshly built one, which is null if its
        /// listener fails to start, and then signals m_areReady. With no host it does nothing.
        /// Either way it returns a zero renewal time.
        /// </summary>
        public TimeSpan Renewal(ILease lease)
        {
            if (m_hlw != null)
            {
                m_hlw.Stop();
                m_hlw = createApplicationHost();

                m_areReady.Set();

            }
            return TimeSpan.FromSeconds(0);
        }

        #endregion
    }
}

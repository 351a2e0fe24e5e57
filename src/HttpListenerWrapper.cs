/*
 * Runs inside the ASP.NET application domain built by EntryPoint and is driven from the other
 * domain through a remoting proxy. Configure must be called before Start: it stores the prefixes,
 * directories, log level, skip pattern and IP lists taken from IDCIConfiguration. Start, Stop and
 * Suspend share m_listener and the m_IsStopped flag, and Stop unblocks a waiting GetContext by
 * sending a request to the listener itself. ProcessRequest accepts one request per call, rejects
 * it by IP list, and passes it to HttpRuntime either inline or on the thread pool.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using System.Runtime.Remoting.Lifetime;
using System.Runtime.Remoting.Messaging;
using System.Web;
using System.Web.Hosting;
using System.Text.RegularExpressions;
using System.Threading;
using System.CodeDom.Compiler;
using System.Net.Security;

using System.Security.Cryptography.X509Certificates;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using Spring.Context;
using Spring.Objects.Factory;
using Spring.Objects.Events;
using vs.com.dalbero.quabenex.telrerel.dci.ped.itf;
using vs.com.dalbero.evdalor.telrerel.dci.ped.itf;
using vs.com.dalbero.evdalor.telrerel.dci.ped.util;
using vs.com.dalbero.quabenex.telrerel.dci.ped.reflection.wrapper;
using vs.com.dalbero.evdalor.telrerel.dci.wse.Helper;
using vs.com.dalbero.evdalor.telrerel.dci.wse.SessionManage;

namespace vs.com.dalbero.evdalor.telrerel.dci.wse
{
    //
    public class HttpListenerWrapper : MarshalByRefObject
    {
        // This is by no mean bullet proof, we only need a simple setup.
        // Please refine this to your own needs if neccesary.
        private bool m_IsClearConsolePerRequest = false;
        /// <summary>
        /// Replaced on each Start and set to null by Stop; ProcessRequest expects it to be set.
        /// </summary>
        private HttpListener m_listener;
        private string _virtualDir;
        private string _physicalDir;
        private string[] m_asPrefix = null;
        /// <summary>
        /// True until Start runs; Stop and Suspend set it again. ProcessRequest checks it after
        /// GetContext returns, to drop requests that arrive once stopping has begun.
        /// </summary>
        private bool m_IsStopped = true;
        Regex m_rxSkip = null;
        /// <summary>
        /// Static, so it exists once per application domain. Configure sets it, and SpringContext
        /// exposes it to other code in the host domain.
        /// </summary>
        private static IApplicationContext m_iac;
        public static IApplicationContext SpringContext { get { return m_iac; } }
        /// <summary>
        /// Debug console lines print only when DEBUG &lt;= m_LogLevel; Configure replaces this
        /// default with the configured level.
        /// </summary>
        private DCILogLevel m_LogLevel = DCILogLevel.STATE;
        /// <summary>
        /// Comma-separated IP lists, null when the key is absent; IsAddressListed holds the
        /// matching rules.
        /// </summary>
        private string m_ACL_IP_AllowList, m_ACL_IP_DenyList;

        public void Configure(string[] prefixes, string vdir, string pdir, IApplicationContext iac)
        {
            m_iac = iac;
            // The context must define an IDCIConfiguration object.
            var idcic = iac.GetObject("IDCIConfiguration") as IDCIConfiguration;
            m_LogLevel = idcic.LogLevel;
            if (idcic.compareGlobalParam("IsClearConsolePerRequest", 1, -1) == 0) m_IsClearConsolePerRequest = true;

            _virtualDir = vdir;
            _physicalDir = pdir;
            m_asPrefix = prefixes;
            try
            {
                // A missing RequestURLPatternToSkip key leaves m_rxSkip null, and then nothing is
                // skipped. IgnorePatternWhitespace drops unescaped spaces from the pattern, so a
                // literal space must be escaped.
                m_rxSkip = new Regex(idcic.GlobalParamMap["RequestURLPatternToSkip"] as string,
                    RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.IgnorePatternWhitespace | RegexOptions.CultureInvariant);
            }
            catch (KeyNotFoundException)
            { }
            m_ACL_IP_AllowList = idcic.GlobalParamMap.ContainsKey("acl.ip.allow.list") ?
                idcic.GlobalParamMap["acl.ip.allow.list"] as string : null;
            m_ACL_IP_DenyList = idcic.GlobalParamMap.ContainsKey("acl.ip.deny.list") ?
                idcic.GlobalParamMap["acl.ip.deny.list"] as string : null;
        }

        public void Start()
        {
            // Only one listener at a time. A restart must be Stop followed by Start, as RunWSE
            // does when ProcessRequest returns true. A listener that Suspend left stopped, which
            // Stop then skips, is released here.
            if (m_listener != null && m_listener.IsListening) throw new InvalidOperationException();
            if (m_listener != null) m_listener.Abort();

            // A new listener is built for each start, and empty prefixes are skipped.
            m_listener = new HttpListener();
            foreach (string s in m_asPrefix)
            {
                if (string.IsNullOrEmpty(s)) continue;
                m_listener.Prefixes.Add(s);
            }
            m_IsStopped = false;
            // A failure is printed with all prefixes and rethrown; createApplicationHost catches
            // it.
            try { m_listener.Start(); }
            catch (HttpListenerException hlex)
            {
                Console.Out.WriteLine("HttpListenerWrapper.Start(): {0}: 本機IP不正確 or 端口已經被占用:\n{1}", hlex.Message, string.Join(", ", m_asPrefix));
                throw hlex;
            }
        }

        /// <summary>
        /// Synchronized locks on this instance, so calls from EntryPoint.stop and from RunWSE's
        /// exit do not overlap. Only the first call after Start does any work.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Stop()
        {
            if (m_IsStopped) return;

            m_IsStopped = true;

            if (m_listener == null) return;

            try
            {
                if (m_listener.IsListening)
                {
                    // #1 因為 m_listener.getContext 會卡住, 所以要利用一個短連線的方式來釋放 Acceptor(Listener)
                    foreach (string prefix in m_listener.Prefixes)
                    {
                        // ProcessRequest answers the wake-up request: it sees m_IsStopped already
                        // true and closes it. Prefixes are tried in turn with a 3 second timeout.
                        // A WebException moves on to the next prefix, and the first answer ends
                        // the loop.
                        try
                        {
                            var httpWebRequest = (HttpWebRequest)WebRequest.Create(prefix);
                            httpWebRequest.Timeout = 3000;
                            var htWR = (HttpWebResponse)httpWebRequest.GetResponse();
                            htWR.Close();
                        }
                        catch (WebException)
                        {
                            continue;
                        }
                        break;
                    }

                    // #2
                    m_listener.Stop();
                    m_listener.Prefixes.Clear();
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // Runs even if stopping failed. Clearing m_listener is what lets Start run again,
                // since Start throws while a listener still listens.
                m_listener.Abort();
                m_listener = null;
            }
            Console.Out.WriteLine("HttpListenerWrapper.Stop(): end.");
        }

        /// <summary>
        /// Marks the wrapper stopped and stops the listener, but sends no wake-up request and
        /// leaves m_listener set, so the next Start aborts it.
        /// </summary>
        public void Suspend()
        {
            if (m_IsStopped) return;
            m_IsStopped = true;

            if (m_listener == null) return;

            m_listener.Stop();
        }
        public void Status()
        {
            bool _res = m_listener.IsListening;
            m_listener.Stop();
            _res = m_listener.IsListening;
            m_listener.Abort();
            _res = m_listener.IsListening;
        }

        /// <summary>
        /// Handles one accepted request per call. It returns true only after a recovered thread
        /// abort, which tells RunWSE to restart the listener; every other outcome, errors included,
        /// returns false and the loop simply calls again.
        /// </summary>
        public bool ProcessRequest(SessionFactory sf, ProxyHelper dciwh)
        {
            try
            {
                if (DCILogLevel.DEBUG <= m_LogLevel) Console.Out.WriteLine("\nHttpListenerWrapper.ProcessRequest(): APD = {0}: wait for request...", AppDomain.CurrentDomain.FriendlyName);

                // These statics belong to this domain and are refreshed on every call, so helper
                // code here sees the instances passed from the other domain.
                ProxyHelper.m_dciwh = dciwh;
                SessionFactory.s_sf = sf; // to run in external helper class

                HttpListenerContext context = m_listener.GetContext(); // this synchronous call ***CAN*** be destroyed by ThreadAbortedException
                // Any request that arrives after Stop or Suspend, Stop's own wake-up request
                // included, is closed without being processed.
                if (m_IsStopped)
                {
                    context.Response.Close();
                    if (DCILogLevel.DEBUG <= m_LogLevel) Console.Out.WriteLine("HttpListenerWrapper.ProcessRequest(): end.");
                    return false;
                }

                if (m_IsClearConsolePerRequest) Console.Clear();

                // IP ACL
                if (!string.IsNullOrEmpty(m_ACL_IP_DenyList) && IsAddressListed(context.Request.RemoteEndPoint.Address.ToString(), m_ACL_IP_DenyList))
                {
                    if (DCILogLevel.DEBUG <= m_LogLevel) Console.Out.WriteLine("ProcessRequest(): ACL_IP_DenyList is matched, so client is rejected: RemoteEndPoint: {0}", context.Request.RemoteEndPoint);
                    HttpListenerWorkerRequest workerRequest = new HttpListenerWorkerRequest
                        (context, _virtualDir, _physicalDir, m_LogLevel);
                    workerRequest.SendStatus(404, "ProcessRequest(): you are denied !");
                    workerRequest.FlushResponse(true);
                    workerRequest.EndOfRequest();
                    return false;
                }
                else if (!string.IsNullOrEmpty(m_ACL_IP_AllowList) && !IsAddressListed(context.Request.RemoteEndPoint.Address.ToString(), m_ACL_IP_AllowList))
                {
                    // When an allow list is set, every address not on it is rejected the same way.
                    if (DCILogLevel.DEBUG <= m_LogLevel) Console.Out.WriteLine("ProcessRequest(): ACL_IP_AllowList is mis-matched, so client is rejected: RemoteEndPoint: {0}", context.Request.RemoteEndPoint);
                    HttpListenerWorkerRequest workerRequest = new HttpListenerWorkerRequest
                        (context, _virtualDir, _physicalDir, m_LogLevel);
                    workerRequest.SendStatus(404, "ProcessRequest(): you are not allowed !");
                    workerRequest.FlushResponse(true);
                    workerRequest.EndOfRequest();
                    return false;
                }

                // ProcessRequest(): process this request.
                Match match = null;
                // Only the path is matched, without the query string.
                if (null != m_rxSkip) match = m_rxSkip.Match(context.Request.Url.AbsolutePath);

                // Matching requests run on the thread pool, so this call returns and the next
                // GetContext can start at once. All other requests are processed on the calling
                // thread before this call returns.
                if (null != match && match.Success)
                {
                    if (DCILogLevel.DEBUG <= m_LogLevel) Console.Out.WriteLine("ProcessRequest(): shared-pool thread is run: url={0}", context.Request.Url.AbsolutePath);

                    ThreadPool.QueueUserWorkItem(new WaitCallback(
                    o =>
                    {
                        HttpListenerWorkerRequest workerRequest = new HttpListenerWorkerRequest
                            (context, _virtualDir, _physicalDir, m_LogLevel);
                        HttpRuntime.ProcessRequest(workerRequest);
                    }
                    ));
                }
                else
                {
                    HttpListenerWorkerRequest workerRequest = new HttpListenerWorkerRequest
                        (context, _virtualDir, _physicalDir, m_LogLevel);
                    HttpRuntime.ProcessRequest(workerRequest);
                }
            }
            catch (HttpListenerException)
            {
                // example: URLACL-registration issue
            }
            catch (ThreadAbortException tabex)
            {
                // This is the only path that returns true. It happens only while the listener
                // still listens and no stop was asked for; the abort is reset, as it would
                // otherwise be rethrown, and RunWSE rebuilds the listener in place.
                Console.Out.WriteLine("HttpListenerWrapper.ProcessRequest(): >>>>> NEED TO FIX <<<<<\n{0}", tabex);
                if (m_listener.IsListening && !m_IsStopped) { Thread.ResetAbort(); return true; } // 複原出錯的 request, 使 HttpListenerWrapper 復行運作.
            }
            catch (Exception ex) // processing error
            {
                Console.Out.WriteLine("HttpListenerWrapper.ProcessRequest(): >>>>> NEED TO FIX <<<<<\n{0}", ex);
            }
            if (DCILogLevel.DEBUG <= m_LogLevel) Console.Out.WriteLine("HttpListenerWrapper.ProcessRequest(): end.");

            return false;
        }

        /// <summary>
        /// A null lease gives this object an unlimited remoting lifetime, so the proxy held by
        /// EntryPoint does not expire between calls.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        private static bool IsAddressListed(string address, string list)
        {
            foreach (string item in list.Split(','))
            {
                string entry = item.Trim();
                if (entry.Length == 0) continue;
                if (string.Equals(address, entry, StringComparison.OrdinalIgnoreCase)) return true;
                if ((entry.EndsWith(".") || entry.EndsWith(":")) &&
                    address.StartsWith(entry, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }
    }
}

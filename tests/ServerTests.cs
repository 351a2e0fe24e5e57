/*
 * Runs EntryPoint the way its host does, against a web root in the temp directory that holds a
 * session page, an echo web service and a copy of the test assemblies. Each server test inits
 * EntryPoint, runs start on its own thread, waits until the port accepts connections, sends HTTP
 * requests and then stops the server, checking that start returns and the worker threads are gone.
 * Other tests stop EntryPoint before it is up, restart a suspended listener and set the IP access
 * lists in the shared configuration.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using vs.com.dalbero.evdalor.telrerel.dci.wse;
using vs.com.dalbero.evdalor.telrerel.dci.wse.SessionManage;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs the module as its host does, with a web root whose bin/ holds the module's assemblies.
    /// </summary>
    public class ServerTests : HostedTest
    {
        /// <summary>
        /// Built once, on first use of the class; the assembly copies overwrite those from earlier
        /// runs.
        /// </summary>
        private static readonly string s_sWebRoot = createWebRoot();
        private EntryPoint m_ep;
        private Thread m_thStart;

        private static string createWebRoot()
        {
            string sRoot = Path.Combine(Path.GetTempPath(), "wse-tests-www");
            Directory.CreateDirectory(Path.Combine(sRoot, "bin"));
            // Every assembly in the test output goes into bin so that ASP.NET, running from this
            // root, can load the module and what it depends on.
            foreach (string sFile in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll"))
            {
                File.Copy(sFile, Path.Combine(sRoot, "bin", Path.GetFileName(sFile)), true);
            }
            // The page creates a session in the process that serves it and writes back the ID that
            // authentication returns; the test then finds that session through its own
            // SessionFactory.
            File.WriteAllText(Path.Combine(sRoot, "session.aspx"),
                "<%@ Page Language=\"C#\" %>\n" +
                "<%@ Import Namespace=\"vs.com.dalbero.evdalor.telrerel.dci.wse.SessionManage\" %>\n" +
                "<% var se = SessionFactory.getInstance().createSessionEntity(Request.UserHostAddress, \"web\", \"pw\");\n" +
                "   Response.Write(SessionAuthentication.getInstance().checkAuthentication(se.SessionID).SessionID); %>");
            // Requests for "svc.asmx/Echo" reach this method through the path-info split in
            // HttpListenerWorkerRequest.
            File.WriteAllText(Path.Combine(sRoot, "svc.asmx"),
                "<%@ WebService Language=\"C#\" Class=\"Svc\" %>\n" +
                "public class Svc : System.Web.Services.WebService\n" +
                "{ [System.Web.Services.WebMethod] public string Echo(string text) { return \"echo:\" + text; } }");
            return sRoot;
        }

        private string Url
        {
            // The bound URL is used as the base for page names, so the configured value has to end
            // with "/".
            get { return (string)m_idcic.GlobalParamMap["bind.list"]; }
        }

        private void launchServer()
        {
            Directory.SetCurrentDirectory(s_sWebRoot);
            m_ep = createEntryPoint();
            m_ep.init();
            // start returns only after stop, so it runs on its own thread and stopServer joins it.
            m_thStart = new Thread(() => m_ep.start());
            m_thStart.Start();
        }

        private void startServer()
        {
            launchServer();
            // Tries up to 100 times, 100 ms apart (about 10 s), to connect to the port; if it
            // never opens, the loop just ends and the first request fails.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (var client = new System.Net.Sockets.TcpClient("127.0.0.1", new Uri(Url).Port)) return;
                }
                catch (System.Net.Sockets.SocketException)
                {
                    Thread.Sleep(100);
                }
            }
        }

        private void stopServer()
        {
            m_ep.stop();
            Assert.True(m_thStart.Join(10000));
            // After stop, both worker-thread fields must have been reset to null.
            Assert.Null(workerThread("wesThread"));
            Assert.Null(workerThread("sessionThread"));
        }

        private Thread workerThread(string sField)
        {
            // GetField gives null for a name it does not find, so a renamed field shows up here as
            // a NullReferenceException.
            return (Thread)typeof(EntryPoint).GetField(sField, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(m_ep);
        }

        private static HttpWebResponse get(string sUrl)
        {
            var request = (HttpWebRequest)WebRequest.Create(sUrl);
            request.Timeout = 60000;
            try
            {
                return (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex)
            {
                // An error status still carries a response, which is returned so that tests can
                // check codes such as 404; when there is no response at all, as with a refused
                // connection, the exception is thrown again.
                if (ex.Response == null) throw;
                return (HttpWebResponse)ex.Response;
            }
        }

        [Fact]
        public void PagesAreServedAndUseTheMainDomainsSessions()
        {
            startServer();
            string sSessionID;
            using (var response = get(Url + "session.aspx"))
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                sSessionID = reader.ReadToEnd();
            }
            Assert.Equal("web", m_sf.getSessionEntity(sSessionID, false).UserName);
            stopServer();
            // Once stopped, nothing is listening, so the request fails without a response and get
            // throws the exception again.
            Assert.Throws<WebException>(() => get(Url + "session.aspx"));
        }

        [Fact]
        public void WebServiceMethodsGetTheirPathAndBody()
        {
            startServer();
            using (var client = new WebClient())
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                // The form value "a%20b" arrives decoded as "a b", and the XML reply holds the
                // returned string between tags, which is why the match is on ">echo:a b<".
                Assert.Contains(">echo:a b<", client.UploadString(Url + "svc.asmx/Echo", "text=a%20b"));
            }
            stopServer();
        }

        [Fact]
        public void StopBeforeTheHostIsUpEndsTheWebServer()
        {
            launchServer();
            // The thread is read right after launch, so stop can be checked to end the web server
            // even though start may not have got far.
            var thWeb = workerThread("wesThread");
            m_ep.stop();
            Assert.True(m_thStart.Join(10000));
            Assert.True(thWeb.Join(30000));
        }

        [Fact]
        public void StopBeforeStartEndsCleanly()
        {
            m_ep = createEntryPoint();
            m_ep.init();
            m_ep.stop();
            Assert.True(m_ep.IsStopped);
            // No GC thread took the stop signal, so it is taken here for the tests that follow.
            SessionGC.getInstance(false).StartGC();
        }

        [Fact]
        public void ASuspendedListenerCanBeStoppedAndStartedAgain()
        {
            // Drives the wrapper on its own, without EntryPoint, to show that Start works again
            // after Suspend and Stop.
            var hlw = new HttpListenerWrapper();
            hlw.Configure(new[] { Url }, "/", s_sWebRoot, m_iac);
            hlw.Start();
            hlw.Suspend();
            hlw.Stop();
            hlw.Start();
            hlw.Stop();
        }

        [Theory]
        [InlineData("acl.ip.deny.list", "127.0.0.", "ProcessRequest(): you are denied !")]
        [InlineData("acl.ip.allow.list", "127.0.0.2, ::1", "ProcessRequest(): you are not allowed !")]
        public void AccessListsRejectClients(string sKey, string sList, string sMessage)
        {
            // The list goes into the shared configuration before the server starts, and the
            // finally block removes it so that later tests are not rejected.
            m_idcic.GlobalParamMap[sKey] = sList;
            try
            {
                startServer();
                using (var response = get(Url + "session.aspx"))
                {
                    // A rejected client gets 404, with the reason as the status description.
                    Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
                    Assert.Equal(sMessage, response.StatusDescription);
                }
                stopServer();
            }
            finally
            {
                m_idcic.GlobalParamMap.Remove(sKey);
            }
        }
    }
}

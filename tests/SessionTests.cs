/*
 * Xunit tests that drive the session layer through a hosted entry point and assert on its visible
 * effects. Most tests first call createEntryPoint. They then work through the session factory
 * m_sf, the object container m_iac and recording doubles that log calls or store cache hashes. The
 * session pool is a shared singleton, so tests that count or compare the whole pool clear
 * SessionEntityList first. The last test needs no entry point: it writes Wowza alias and
 * application files under the configured home and reads them back through static EntryPoint
 * helpers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Spring.Objects.Events;
using vs.com.dalbero.evdalor.telrerel.dci.wse;
using vs.com.dalbero.evdalor.telrerel.dci.wse.SessionManage;
using Xunit;

namespace Tests
{
    /// <summary>
    /// m_iac, m_sf and createEntryPoint are not declared here, so they come from HostedTest.
    /// </summary>
    public class SessionTests : HostedTest
    {
        [Fact]
        public void SessionsAreFoundAndOneLoginPerIPIsKept()
        {
            createEntryPoint();
            var isu = (RecordingSessionUser)m_iac.GetObject("SessionUser");
            // Startup leaves resource entries in the pool, as the next test shows, so they are
            // cleared to make SessionCount and list checks see only the sessions made here.
            m_sf.SessionPool.SessionEntityList.Clear();

            // With a domain and a token, the session ID is the domain and token joined by a
            // backslash.
            var alice = m_sf.createSessionEntity("127.0.0.11", "dom", "alice", "pw", "tok1");
            Assert.Equal(@"dom\tok1", alice.SessionID);
            Assert.Same(alice, m_sf.getSessionEntity(@"dom\tok1", false));
            Assert.Equal(new[] { alice }, m_sf.getSessionEntity("alice", "127.0.0.11", false));
            Assert.Contains(@"decorate dom\tok1", isu.Calls);

            // This is a second login from the same IP with no domain. The earlier alice session is
            // released and dropped, and the new ID is the bare token.
            var bob = m_sf.createSessionEntityByToken("127.0.0.11", null, "bob", "tok2");
            Assert.Equal("tok2", bob.SessionID);
            Assert.Equal("bob", bob.UserName);
            Assert.Contains(@"release dom\tok1", isu.Calls);
            Assert.Null(m_sf.getSessionEntity(@"dom\tok1", false));

            // With no token given, a 20-character session ID is generated.
            var carol = m_sf.createSessionEntity("127.0.0.12", "carol", "pw");
            Assert.Equal(20, carol.SessionID.Length);
            // The two sessions are bob and carol, since alice was replaced.
            Assert.Equal(2, m_sf.SessionCount);
            Assert.Same(bob, m_sf.removeSession("tok2"));
            // Removing an ID a second time returns null rather than throwing.
            Assert.Null(m_sf.removeSession("tok2"));
            Assert.Null(m_sf.getUserNameBySessionID("tok2"));
            Assert.Same(carol, m_sf.releaseSession(carol));
            Assert.Contains("release " + carol.SessionID, isu.Calls);
            Assert.Equal(0, m_sf.SessionCount);
        }

        [Fact]
        public void PublicResourcesAreHandedToUsers()
        {
            createEntryPoint();
            // After startup the pool holds RESOURCE entries, in order r1 then r2.
            var resources = m_sf.SessionPool.SessionEntityList.FindAll(se => se.Type == SessionEntity.TYPE.RESOURCE);
            Assert.Equal(new[] { "r1", "r2" }, resources.ConvertAll(se => (string)se["NAME"]));

            var userA = m_sf.createSessionEntity("127.0.0.21", "a", "pw");
            var userB = m_sf.createSessionEntity("127.0.0.22", "b", "pw");
            var userC = m_sf.createSessionEntity("127.0.0.23", "c", "pw");
            var resA = userA.attachResource("cam", true);
            Assert.NotNull(resA);
            Assert.Same(userA, resA["_OwnerSession_"]);
            // Asking again for the same name returns the resource this session already owns.
            Assert.Same(resA, userA.attachResource("cam", true));
            var resB = userB.attachResource("cam", true);
            Assert.NotSame(resA, resB);
            // Once two users each hold a resource, a third user gets null while both are recently
            // used.
            Assert.Null(userC.attachResource("cam", true));

            // Moving resB's last access back 5 seconds lets it be taken from userB, and its owner
            // becomes userC.
            resB.LastAccessTime = DateTime.Now.AddSeconds(-5);
            Assert.Same(resB, userC.attachResource("cam", true));
            Assert.Same(userC, resB["_OwnerSession_"]);
            Assert.Equal(new[] { resA }, m_sf.getResourceEntity(userA));
        }

        [Fact]
        public void GCReleasesIdlePublishedSessions()
        {
            createEntryPoint();
            m_sf.SessionPool.SessionEntityList.Clear();
            var idle = m_sf.createSessionEntity("127.0.0.31", "idle", "pw");
            var debug = m_sf.createSessionEntity("127.0.0.32", "debug", "pw");
            debug.RunMode = SessionEntity.Mode.DEBUG;
            var forever = m_sf.createSessionEntity("127.0.0.33", "forever", "pw");
            forever["_LifeTime_"] = "-1";
            var busy = m_sf.createSessionEntity("127.0.0.34", "busy", "pw");
            // Only busy keeps a fresh access time. Debug mode and a lifetime of "-1" are expected
            // to exempt the other two stale sessions from collection.
            foreach (var se in new[] { idle, debug, forever }) se.LastAccessTime = DateTime.Now.AddHours(-1);

            var released = new List<SessionEntity>();
            // getInstance returns a shared object, so the handler is detached in finally to keep
            // later tests from adding to this list.
            var gc = SessionGC.getInstance(false);
            SessionGC.SessionClearHandler handler = se => released.Add(se);
            gc.onBeforeReleaseSession += handler;
            // The pool is assigned before the thread starts so the first GC pass can see the
            // sessions.
            gc.SessionPool = SessionPool.getInstance();
            var thread = new Thread(gc.StartGC);
            thread.Start();
            try
            {
                // The loop polls every 100 ms, up to 50 times (5 seconds), until idle is gone.
                for (int i = 0; i < 50 && m_sf.getSessionEntity(idle.SessionID, false) != null; i++) Thread.Sleep(100);
                Assert.Equal(new[] { idle }, released);
                Assert.Equal(new[] { debug, forever, busy }, m_sf.SessionPool.SessionEntityList);
            }
            finally
            {
                gc.unloadGC();
                // unloadGC must end the StartGC loop so the thread joins within 5 seconds.
                Assert.True(thread.Join(5000));
                gc.onBeforeReleaseSession -= handler;
            }
        }

        [Fact]
        public void AuthenticationFindsSessionsOrTheDebugUser()
        {
            createEntryPoint();
            var sa = SessionAuthentication.getInstance();
            var se = m_sf.createSessionEntity("127.0.0.41", "dom", "dave", "pw", "t41");

            Assert.Same(se, sa.checkAuthentication(@"dom\t41"));
            Assert.Same(se, sa.checkAuthentication("dom", "t41"));
            Assert.Same(se, sa.checkAuthentication(new DCISoapHeader(@"dom\t41")));
            // A bare token fails and throws SessionTimeoutException, because the stored ID
            // includes the domain.
            Assert.Throws<SessionTimeoutException>(() => sa.checkAuthentication("t41"));

            // An empty ID yields a built-in debug user, and the same instance is returned on the
            // next call.
            var debugUser = sa.checkAuthentication("");
            Assert.Equal("debugger", debugUser.UserName);
            Assert.Equal("127.0.0.9", debugUser.IP);
            Assert.Equal(SessionEntity.Mode.DEBUG, debugUser.RunMode);
            Assert.Equal("-1", debugUser["_LifeTime_"]);
            Assert.Same(debugUser, sa.checkAuthentication(""));
        }

        [Fact]
        public void SessionsAreMirroredIntoTheCache()
        {
            createEntryPoint();
            var cache = (RecordingCache)m_iac.GetObject("IDDSCache");
            var se = m_sf.createSessionEntity("127.0.0.51", "dom", "erin", "pw", "t51");
            // Each session is mirrored in a hash keyed by "WSE:SESSION:" plus its session ID.
            var hash = cache.Hashes[@"WSE:SESSION:dom\t51"];
            Assert.Equal("erin", hash["user-name"]);
            Assert.Equal(se.LastAccessTime.ToString("yyyyMMdd_HHmmss"), hash["last-access-time"]);

            // Setting a dummy value shows that a lookup with true rewrites last-access-time.
            hash["last-access-time"] = "old";
            m_sf.getSessionEntity(@"dom\t51", true);
            Assert.Equal(se.LastAccessTime.ToString("yyyyMMdd_HHmmss"), hash["last-access-time"]);

            m_sf.removeSession(se);
            Assert.False(cache.Hashes.ContainsKey(@"WSE:SESSION:dom\t51"));
        }

        [Fact]
        public void ClientEventsReachTheConfiguration()
        {
            var ep = createEntryPoint();
            var output = new StringWriter();
            var stdout = Console.Out;
            // Output is captured to check the handler's trace line, and restored in finally even
            // if publishing throws.
            Console.SetOut(output);
            try
            {
                m_iac.PublishEvent(ep, new ApplicationEventArgs());
            }
            finally
            {
                Console.SetOut(stdout);
            }
            Assert.Contains("HandleApplicationEvent(): sender = " + ep, output.ToString());
        }

        [Fact]
        public void WowzaAliasesAndConfigAreRead()
        {
            string sConf = Path.Combine(EntryPoint.m_sWowzaHome, "conf");
            Directory.CreateDirectory(Path.Combine(sConf, "live"));
            // The second line has leading spaces and two '=' signs. The blank line comes before
            // cam3.
            File.WriteAllText(Path.Combine(sConf, "aliasmap.stream.txt"), "cam1=stream_a\n  cam2=stream_b=x\n\ncam3=after_blank\n");
            File.WriteAllText(Path.Combine(sConf, "live", "Application.xml"), "<Root><Application><Name>live</Name></Application></Root>");

            // The value is everything after the first '=', so the second '=' stays in the result.
            Assert.Equal("stream_b=x", EntryPoint.lookupWowza("cam2"));
            Assert.Null(EntryPoint.lookupWowza("cam"));
            // cam3 comes after a blank line and is not found, and a partial key such as "cam"
            // matches nothing.
            Assert.Null(EntryPoint.lookupWowza("cam3"));
            Assert.Equal("live", EntryPoint.getWowzaConfigData("live", "/Root/Application/Name"));
            // The XPath is read from conf/<app>/Application.xml, and an application with no file
            // gives null.
            Assert.Null(EntryPoint.getWowzaConfigData("vod", "/Root/Application/Name"));
        }
    }
}

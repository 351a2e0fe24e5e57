/*
 * Sweeps idle sessions out of a SessionPool on a timer. StartGC loops on the calling thread: every
 * _gc_interval seconds it locks the pool, collects expired sessions, raises onBeforeReleaseSession
 * for each and passes it to SessionFactory.releaseSession, until unloadGC signals the loop to
 * stop. The pool must be assigned through SessionPool before StartGC runs, since the loop locks on
 * it. The intervals are fixed by the getInstance call that first creates the singleton.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace vs.com.dalbero.evdalor.telrerel.dci.wse.SessionManage
{
    public class SessionGC
    {
        public delegate void SessionClearHandler(SessionEntity se);
        /// <summary>
        /// Raised with each expired session just before release; if a handler throws, the error is
        /// printed and that session's releaseSession call is skipped.
        /// </summary>
        public event SessionClearHandler onBeforeReleaseSession;

        /// <summary>
        /// When false, the per-session status lines in getExpiredSessions are not printed; the
        /// messages in StartGC still print.
        /// </summary>
        protected bool m_IsConsoleMessageShown = true;
        public bool IsConsoleMessageShown
        {
            get { return m_IsConsoleMessageShown; }
            set { m_IsConsoleMessageShown = value; }
        }

        private SessionPool _sessionPool;
        public SessionPool SessionPool
        {
            set { _sessionPool = value; }
        }

        /// <summary>
        /// Starts unsignalled; unloadGC sets it, which makes the WaitOne in StartGC return true and
        /// end the loop.
        /// </summary>
        private AutoResetEvent areClosed = new AutoResetEvent(false);

        /// <summary>
        /// Seconds between sweeps.
        /// </summary>
        private static int _gc_interval = 10;

        /// <summary>
        /// Idle limit in seconds for sessions that carry no "_LifeTime_" value of their own.
        /// </summary>
        private static int _session_expired_interval = 30;

        private static SessionGC _sessionGC;

        private SessionGC(bool IsDebug)
        {
            m_IsDebug = IsDebug;
        }

        private bool m_IsDebug;

        public static SessionGC getInstance(bool IsDebug = false)
        {
            return getInstance(null, null, IsDebug);
        }
        /// <summary>
        /// 获取实例化多线程类
        /// </summary>
        /// <param name="sSessionExpiredInterval"></param>
        /// <param name="sGCInterval"></param>
        /// <param name="IsDebug"></param>
        /// <returns></returns>
        public static SessionGC getInstance(string sSessionExpiredInterval, string sGCInterval, bool IsDebug)
        {
            if (_sessionGC == null)
            {
                if (!string.IsNullOrEmpty(sSessionExpiredInterval))
                {
                    _session_expired_interval = int.Parse(sSessionExpiredInterval);
                }
                if (!string.IsNullOrEmpty(sGCInterval))
                {
                    _gc_interval = int.Parse(sGCInterval);
                }
                _sessionGC = new SessionGC(IsDebug);
            }
            return _sessionGC;
        }
        /// <summary>
        /// 开始进行过期SESSIO监控
        /// </summary>
        public void StartGC()
        {
            while (true)
            {
                // Waits up to _gc_interval * 1000 ms (10 s by default); a true result means
                // unloadGC was called.
                if (areClosed.WaitOne(_gc_interval * 1000)) break;

                // The pool's lock is held through the scan and every release, so other code
                // locking the same pool object waits for the whole sweep.
                lock (_sessionPool)
                {
                    List<SessionEntity> ls = getExpiredSessions();
                    // Leaves the lock and goes back to waiting for the next interval.
                    if (ls.Count == 0) continue;
                    SessionFactory sf = SessionFactory.getInstance();
                    foreach (SessionEntity se in ls)
                    {
                        Console.Out.WriteLine("StartGC(): session is expired: user-name = {0}", se.UserName);
                        // Each session gets its own try, so one failing handler or release does
                        // not stop the rest.
                        try
                        {
                            if (onBeforeReleaseSession != null)
                                onBeforeReleaseSession(se);
                            sf.releaseSession(se);
                        }
                        catch (Exception ex)
                        {
                            Console.Out.WriteLine(ex.Message);
                        }
                    }
                }
            }

            Console.WriteLine("StartGC(): done.");
        }

        public void unloadGC()
        {
            areClosed.Set();
        }

        /// <summary>
        /// A session's limit is its "_LifeTime_" entry parsed as an int, otherwise the default, and
        /// -1 means it never expires. For example, with limit 30 and a last access 45 s ago, idle
        /// is 45 &gt;= 30, so the session expires and is collected unless its RunMode is DEBUG.
        /// </summary>
        private List<SessionEntity> getExpiredSessions()
        {
            if (m_IsDebug)
                Console.WriteLine("getExpiredSessions(): Session Count = {0} ----------------------------------------", _sessionPool.SessionEntityList.Count);
            List<SessionEntity> ls = new List<SessionEntity>();
            foreach (SessionEntity se in _sessionPool.SessionEntityList)
            {
                int iLifeTime = _session_expired_interval;
                if (se["_LifeTime_"] != null)
                    iLifeTime = int.Parse(se["_LifeTime_"] as string);
                // The cast drops fractional seconds, so 29.9 s of idle time counts as 29.
                int iIdleSeconds = (int)(DateTime.Now.Subtract(se.LastAccessTime)).TotalSeconds;
                if ((iLifeTime != -1 && iIdleSeconds >= iLifeTime))
                {
                    if (m_IsConsoleMessageShown) Console.Out.WriteLine("getExpiredSessions(): UN={0}, IP={1}, LT={2}, MT={3}, SID={4}: (Expired) reclaim all allocated resources.", se.UserName, se.IP, se.LastAccessTime.ToString("yyyyMMdd_HHmmss"), iLifeTime, se.SessionID);
                    if (se.RunMode != SessionEntity.Mode.DEBUG)
                        ls.Add(se);
                }
                else
                {
                    // Prints remaining time as limit minus idle, or 0 for a -1 limit; with limit
                    // 30 and idle 12 it prints RT=18/30 and "idle", since idle exceeds 10 s.
                    if (m_IsConsoleMessageShown) Console.Out.WriteLine("getExpiredSessions(): UN={0}, IP={1}, LT={2}, RT={3}/{4}, SID={6}: ({5})", se.UserName, se.IP, se.LastAccessTime.ToString("yyyyMMdd_HHmmss"), iLifeTime == -1 ? 0 : iLifeTime - iIdleSeconds, iLifeTime, iIdleSeconds > 10 ? "idle" : "running", se.SessionID);
                }
            }
            return ls;
        }
    }
}

/*
 * Creates, looks up and removes SessionEntity objects in the shared SessionPool, locking that pool
 * for each access. When IDCIC is set with a cache server configured, an IDDSCache from the Spring
 * context mirrors each session as a hash keyed WSE:SESSION:{id}. Additions, time-refreshing
 * lookups and removals keep that mirror in step with the pool. Creating a user session can first
 * release older user sessions from the same IP, then generates a random token ID that ISU may
 * decorate and an optional builder may replace before the result is pooled. The debug user is
 * found in the pool or created on demand from configuration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Services.Protocols;
using System.Web.Security;
using System.Runtime.Remoting;
using System.Security.Cryptography;

using vs.com.dalbero.evdalor.telrerel.dci.wse.itf;
using vs.com.dalbero.evdalor.telrerel.dci.ped.itf;
using vs.com.dalbero.evdalor.telrerel.dci.wse.proxy;
using Spring.Context.Support;
using vs.com.dalbero.evdalor.pdss.flnet.itf;
using Spring.Context;

namespace vs.com.dalbero.evdalor.telrerel.dci.wse.SessionManage
{
    /// <summary>
    /// About SessionFactory
    /// </summary>
    public class SessionFactory : MarshalByRefObject
    {

        /// /// <summary>
        /// session的有效期
        /// </summary>
        private TimeSpan _sessionTimeOut = new TimeSpan(0, 30, 0);
        /// <summary>
        /// Guards singleton creation in getInstance.
        /// </summary>
        private static readonly object m_oSyncRoot = new object();

        /// <summary>
        /// Cache key pattern: session A1 maps to WSE:SESSION:A1, whose hash holds the fields
        /// user-name and last-access-time.
        /// </summary>
        const string KEY_SESSION_BASE = "WSE:SESSION:{0}";

        /// <summary>
        /// Optional hook; when set, it decorates new session IDs and releases session resources in
        /// releaseSession.
        /// </summary>
        private ISessionUser m_isu;
        private IDCIConfiguration m_idcic;
        /// <summary>
        /// Stays null unless IDCIC configured a cache server, and every cache write below checks it
        /// first.
        /// </summary>
        private IDDSCache m_iddsc;

        public ISessionUser ISU
        {
            get
            {
                return m_isu;
            }
            set
            {
                m_isu = value;
            }
        }


        public IDCIConfiguration IDCIC
        {
            get
            {
                return m_idcic;
            }
            set
            {
                m_idcic = value;

                // The cache is only wired when cache.ServerAddress is configured. The mere
                // presence of cache.action.ClearAtStart, whatever its value, then triggers
                // clear(null). The assigned value must not be null.
                if (m_idcic.GlobalParamMap.ContainsKey("cache.ServerAddress"))
                {
                    IApplicationContext ctx = ContextRegistry.GetContext();  //Web应用的启动进程AppDomain会向Spring构建的ObjectFactory注册获取IApplicationContext
                    m_iddsc = ctx.GetObject("IDDSCache") as IDDSCache;
                    if (m_idcic.GlobalParamMap.ContainsKey("cache.action.ClearAtStart"))
                    {
                        m_iddsc.clear(null);
                    }
                }
            }
        }


        public TimeSpan SessionTimeOut
        {
            get { return _sessionTimeOut; }
            set { _sessionTimeOut = value; }
        }



        public SessionPool SessionPool
        {
            // The returned object serves both as the holder of the session list and as the lock
            // object for pool access here and in SessionEntity.attachResource.
            get { return SessionPool.getInstance(); }
        }




        #region 构造器

        /// <summary>
        /// 初始化
        /// </summary>
        private SessionFactory() { }


        /// <summary>
        /// SessionFactory单实例类
        /// </summary>
        /// <returns></returns>
        public static SessionFactory getInstance()
        {
            // Holding the lock across the check and the creation yields one instance for
            // concurrent first callers.
            lock (m_oSyncRoot)
            {
                if (s_sf == null)
                {
                    s_sf = new SessionFactory();
                }
                return s_sf;
            }
        }


      

        #endregion


        /// <summary>
        /// Defaults to true, which makes createSessionEntity release existing user sessions from
        /// the same IP before adding the new one.
        /// </summary>
        private bool m_IsLoginOnceFromSingleIP = true;

        /// <summary>
        /// 是否只允许单IP只允许一次登录
        /// </summary>
        public bool IsLoginOnceFromSingleIP
        {
            get { return m_IsLoginOnceFromSingleIP; }
            set { m_IsLoginOnceFromSingleIP = value; }
        }


        public override Object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// 生成session
        /// </summary>
        /// <param name="IP">请求IP</param>
        /// <param name="UID">用户名</param>
        /// <param name="Pwd">密码</param>
        /// <returns></returns>

        public SessionEntity createSessionEntityByToken(string IP, string sDomain, string sUserName, string sToken)
        {
            // Passes no password; the token becomes the session ID instead of a random one.
            return createSessionEntity(IP, sDomain, sUserName, null, sToken);
        }

        /// <summary>
        /// 生成session
        /// </summary>
        /// <param name="IP">请求IP</param>
        /// <param name="UID">用户名</param>
        /// <param name="Pwd">密码</param>
        /// <returns></returns>
        public SessionEntity createSessionEntity(string IP, string username, string password)
        {
            return createSessionEntity(IP, null, username, password, null);
        }

        /// <summary>
        /// Builds a PUBLISH user session stamped with the current time as both CreateTime and
        /// LastAccessTime. It derives the session ID from the token and optional domain, lets ISU
        /// and the builder adjust the result, and pools it and mirrors it in the cache.
        /// </summary>
        public SessionEntity createSessionEntity(string sFromIP, string sDomain, string sUserName, string sPassword, string sToken, SessionEntityBuilder<SessionEntity> seb = null)
        {
            Console.Out.WriteLine("SessionFactory.createSessionEntity(): called: APD = {0}", AppDomain.CurrentDomain.FriendlyName);

            SessionEntity seReturn = null;

            if (IsLoginOnceFromSingleIP)
            {
                // SessionGC.getInstance(false) is called before old sessions are scanned; its
                // return value is not kept.
                SessionGC.getInstance(false);

                // A null user name matches any user. The call returns a separate list, so
                // releasing entries inside the loop does not disturb iteration.
                List<SessionEntity> lstOldUsers = getSessionEntity(null, sFromIP, false);
                foreach (SessionEntity seOld in lstOldUsers)
                {
                    // Resource sessions from the same IP are left in place; only user sessions are
                    // released.
                    if (seOld.Type != SessionEntity.TYPE.USER) continue;
                    releaseSession(seOld);
                }
            }
            seReturn = new SessionEntity(SessionEntity.Mode.PUBLISH, SessionEntity.TYPE.USER);
            seReturn.IP = sFromIP;
            seReturn.Domain = sDomain;
            seReturn.UserName = sUserName;
            seReturn.Password = sPassword;
            seReturn.CreateTime = seReturn.LastAccessTime = DateTime.Now;

            if (string.IsNullOrEmpty(sToken))
            {
                // With no token given, 10 random bytes become a 20-character uppercase hex string:
                // BitConverter yields AB-CD-..., and removing the dashes leaves ABCD....
                byte[] tokenBytes = new byte[10];
                using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
                {
                    rng.GetBytes(tokenBytes);
                }
                sToken = BitConverter.ToString(tokenBytes).Replace("-", "");
            }

            // Example: domain CORP and token 3F9A... give CORP\3F9A..., the same form
            // checkAuthentication rebuilds from a domain and ID.
            if (string.IsNullOrEmpty(sDomain))
            {
                seReturn.SessionID = sToken;
            }
            else
            {
                seReturn.SessionID = sDomain + @"\" + sToken;
            }

            //对于APM环境下创建，是否为相同key
            if (m_isu != null) seReturn.SessionID = m_isu.decorateSessionID(seReturn);


            // The builder may return a different entity or null; null means nothing is pooled and
            // the caller receives null.
            if (seb != null) seReturn = seb(seReturn);

            if (seReturn != null)
            {
                addSession(seReturn);
            }

            Console.Out.WriteLine("createSessionEntity(): finished:");

            return seReturn;
        }

        /// <summary>
        /// 增加session到HashTable
        /// </summary>
        /// <param name="se"></param>
        /// <returns></returns>
        /// 
        public SessionEntity addSession(SessionEntity se)
        {
            Console.Out.WriteLine("addSession() called.");

            // The list is only changed under the pool lock, matching every other reader and
            // writer.
            lock (SessionPool)
            {
                SessionPool.SessionEntityList.Add(se);
                Console.WriteLine("addSession(): {0} session {1} has been added: remained session-count = {2}", se.Type, se.SessionID, SessionPool.SessionEntityList.Count);
            }

            // Access time is written as yyyyMMdd_HHmmss text, the same format the lookups use when
            // they refresh it.
            if (m_iddsc != null)
            {
                string sCacheKey = string.Format(KEY_SESSION_BASE, se.SessionID);
                m_iddsc.HashSet(sCacheKey, "user-name", se.UserName);
                m_iddsc.HashSet(sCacheKey, "last-access-time", se.LastAccessTime.ToString("yyyyMMdd_HHmmss"));
            }
            return se;
        }

        public SessionEntity releaseSession(SessionEntity se)
        {
            // ISU frees anything tied to the session before it leaves the pool; this runs even if
            // the session turns out not to be pooled.
            if (m_isu != null ) m_isu.releaseSessionResource(se);
            return removeSession(se);
        }

        /// <summary>
        /// 删除指定ID的session
        /// </summary>
        /// <param name="sessionID">session ID</param>
        public SessionEntity removeSession(string sessionID)
        {
            // The lookup does not refresh the access time; an unknown ID passes null on to the
            // overload below.
            return removeSession(getSessionEntity(sessionID, false));
        }

        public SessionEntity removeSession(SessionEntity se)
        {
            lock (SessionPool)
            {
                // The cache entry is cleared only when the entity was actually in the pool, so a
                // second removal of the same session returns null and touches nothing.
                if (SessionPool.SessionEntityList.Remove(se))
                {
                    Console.WriteLine("removeSession(): session is removed: id = {0}, type = {1}, remained session-count = {2}", se.SessionID, se.Type, SessionPool.SessionEntityList.Count);

                    if (m_iddsc != null)
                    {
                        m_iddsc.clear(string.Format(KEY_SESSION_BASE, se.SessionID));
                        Console.WriteLine("removeSession(): cached session is cleared: id = {0}", se.SessionID);
                    }
                    return se;
                }
            }
            return null;
        }



        /// <summary>
        /// Both filters are optional, since null or empty matches any value; (null, ip) returns
        /// every session from that IP, users and resources alike. With IsTimeUpdated, each match is
        /// refreshed in the pool and the cache.
        /// </summary>
        public List<SessionEntity> getSessionEntity(String sUserName, String sFromIP, bool IsTimeUpdated)
        {
            List<SessionEntity> lstResults = new List<SessionEntity>();

            lock (SessionPool)
            {
                foreach (SessionEntity se in SessionPool.SessionEntityList)
                {
                    if (!string.IsNullOrEmpty(sUserName) && sUserName != se.UserName) continue;
                    if (!string.IsNullOrEmpty(sFromIP) && sFromIP != se.IP) continue;

                    if (IsTimeUpdated)
                    {
                        se.LastAccessTime = DateTime.Now;
                        if (m_iddsc != null)
                        {
                            string sCacheKey = string.Format(KEY_SESSION_BASE, se.SessionID);
                            m_iddsc.HashSet(sCacheKey, "last-access-time", se.LastAccessTime.ToString("yyyyMMdd_HHmmss"));
                        }
                    }
                    lstResults.Add(se);
                }
            }
            return lstResults;
        }


        /// <summary>
        /// 从集合里提取一个session
        /// </summary>
        /// <param name="sSID"></param>
        /// <returns></returns>
        public SessionEntity getSessionEntity(String sSID, bool IsTimeUpdated)
        {
            SessionEntity seResult = null;

            lock (SessionPool)
            {
                foreach (SessionEntity se in SessionPool.SessionEntityList)
                {
                    // The first session whose ID is exactly equal wins; string inequality here is
                    // ordinal and case-sensitive.
                    if (sSID != se.SessionID) continue;

                    if (IsTimeUpdated)
                    {
                        se.LastAccessTime = DateTime.Now;
                        if (m_iddsc != null)
                        {
                            string sCacheKey = string.Format(KEY_SESSION_BASE, se.SessionID);
                            m_iddsc.HashSet(sCacheKey, "last-access-time", se.LastAccessTime.ToString("yyyyMMdd_HHmmss"));
                        }
                    }
                    seResult = se;
                    break;
                }
            }
            return seResult;
        }

        /// <summary>
        /// Collects RESOURCE sessions whose _OwnerSession_ is this same user entity, compared by
        /// reference.
        /// </summary>
        public List<SessionEntity> getResourceEntity(SessionEntity seUsr)
        {
            List<SessionEntity> lstResult = new List<SessionEntity>();

            lock (SessionPool)
            {
                foreach (SessionEntity se in SessionPool.SessionEntityList)
                {
                    if (se.Type != SessionEntity.TYPE.RESOURCE) continue;
                    if (seUsr == se["_OwnerSession_"] as SessionEntity) lstResult.Add(se);
                }
            }

            return lstResult;
        }


        /// <summary>
        /// 取得Debug User
        /// </summary>
        /// <returns></returns>
        public SessionEntity getDebugUserEntity(bool IsTimeUpdated)
        {
            Console.Out.WriteLine("getDebugUserEntity(): called.");

            SessionEntity seResult = null;

            try
            {
                lock (SessionPool)
                {
                    foreach (SessionEntity se in SessionPool.SessionEntityList)
                    {
                        if (se.Type == SessionEntity.TYPE.USER)     //当本地调用时无USER SESSION
                        {
                            if (se.RunMode == SessionEntity.Mode.DEBUG)
                            {
                                seResult = se;
                                if (IsTimeUpdated)
                                {
                                    seResult.LastAccessTime = DateTime.Now;
                                    if (m_iddsc != null)
                                    {
                                        string sCacheKey = string.Format(KEY_SESSION_BASE, se.SessionID);
                                        m_iddsc.HashSet(sCacheKey, "last-access-time", se.LastAccessTime.ToString("yyyyMMdd_HHmmss"));
                                    }
                                }
                                break;
                            }
                        }
                    }
                }

                //如果没有debug session, 则先生成
                if (seResult == null)
                {
                    // Creation needs Mode equal to DEBUG in any letter case and a DebugParam of
                    // exactly three comma-separated parts, read as IP, user name and password,
                    // e.g. ip,tester,pw. Anything else leaves the result null.
                    string strOsMode = IDCIC.GlobalParamMap["Mode"] as string;
                    if (strOsMode != null)
                    {
                        if (strOsMode.ToUpper() == "DEBUG")
                        {
                            string strParam = IDCIC.GlobalParamMap["DebugParam"] as string;
                            if (!string.IsNullOrEmpty(strParam))
                            {
                                string[] sParam = strParam.Split(',');
                                if (sParam.Length == 3)
                                {
                                    // This goes through createSessionEntity, so the session is
                                    // pooled and cached as PUBLISH first and only then switched to
                                    // DEBUG. It may also release other user sessions from the same
                                    // IP.
                                    seResult = this.createSessionEntity(sParam[0], sParam[1], sParam[2]);
                                    seResult.RunMode = SessionEntity.Mode.DEBUG;
                                    seResult["_LifeTime_"] = "-1";    //永不过期
                                }
                                else Console.Out.WriteLine("GetDebugUserEntity(): there is no proper 'DebugParam' is defined.");
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception, for example from an unset IDCIC, is only logged, and whatever
                // seResult holds at that point is returned.
                Console.Out.WriteLine(e.Message);
            }

            return seResult;
        }


        /// <summary>
        /// Returns null for an unknown ID and leaves the access time unchanged.
        /// </summary>
        public string getUserNameBySessionID(String sID)
        {
            SessionEntity se = getSessionEntity(sID, false);
            return se == null ? null : se.UserName;
        }

        /// <summary>
        /// 共享池中活动连接数
        /// </summary>
        public int SessionCount
        {
            get
            {
                if (SessionPool != null)
                {
                    return SessionPool.SessionEntityList.Count;
                }
                else
                {
                    // -1 is returned only when the SessionPool property yields null.
                    return -1;
                }
            }
        }

        /// <summary>
        /// Backing field of the singleton; it is public, so assigning it directly changes what
        /// getInstance returns.
        /// </summary>
        public static SessionFactory s_sf;
        /// <summary>
        /// Hook for createSessionEntity: it receives the freshly built entity and returns the one
        /// to pool, or null to pool nothing.
        /// </summary>
        public delegate SessionEntity SessionEntityBuilder<T>(T se);
    }
}

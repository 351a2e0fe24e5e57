/*
 * Authenticates service calls by resolving a session ID to a pooled SessionEntity through the
 * SessionFactory singleton. The ID can come from a SOAP header, a domain and ID pair, or a plain
 * string. An empty ID falls back to the debug user, and an unknown ID raises
 * SessionTimeoutException. SessionAuthentication is itself a lazily created, lock-guarded
 * singleton. Its instance reads the configured Mode once when constructed, so SessionFactory's
 * IDCIC must already be set by then.
 */
using System;
using System.Web.Security;
using System.Web.Services.Protocols;

using vs.com.dalbero.evdalor.telrerel.dci.wse.proxy;

namespace vs.com.dalbero.evdalor.telrerel.dci.wse.SessionManage
{
    /// <summary>
    /// SOAP header that carries the caller's session ID to the checkAuthentication overload taking
    /// a header; the attribute on SessionID serializes it as an unqualified XML element.
    /// </summary>
    public class DCISoapHeader : SoapHeader
    {
        private string _sessionID;

        public DCISoapHeader() { }

        public DCISoapHeader(string sSID)
        {
            this._sessionID = sSID;
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string SessionID
        {
            get
            {
                return _sessionID;
            }
            set
            {
                _sessionID = value;
            }
        }
    }

    /// <summary>
    /// Session验证
    /// </summary>
    public class SessionAuthentication : MarshalByRefObject
    {
        private static SessionAuthentication _sessionAuthentication;
        private static readonly object m_oSyncRoot = new Object();

        /// <summary>
        /// Read once when the singleton is built, so later changes to the Mode parameter are not
        /// seen by setDebugUser.
        /// </summary>
        private string strMode = SessionFactory.getInstance().IDCIC.GlobalParamMap["Mode"] as string;

        #region 构造函数
        /// <summary>
        /// 初始化
        /// </summary>
        private SessionAuthentication() { }

        /// <summary>
        /// SessionAuthentication单实例类
        /// </summary>
        /// <returns></returns>
        public static SessionAuthentication getInstance()
        {
            // Holding the lock across the null check and the creation means concurrent first
            // callers all receive the same instance.
            lock (m_oSyncRoot)
            {
                if (_sessionAuthentication == null)
                {
                    _sessionAuthentication = new SessionAuthentication();
                }
                return _sessionAuthentication;
            }
        }
        #endregion


        /// <summary>
        /// A null lease makes this remoting object live as long as its AppDomain instead of
        /// expiring after the default lease time.
        /// </summary>
        public override Object InitializeLifetimeService()
        {
            return null;
        }

        public SessionEntity setDebugUser(string FromIP, string userName, string password)
        {
            if (strMode == null) return null;
            // ToUpper makes the check case-insensitive, so "debug" and "Debug" also enable it; any
            // other mode returns null.
            if (strMode.ToUpper() != "DEBUG") return null;

            // Returns the existing debug session or builds one from DebugParam, refreshing its
            // access time; the caller's IP and credentials then overwrite its fields.
            SessionEntity se = SessionFactory.getInstance().getDebugUserEntity(true);
            if (se != null)
            {
                se.IP = FromIP;
                se.UserName = userName;
                se.Password = password;
                se.LastAccessTime = DateTime.Now;
                
                SessionFactory.getInstance().ISU.decorateSessionID(se);
                return se;
            }
            return null;
          
        }



        /// <summary>
        ///  验证会话Session
        /// </summary>
        /// <returns></returns>
        public SessionEntity checkAuthentication(string sDomain, string sSID, SessionFactory.SessionEntityBuilder<SessionEntity> seb = null)
        {
            // Builds the pooled ID form domain\sid, e.g. CORP and A1B2 give CORP\A1B2; a null
            // domain leaves the ID unprefixed.
            string sSessionID = sDomain;
            if (sSessionID == null) sSessionID = string.Empty;
            else sSessionID += "\\";
            sSessionID += sSID;

            return checkAuthentication(sSessionID, seb);
        }

        public SessionEntity checkAuthentication(DCISoapHeader dciSoapHeader, SessionFactory.SessionEntityBuilder<SessionEntity> seb = null)
        {
            // A null header passes a null ID on, which the string overload treats as the
            // debug-user case.
            return checkAuthentication(dciSoapHeader == null ? null : dciSoapHeader.SessionID, seb);
        }

        public SessionEntity checkAuthentication(string sSID, SessionFactory.SessionEntityBuilder<SessionEntity> seb = null)
        {
            SessionEntity seReturn = null;
            // With no ID the debug user is returned, which is null when no debug session exists
            // and Mode is not DEBUG.
            if (string.IsNullOrEmpty(sSID))
            {
                seReturn = SessionFactory.getInstance().getDebugUserEntity(true);
            }
            else
            {
                seReturn = SessionFactory.getInstance().getSessionEntity(sSID, true);
                // The lookup refreshes LastAccessTime on a hit; a missing entry, for example one
                // already removed from the pool, surfaces as SessionTimeoutException.
                if (seReturn == null) throw (new SessionTimeoutException());
            }

            Console.Out.WriteLine("CheckAuthentication() finished: UserName = {0}", (seReturn == null ? "(null)" : seReturn.UserName));
            return seReturn;
        }
    }

    /// <summary>
    /// Thrown by checkAuthentication when a non-empty session ID matches no pooled session.
    /// </summary>
    public class SessionTimeoutException : Exception
    {
        public SessionTimeoutException() :base() { }
    }
}

/*
 * Process-wide singleton holding the list of live SessionEntity objects. Creation is guarded by
 * m_oSyncRoot, so concurrent first calls get one instance. The list itself has no synchronization
 * of its own; SessionGC locks the pool object while it reads and releases entries.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Remoting.Lifetime;
namespace vs.com.dalbero.evdalor.telrerel.dci.wse.SessionManage
{
    public class SessionPool : MarshalByRefObject
    {
        private static SessionPool _sessionPool = null;
        private static readonly object m_oSyncRoot = new object();

        private List<SessionEntity> _sEntityList = null;
        public List<SessionEntity> SessionEntityList
        {
            get { return _sEntityList; }
        }

        private SessionPool()
        {
            _sEntityList = new List<SessionEntity>();
        }

        public static SessionPool getInstance()
        {
            lock (m_oSyncRoot)
            {
                if (_sessionPool == null)
                {
                    _sessionPool = new SessionPool();
                }
                return _sessionPool;
            }
        }
    }
}

/*
 * Represents one pooled session, either a user session or a resource session, with its caller IP,
 * credentials, timestamps and a string-keyed attribute map. Resource sessions use the map entries
 * _ResGroup_, _OwnerSession_ and _OwnerTimeout_ to record which user session holds them.
 * attachResource assigns one to the calling user session under the pool's lock. LastAccessTime
 * drives both that takeover rule and CompareTo, which orders the most recently used sessions
 * first.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using vs.com.dalbero.evdalor.telrerel.dci.wse.proxy;

namespace vs.com.dalbero.evdalor.telrerel.dci.wse.SessionManage
{
    /// <summary>
    /// DCIsession实体类
    /// </summary>
    public class SessionEntity : MarshalByRefObject, IComparable
    {
        private string _sessionId;
        private string _ip;
        private string m_sUserName;
        private string m_sPassword;
        private DateTime _createTime;
        private DateTime _lastAccessTime;
        private SessionEntity.Mode _mode;
        private string m_sDomain;

        /// <summary>
        /// Joins ID, user name and IP with dots, e.g. session A1, user alice and IP x give
        /// A1.alice.x; null parts become empty text.
        /// </summary>
        public override string ToString()
        {
            return _sessionId + '.' + m_sUserName + '.' + _ip;
        }

        /// <summary>
        /// Picks a RESOURCE session in group sResGroup for this user session. It prefers one this
        /// session already owns, then an unowned one, then one whose owner has been idle past its
        /// timeout. It claims the chosen session by setting _OwnerSession_ and returns it, or
        /// returns null if none qualifies.
        /// </summary>
        public SessionEntity attachResource(string sResGroup, bool IsTimeUpdated)
        {
            SessionEntity seResourceAttached = null;
            SessionFactory sf = SessionFactory.getInstance();
            bool bResAttached = false;
            bool bFreeRes = false;

            // Locking the shared pool keeps the scan and the ownership change atomic against other
            // sessions claiming resources and against SessionFactory adding or removing entries.
            lock (sf.SessionPool)
            {
                foreach (SessionEntity se in sf.SessionPool.SessionEntityList)
                {
                    if (se.Type != TYPE.RESOURCE) continue;
                    if (sResGroup != se["_ResGroup_"].ToString()) continue;

                    // Reference comparison: only this exact entity counts as owner, and the break
                    // stops the search because an owned resource always wins.
                    if (se["_OwnerSession_"] == this)
                    {
                        bResAttached = true;
                        seResourceAttached = se;
                        break;
                    }
                    else if (se["_OwnerSession_"] == null)
                    {
                        // Later free entries overwrite earlier ones, so the last free resource in
                        // the list is taken; a free one also replaces any expired candidate seen
                        // before it.
                        bFreeRes = true;
                        seResourceAttached = se;
                    }
                    else
                    {
                        int iOwnerTimeout = 30;    //会话超时开始标记30s，超过旧的，挂载新的
                        // _OwnerTimeout_ must hold integer text in seconds or Int32.Parse throws;
                        // without the entry, 30 seconds applies.
                        if (se["_OwnerTimeout_"] != null) iOwnerTimeout = Int32.Parse(se["_OwnerTimeout_"] as string);
                        // Example: with a timeout of 30 and a resource last used 45 seconds ago,
                        // 45 > 30 makes it a candidate; once a free resource has been seen,
                        // expired ones are ignored.
                        if (!bFreeRes && (DateTime.Now.Subtract(se.LastAccessTime).TotalSeconds > iOwnerTimeout))
                        {
                            seResourceAttached = se;
                        }
                    }
                }

                if (seResourceAttached != null)
                {
                    // An already owned resource needs no ownership change, only the optional time
                    // refresh below.
                    if (bResAttached)
                    {
                        Console.Out.WriteLine("attachResource(): revised resource-session: PK = " + seResourceAttached.SessionID);
                    }
                    else if (bFreeRes)
                    {
                        seResourceAttached["_OwnerSession_"] = this;
                        Console.Out.WriteLine("attachResource(): free attached resource-session: PK = " + seResourceAttached.SessionID);
                    }
                    else
                    {
                        seResourceAttached["_OwnerSession_"] = this;
                        Console.Out.WriteLine("attachResource(): expired attached resource-session: PK = " + seResourceAttached.SessionID);
                    }

                    // Ownership expiry is measured on the resource's own LastAccessTime, so
                    // refreshing it here keeps other sessions from taking the resource over.
                    if (IsTimeUpdated) seResourceAttached.LastAccessTime = DateTime.Now;
                                
                }
            }
            return seResourceAttached;
        }


        /// <summary>
        /// Same unlimited remoting lease as the other session classes, so pooled entities are not
        /// collected while referenced remotely.
        /// </summary>
        public override Object InitializeLifetimeService()
        {
            return null;
        }
        /// <summary>
        /// session类型
        /// </summary>
        public enum TYPE
        {
            USER,
            RESOURCE
        }
        /// <summary>
        /// 会话的模式
        /// </summary>
        public enum Mode
        {
            DEBUG,
            PUBLISH
        }

        private TYPE m_typ = TYPE.USER;
        /// <summary>
        /// Backs the indexer; session code stores _ResGroup_, _OwnerSession_, _OwnerTimeout_ and
        /// _LifeTime_ here.
        /// </summary>
        private Hashtable htMap = new Hashtable();

        public SessionEntity(Mode mod, TYPE typ)
        {
            this._mode = mod;
            this.m_typ = typ;

        }

        public void RemoveMap(string key)
        {
            if ((htMap != null) && (htMap.ContainsKey(key)))
            {
                htMap.Remove(key);
            }
        }

        public bool MapContainsKey(string key)
        {

            if (htMap != null)
            {
                return htMap.ContainsKey(key);
            }
            else
            {
                return false;
            }
        }


        public TYPE Type
        {
            get { return m_typ; }
            set { m_typ = value; }
        }

        public object this[string key]
        {
            set
            {
                // The key ends up holding the new value and replaces any earlier one; a null key
                // makes Hashtable throw ArgumentNullException.
                if (htMap.ContainsKey(key))
                {
                    htMap.Remove(key);
                }
                htMap[key] = value;
            }

            get
            {
                // Hashtable yields null for a missing key, so absent attributes read as null
                // instead of throwing; attachResource relies on this for _OwnerSession_ and
                // _OwnerTimeout_.
                return htMap[key];
            }
        }


        /// <summary>
        /// 会话状态
        /// </summary>
        public Mode RunMode
        {
            get { return this._mode; }
            set { this._mode = value; }
        }
        /// <summary>
        /// 会话ID
        /// </summary>
        public string SessionID
        {
            get { return this._sessionId; }
            set { this._sessionId = value; }
        }
        /// <summary>
        /// 请求会话主机IP
        /// </summary>
        public string IP
        {
            get { return this._ip; }
            set { this._ip = value; }
        }
        public string Account
        {
            get
            {
                // Example: domain CORP and user alice give CORP\alice; with no domain only alice
                // is returned.
                return string.IsNullOrEmpty(m_sDomain) ? m_sUserName : m_sDomain + "\\" + m_sUserName;
            }
            set
            {
                m_sUserName = value;
                // Splits at the first backslash, so CORP\alice sets Domain to CORP and UserName to
                // alice. Text without a backslash only sets UserName and leaves Domain unchanged.
                // A null value throws at IndexOf.
                int iPos = m_sUserName.IndexOf('\\');
                if (iPos != -1)
                {
                    m_sDomain = m_sUserName.Substring(0, iPos);
                    m_sUserName = m_sUserName.Substring(iPos + 1);
                }
            }
        }
        public string Domain
        {
            get { return this.m_sDomain; }
            set { this.m_sDomain = value; }
        }
        /// <summary>
        /// 当前交易用户名
        /// </summary>
        public string UserName
        {
            get { return this.m_sUserName; }
            set { this.m_sUserName = value; }
        }

        /// <summary>
        /// 当前交易用户密码
        /// </summary>
        public string Password
        {
            get { return this.m_sPassword; }
            set { this.m_sPassword = value; }
        }
        /// <summary>
        /// 会话建立时间
        /// </summary>
        public DateTime CreateTime
        {
            get { return this._createTime; }
            set { this._createTime = value; }
        }
        /// <summary>
        /// 最后一次的交易时间
        /// </summary>
        public DateTime LastAccessTime
        {
            get { return this._lastAccessTime; }
            set { this._lastAccessTime = value; }

        }

        /// <summary>
        /// 用作监视和排序
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public int CompareTo(object obj)
        {
            // An argument that is not a SessionEntity compares as 1, placing this entity after it.
            int iResult = 1;

            SessionEntity se = obj as SessionEntity;
            if (se != null)
            {
                // Order is reversed so later access sorts first: this at t and the other at t plus
                // five minutes returns 1, putting this one after the other.
                if (se._lastAccessTime > _lastAccessTime)
                {
                    iResult = 1;
                }
                else if (se._lastAccessTime < _lastAccessTime)
                {
                    iResult = -1;
                }
                else
                {
                    iResult = 0;
                }
            }
            return iResult;
        }
    }
}

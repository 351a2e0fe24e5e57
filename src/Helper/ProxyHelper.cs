/*
 * A process-wide singleton that forwards database work to an IDCIDBAccess object assigned through
 * DCIDBAccess. Each public method passes its arguments straight to that object and returns its
 * result, so the accessor must be set before any of them is called. Transaction calls (beginTX,
 * commit, rollback, endTX) and parameter calls (addParameter, clearParameters) all act on the one
 * shared accessor, so callers sharing the proxy share its state. It derives from
 * MarshalByRefObject, so remote callers can reach the one instance by reference.
 */
using System.Data;
using System.Data.Common;
using vs.com.dalbero.evdalor.telrerel.dci.ped.itf;
using vs.com.dalbero.evdalor.telrerel.dci.ped;
using vs.com.dalbero.quabenex.telrerel.dci.ped.helper;

namespace vs.com.dalbero.evdalor.telrerel.dci.wse.Helper
{
    /// <summary>
    ///  跨域协议下通用化访问RDMS代理（DP=Data Proxy）
    /// </summary>
    public class ProxyHelper : System.MarshalByRefObject
    {
        /// <summary>
        /// Holds the single instance, created on the first getInstance call; being public, it can
        /// also be read or replaced directly.
        /// </summary>
        public static ProxyHelper m_dciwh = null;

        private IDCIDBAccess m_idcidba;
        public IDCIDBAccess DCIDBAccess
        {
            get { return m_idcidba; }
            set { m_idcidba = value; }
        }

        private JsonHelper m_jsonhelper;
        public JsonHelper JsonConvertor
        {
            get { return m_jsonhelper; }
            set { m_jsonhelper = value; }
        }

        /// <summary>
        /// Private, so instances come only from getInstance; it sets the JSON converter but leaves
        /// the database accessor null until DCIDBAccess is assigned.
        /// </summary>
        private ProxyHelper()
        {
            JsonConvertor = JsonHelper.getInstance();
        }

        /// <summary>
        /// Creates the instance on the first call and returns that same object on every later call.
        /// </summary>
        public static ProxyHelper getInstance()								//Lazy
        {
            if (m_dciwh == null)
            {
                m_dciwh = new ProxyHelper();
            }
            return m_dciwh;
        }

        //################业务逻辑#################

        public DataSet executeQuery(string sSql, params DbParameter[] asqlp)
        {
            return m_idcidba.executeQuery(sSql, asqlp);
        }

        public void addParameter(string sPName, DbType dbt, object oValue)
        {
            m_idcidba.addParameter(sPName, dbt, oValue);
        }

        /// <summary>
        /// Same as the overload above, but also passes the parameter direction to the accessor.
        /// </summary>
        public void addParameter(string sPName, DbType dbt, ParameterDirection pd, object oValue)
        {
            m_idcidba.addParameter(sPName, dbt, pd, oValue);
        }

        public void beginTX()
        {
            m_idcidba.beginTX();
        }

        public void clearParameters()
        {
            m_idcidba.clearParameters();
        }

        public void commit()
        {
            m_idcidba.commit();
        }

        public void endTX(bool IsClosedAfter)
        {
            m_idcidba.endTX(IsClosedAfter);
        }

        /// <summary>
        /// Private, so callers outside this class cannot reach executeFunction through the proxy.
        /// </summary>
        private object executeFunction(string sSQL, int RetType, int SizeRet, params DbParameter[] asqlp)
        {
            return m_idcidba.executeFunction(sSQL, RetType, SizeRet, asqlp);
        }

        public object executeScalar(string sSQL, params DbParameter[] asqlp)
        {
            return m_idcidba.executeScalar(sSQL, asqlp);
        }

        public int executeUpdate(string sSQL, params DbParameter[] asqlp)
        {
            return m_idcidba.executeUpdate(sSQL, asqlp);
        }

        public bool isExisted(string sSQL, params DbParameter[] asqlp)
        {
            return m_idcidba.isExisted(sSQL, asqlp);
        }

        public void release()
        {
            m_idcidba.release(); 
        }

        public void rollback()
        {
            m_idcidba.rollback();
        }

        /// <summary>
        /// Returning null gives the remoted object an unlimited lease, so remoting never
        /// disconnects it for inactivity.
        /// </summary>
        public override object InitializeLifetimeService() { return null; }
    }
}

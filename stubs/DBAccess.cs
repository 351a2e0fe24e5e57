// Stand-in for the host platform's database access (the maker's, not to be had): runs the SQL
// on MariaDB through MySqlConnector. The connection string is the config file's
// <connectionStrings><add name="IDCIDBAccess" connectionString="..."/></connectionStrings>.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Common;
using MySqlConnector;
using vs.com.dalbero.evdalor.telrerel.dci.ped.itf;

namespace vs.com.dalbero.evdalor.telrerel.dci.ped.itf
{
    public interface IDCIDBAccess
    {
        DataSet executeQuery(string sSql, params DbParameter[] asqlp);
        void addParameter(string sPName, DbType dbt, object oValue);
        void addParameter(string sPName, DbType dbt, ParameterDirection pd, object oValue);
        void beginTX();
        void clearParameters();
        void commit();
        void endTX(bool IsClosedAfter);
        object executeFunction(string sSQL, int RetType, int SizeRet, params DbParameter[] asqlp);
        object executeScalar(string sSQL, params DbParameter[] asqlp);
        int executeUpdate(string sSQL, params DbParameter[] asqlp);
        bool isExisted(string sSQL, params DbParameter[] asqlp);
        void release();
        void rollback();
    }
}

namespace vs.com.dalbero.evdalor.telrerel.dci.ped.impl
{
    /// <summary>
    /// Parameters added with addParameter go with every statement until clearParameters; after
    /// beginTX the statements run in one transaction until commit, rollback or endTX.
    /// </summary>
    public class MariaDBAccess : MarshalByRefObject, IDCIDBAccess
    {
        private MySqlConnection m_conn;
        private MySqlTransaction m_tx;
        private List<MySqlParameter> m_lstParams = new List<MySqlParameter>();

        private MySqlConnection getConnection()
        {
            if (m_conn == null)
            {
                m_conn = new MySqlConnection(ConfigurationManager.ConnectionStrings["IDCIDBAccess"].ConnectionString);
                m_conn.Open();
            }
            return m_conn;
        }

        private MySqlCommand createCommand(string sSQL, DbParameter[] asqlp)
        {
            var cmd = new MySqlCommand(sSQL, getConnection(), m_tx);
            foreach (MySqlParameter p in m_lstParams) cmd.Parameters.Add(p.Clone());
            if (asqlp != null) cmd.Parameters.AddRange(asqlp);
            return cmd;
        }

        public DataSet executeQuery(string sSql, params DbParameter[] asqlp)
        {
            var ds = new DataSet();
            using (var da = new MySqlDataAdapter(createCommand(sSql, asqlp))) da.Fill(ds);
            return ds;
        }

        public void addParameter(string sPName, DbType dbt, object oValue)
        {
            addParameter(sPName, dbt, ParameterDirection.Input, oValue);
        }

        public void addParameter(string sPName, DbType dbt, ParameterDirection pd, object oValue)
        {
            m_lstParams.Add(new MySqlParameter { ParameterName = sPName, DbType = dbt, Direction = pd, Value = oValue });
        }

        public void clearParameters()
        {
            m_lstParams.Clear();
        }

        public void beginTX()
        {
            m_tx = getConnection().BeginTransaction();
        }

        public void commit()
        {
            m_tx.Commit();
            m_tx = null;
        }

        public void rollback()
        {
            m_tx.Rollback();
            m_tx = null;
        }

        /// <summary>
        /// Ends the transaction, rolling back what is not committed, and closes the connection
        /// when asked to.
        /// </summary>
        public void endTX(bool IsClosedAfter)
        {
            if (m_tx != null) rollback();
            if (IsClosedAfter) release();
        }

        public object executeFunction(string sSQL, int RetType, int SizeRet, params DbParameter[] asqlp)
        {
            throw new NotSupportedException("executeFunction");
        }

        public object executeScalar(string sSQL, params DbParameter[] asqlp)
        {
            using (var cmd = createCommand(sSQL, asqlp)) return cmd.ExecuteScalar();
        }

        public int executeUpdate(string sSQL, params DbParameter[] asqlp)
        {
            using (var cmd = createCommand(sSQL, asqlp)) return cmd.ExecuteNonQuery();
        }

        public bool isExisted(string sSQL, params DbParameter[] asqlp)
        {
            using (var cmd = createCommand(sSQL, asqlp))
            using (var dr = cmd.ExecuteReader()) return dr.Read();
        }

        public void release()
        {
            if (m_conn != null) m_conn.Dispose();
            m_conn = null;
            m_tx = null;
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }
    }
}

/*
 * Runs the module's database helpers against the seeded MariaDB, first reading the departments and
 * then checking how the proxy helper's parameters and transactions behave. Each test creates an
 * EntryPoint before it uses any helper, as the host would.
 */
using System;
using System.Data;
using MySqlConnector;
using vs.com.dalbero.evdalor.telrerel.dci.wse.Helper;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Needs MariaDB in ORACLE mode on 127.0.0.1 with stubs/mes1.sql loaded (stubs/db-start).
    /// </summary>
    public class DBTests : HostedTest
    {
        private const string SQL_EXISTS = "SELECT 1 FROM MES1.C_DEPART WHERE DEPART_UNICODE = @code";
        private const string SQL_INSERT = "INSERT INTO MES1.C_DEPART (BU_UNICODE, DEPART_NAME, DEPART_UNICODE) VALUES ('BU09', 'Temp', @code)";

        [Fact]
        public void GetBuReadsTheDepartments()
        {
            createEntryPoint();
            DataTable dt = SQLServiceDemoHelper.GetBu().Tables[0];
            Assert.Equal(3, dt.Rows.Count);
            Assert.Equal(new object[] { 1UL, "BU01", "Assembly", "D0101", "E001", new DateTime(2024, 1, 15) }, dt.Rows[0].ItemArray);
            Assert.Equal(2, SQLServiceDemoHelper.GetOnlineCount());
        }

        [Fact]
        public void ParametersAndTransactionsFollowTheRules()
        {
            createEntryPoint();
            var ph = ProxyHelper.getInstance();
            try
            {
                // This parameter stays attached to every statement below, including those after
                // commit and release, until clearParameters removes it.
                ph.addParameter("@code", DbType.String, "T9901");
                ph.beginTX();
                Assert.Equal(1, ph.executeUpdate(SQL_INSERT));
                Assert.True(ph.isExisted(SQL_EXISTS));
                ph.rollback();
                Assert.False(ph.isExisted(SQL_EXISTS));

                ph.beginTX();
                ph.executeUpdate(SQL_INSERT);
                ph.commit();
                // release closes the connection, so the next statement runs on a new one; reading
                // "Temp" there shows that the commit persisted the row.
                ph.release();
                Assert.Equal("Temp", ph.executeScalar("SELECT DEPART_NAME FROM MES1.C_DEPART WHERE DEPART_UNICODE = @code"));

                ph.clearParameters();
                // With the list cleared, @code has no value, and MySqlConnector rejects the
                // statement.
                Assert.Throws<MySqlException>(() => ph.isExisted(SQL_EXISTS));
            }
            finally
            {
                // The delete names the code literally, so the cleanup works whichever step above
                // failed and whatever parameters were left.
                ph.clearParameters();
                ph.executeUpdate("DELETE FROM MES1.C_DEPART WHERE DEPART_UNICODE = 'T9901'");
                ph.release();
            }
        }
    }
}

/*
 * Static demo service calls: GetBu reads department rows through the shared ProxyHelper's
 * accessor, and GetOnlineCount reports the current session count from SessionFactory.
 */
using System;
using System.Data;
using System.Data.Common;
using vs.com.dalbero.evdalor.telrerel.dci.ped.itf;
using vs.com.dalbero.evdalor.telrerel.dci.wse.SessionManage;
using vs.com.dalbero.evdalor.telrerel.dci.ped;

namespace vs.com.dalbero.evdalor.telrerel.dci.wse.Helper
{
    public class SQLServiceDemoHelper : System.MarshalByRefObject
    {
        public static DataSet GetBu()
        {
            string sql = @"SELECT ROWNUM, CD.BU_UNICODE,CD.DEPART_NAME,CD.DEPART_UNICODE,CD.EDIT_EMP,CD.EDIT_TIME
             FROM MES1.C_DEPART CD";
            DataSet ds = null;
            try
            {
                // Needs ProxyHelper.DCIDBAccess to be assigned first; null is passed as the
                // parameter array.
                ds = ProxyHelper.getInstance().DCIDBAccess.executeQuery(sql, null);
            }
            catch (Exception ex)
            {
                // A query failure reaches the caller as an exception, so a DataSet is returned
                // only on success.
                throw ex;
            }
            return ds;
        }

        public static int GetOnlineCount()
        {
            return SessionFactory.getInstance().SessionCount;
        }

        public static bool Login(string username, string password)
        {
            return true;
        }
    }
}

/*
 * Routes data-access calls to the database helper selected by ConfigHelper.Config.ServerDbType,
 * which SetVariableValue must set first. Only the MySql type is handled, so any other type returns
 * an empty DataTable or DataSet, or 0, without touching a database. GetConfiguration builds on
 * GetDataTableByQuery to probe a single table.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace TollXpertMonitoringService.Helper
{
    public class BL
    {
        public static DataTable GetDataTableByQuery(string query, int type = 0)
        {
            DataTable dt = new DataTable();
            switch (ConfigHelper.Config.ServerDbType)
            {
                case ConfigHelper.DbConnectionType.MySql:
                    dt = MySqlHelperDAL.GetDataTableByQuery(query, type);
                    break;
            }
            return dt;
        }
        /// <summary>
        /// Exceptions are swallowed here, and the MySql helper logs and absorbs its own, so callers
        /// get an empty DataSet rather than an exception and cannot tell a failure from no data.
        /// </summary>
        public static DataSet GetDataTableByProcedure(Dictionary<string, string> prams, string ProcedureName, int type = 0)
        {
            DataSet dt = new DataSet();
            try
            {
                switch (ConfigHelper.Config.ServerDbType)
                {
                    case ConfigHelper.DbConnectionType.MySql:
                        dt = MySqlHelperDAL.GetDataTableByProcedure(prams, ProcedureName, type);
                        break;
                }
            }
            catch (Exception) { }
            return dt;
        }
        public static int ExecuteProcedure(Dictionary<string, string> prams, string ProcedureName, int type = 0)
        {
            int rslt = 0;
            try
            {
                switch (ConfigHelper.Config.ServerDbType)
                {
                    case ConfigHelper.DbConnectionType.MySql:
                        rslt = MySqlHelperDAL.ExecuteProcedure(prams, ProcedureName, type);
                        break;
                }
            }
            catch (Exception) { }
            return rslt;
        }
        /// <summary>
        /// Returns the affected-row count from ExecuteNonQuery, or 0 on failure or for a non-MySql
        /// type.
        /// </summary>
        public static int ExecuteIUQuery(string Query, int type = 0)
        {
            int rslt = 0;
            try
            {
                switch (ConfigHelper.Config.ServerDbType)
                {
                    case ConfigHelper.DbConnectionType.MySql:
                        rslt = MySqlHelperDAL.ExecuteIUQuery(Query, type);
                        break;
                }

            }
            catch (Exception) { }
            return rslt;
        }
        /// <summary>
        /// Returns true only when mfastagbank yields at least one row. A query error is logged
        /// inside the MySql helper and arrives here as an empty table, so the result is false.
        /// </summary>
        public static bool GetConfiguration()
        {
            bool isApiCallEnabled = false;
            try
            {
                var dt = GetDataTableByQuery("select * from mfastagbank", 0);
                if (dt != null && dt.Rows.Count > 0)
                { isApiCallEnabled = true; }
            }
            catch (Exception ex)
            {
                Common.WriteLog("GetConfiguration() = " + ex.ToString(), false, 1);
            }
            return isApiCallEnabled;
        }
    }
}

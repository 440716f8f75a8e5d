/*
 * Runs MySQL commands against ServerConString, creating a new connection for each call and
 * disposing it through using. The query and procedure readers fill a DataTable or DataSet, and the
 * execute methods return ExecuteNonQuery's affected-row count. Each of these methods catches its
 * own exceptions, logs them with the caller's type value and returns an empty result or 0.
 * CheckDbConnection differs: it does not return until the server accepts a connection.
 */
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;

namespace TollXpertMonitoringService.Helper
{
    public class MySqlHelperDAL
    {
        public static DataTable GetDataTableByQuery(string query, int type = 0)
        {
            DataTable dt = new DataTable();
            try
            {
                using (MySqlConnection con = new MySqlConnection(ConfigHelper.Config.ServerConString))
                {
                    using (MySqlCommand cmd = new MySqlCommand(query, con))
                    {
                        cmd.CommandType = System.Data.CommandType.Text;
                        using (MySqlDataAdapter dataAdapter = new MySqlDataAdapter(cmd))
                        {
                            // The adapter opens and closes the connection itself during Fill, so
                            // no explicit Open is needed. On error the message is logged and the
                            // table is returned in whatever state Fill left it.
                            dataAdapter.Fill(dt);
                        }
                    }
                }
            }
            catch (Exception ex) { Common.WriteLog("GetDataTable. Error=" + ex.ToString(), false, type); }
            return dt;
        }
        public static DataSet GetDataTableByProcedure(Dictionary<string, string> prams, string ProcedureName, int type = 0)
        {
            DataSet ds = new DataSet();
            try
            {
                using (MySqlConnection conn = new MySqlConnection(ConfigHelper.Config.ServerConString))
                {
                    using (MySqlCommand cmd = new MySqlCommand(ProcedureName, conn))
                    {
                        // 240 seconds, set only for procedure reads; the other commands keep the
                        // provider's default timeout.
                        cmd.CommandTimeout = 240;
                        cmd.CommandType = System.Data.CommandType.StoredProcedure;
                        if (prams != null && prams.Count > 0)
                        {
                            foreach (var p in prams)
                            {
                                // Each entry becomes a string-valued parameter named by its key,
                                // so keys must match the procedure's parameter names. A null or
                                // empty dictionary calls the procedure with no arguments.
                                cmd.Parameters.AddWithValue(p.Key, p.Value);
                            }
                        }
                        using (MySqlDataAdapter dataAdapter = new MySqlDataAdapter(cmd))
                        {
                            // A procedure that returns several result sets produces one table per
                            // set in ds, in the order they arrive.
                            dataAdapter.Fill(ds);
                        }
                    }
                }
            }
            catch (Exception ex) { Common.WriteLog("GetDataTable. Error=" + ex.ToString(), false, type); }
            return ds;
        }
        public static int ExecuteProcedure(Dictionary<string, string> prams, string ProcedureName, int type = 0)
        {
            int rtn = 0;
            try
            {
                using (MySqlConnection conn = new MySqlConnection(ConfigHelper.Config.ServerConString))
                {
                    using (MySqlCommand cmd = new MySqlCommand(ProcedureName, conn))
                    {
                        cmd.CommandType = System.Data.CommandType.StoredProcedure;
                        if (prams != null && prams.Count > 0)
                        {
                            foreach (var p in prams)
                            {
                                cmd.Parameters.AddWithValue(p.Key, p.Value);
                            }
                        }
                        // Unlike the adapter path, ExecuteNonQuery needs an open connection, so it
                        // is opened here before the call.
                        if (conn.State == ConnectionState.Closed)
                        {
                            conn.Open();
                        }
                        // rtn stays 0 if Open or ExecuteNonQuery throws, so callers see a failure
                        // and a zero-row change as the same result.
                        rtn = cmd.ExecuteNonQuery();
                        if (conn.State == ConnectionState.Open)
                        {
                            conn.Close();
                        }
                    }
                }
            }
            catch (Exception ex) { Common.WriteLog("ExecuteProcedure. Error=" + ex.ToString(), false, type); }
            return rtn;
        }
        public static int ExecuteIUQuery(string Query, int type = 0)
        {
            int rtn = 0;
            try
            {
                using (MySqlConnection conn = new MySqlConnection(ConfigHelper.Config.ServerConString))
                {
                    using (MySqlCommand cmd = new MySqlCommand(Query, conn))
                    {
                        cmd.CommandType = System.Data.CommandType.Text;
                        // Same open-execute-close sequence as ExecuteProcedure, but for raw SQL
                        // text with no parameters.
                        if (conn.State == ConnectionState.Closed)
                        {
                            conn.Open();
                        }
                        rtn = cmd.ExecuteNonQuery();
                        if (conn.State == ConnectionState.Open)
                        {
                            conn.Close();
                        }
                    }
                }
            }
            catch (Exception ex) { Common.WriteLog("ExecuteIUQuery(). Error=" + ex.ToString(), false, type); }
            return rtn;
        }
        public static void CheckDbConnection()
        {
            // Retries every 2 seconds with no limit, so the caller blocks until a connection
            // opens. Every exception counts as "not reachable yet" and is not logged.
            while (true)
            {
                try
                {
                    using (MySqlConnection conn = new MySqlConnection(ConfigHelper.Config.ServerConString))
                    {
                        conn.Open();
                        conn.Close();
                    }
                    break;
                }
                catch
                {
                    Thread.Sleep(2000);
                }
            }
            // Written once, after the first successful open.
            Common.WriteLog("Checking mysql connection....OK", true, 0);
        }
    }
}

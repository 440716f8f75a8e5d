/*
 * Runs an endless background loop that reloads the rows of the sftpmonitorconfig table. From each
 * row's flag and timestamp columns it judges whether an SFTP-related process has been stuck too
 * long, and if so runs that row's shell command to restart it. Each pass refills the shared static
 * list through GetMonitoringData. It first looks for a stuck init-file download, and checks the
 * connect, process and disconnect phases only when no row has both IsInitFileProcess and IsRestart
 * set. After a successful restart, all four flags are cleared on every row of the table. Passes
 * are IsMonitorSftp minutes apart, and exceptions are logged so the loop keeps running.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using TollXpertMonitoringService.Helper;

namespace TollXpertMonitoringService
{
    public class MonitorSFTP
    {
        /// <summary>
        /// Static state refilled on every pass. The list is cleared and refilled in place rather
        /// than replaced.
        /// </summary>
        private static DataTable dt = new DataTable();
        static List<sftpmonitorconfig> ltsSftp = new List<sftpmonitorconfig>();
        private static Thread thsftp = null;
        /// <summary>
        /// Starts SftpMonitoring on a background thread and returns at once; a background thread
        /// does not keep the process alive at shutdown. Each call creates a new thread and
        /// overwrites thsftp.
        /// </summary>
        public static void StartSftpMonitoring()
        {
            try
            {
                
                thsftp = new Thread(new ThreadStart(SftpMonitoring));
                thsftp.IsBackground = true;
                thsftp.Start();
            }
            catch (System.Exception ex)
            {
                Common.WriteLog("Problem in start thread..StartSftpMonitoring()==" + ex.Message, false, 2);
            }
        }
        private static void SftpMonitoring()
        {
            while (true)
            {
                try
                {
                    GetMonitoringData();
                    if (ltsSftp != null)
                    {
                        // Only the first row with both flags set is handled. Once such a row
                        // exists, the else branch is skipped for this pass, even if that row has
                        // not yet timed out, so no connect, process or disconnect checks run.
                        sftpmonitorconfig mpc = ltsSftp.Where(x => x.IsInitFileProcess.Equals(1) && x.IsRestart.Equals(1)).FirstOrDefault();
                        if (mpc != null)
                        {
                            // The limit here comes from configuration, not from the row's
                            // ProcessTimeInMinute. With MonitorInitProcessTime 30 and
                            // InitFileProcesstime 10:00, a pass at 10:31 gives 31 > 30 and
                            // restarts, while 10:30 exactly does not.
                            if ((DateTime.Now.Subtract(mpc.InitFileProcesstime).TotalMinutes > ConfigHelper.Config.MonitorInitProcessTime))
                            {
                                Common.WriteLog("Indentify stuck sftp during init file download, indetification status >> InitFileProcesstime : " + mpc.InitFileProcesstime.ToString("yyyy-MM-dd HH:mm:ss") + ", stuck duration : " + DateTime.Now.Subtract(mpc.InitFileProcesstime).TotalMinutes.ToString() + " min.", true, 2);
                                bool IsOk = Common.ServiceRestart(
                                  mpc.ServiceCommand, mpc.MonitoringDesc
                                 );
                                Common.WriteLog("Restart Services(" + mpc.MonitoringDesc + ") when Init file process stuck >> " + mpc.RestartMsg, IsOk, 2);
                                Thread.Sleep(1000);
                                if (IsOk)
                                {
                                    // The update has no WHERE clause, so the flags are reset on
                                    // every row. When the restart fails, the flags stay set and
                                    // the next pass tries again.
                                    BL.ExecuteIUQuery($"update sftpmonitorconfig set issftconnect=0,issftpprocess=0,issftdisconnect=0,IsInitFileProcess=0;", 2);
                                }

                            }
                        }
                        else
                        {
                            // Picks rows that have at least one phase flag set and IsRestart set.
                            // Phases are checked in the order connect, process, disconnect. Each
                            // phase uses its own timestamp but the row's single
                            // ProcessTimeInMinute, and the first phase over the limit marks the
                            // row as stuck.
                            List<sftpmonitorconfig> ltsmpc = ltsSftp.Where(x => (x.issftconnect.Equals(1) || x.issftpprocess.Equals(1) || x.issftdisconnect.Equals(1)) && x.IsRestart.Equals(1)).ToList();
                            if (ltsmpc != null)
                            {
                                foreach (sftpmonitorconfig item in ltsmpc)
                                {
                                    bool IsProcessStuck = false;
                                    if (item.issftconnect.Equals(1))
                                    {
                                        // With ProcessTimeInMinute 5 and sftconnecttime 10:00, a
                                        // pass at 10:06 gives 6 > 5, so the row counts as stuck.
                                        if (DateTime.Now.Subtract(item.sftconnecttime).TotalMinutes > item.ProcessTimeInMinute)
                                        {
                                            IsProcessStuck = true;
                                            Common.WriteLog("Indentify sftp connection stuck, indetification status >> sftconnecttime : " + item.sftconnecttime.ToString("yyyy-MM-dd HH:mm:ss") + ", stuck duration : " + DateTime.Now.Subtract(item.sftconnecttime).TotalMinutes.ToString() + " min.", true, 2);
                                        }
                                    }
                                    if (!IsProcessStuck && item.issftpprocess.Equals(1))
                                    {
                                        if (DateTime.Now.Subtract(item.sftpprocesstime).TotalMinutes > item.ProcessTimeInMinute)
                                        {
                                            IsProcessStuck = true;
                                            Common.WriteLog("Indentify sftp process stuck, indetification status >> sftpprocesstime : " + item.sftpprocesstime.ToString("yyyy-MM-dd HH:mm:ss") + ", stuck duration : " + DateTime.Now.Subtract(item.sftpprocesstime).TotalMinutes.ToString() + " min.", true, 2);
                                        }
                                    }
                                    if (!IsProcessStuck && item.issftdisconnect.Equals(1))
                                    {
                                        if (DateTime.Now.Subtract(item.sftdisconnecttime).TotalMinutes > item.ProcessTimeInMinute)
                                        {
                                            IsProcessStuck = true;
                                            Common.WriteLog("Indentify sftp disconnect stuck, indetification status >> sftdisconnecttime : " + item.sftdisconnecttime.ToString("yyyy-MM-dd HH:mm:ss") + ", stuck duration : " + DateTime.Now.Subtract(item.sftdisconnecttime).TotalMinutes.ToString() + " min.", true, 2);

                                        }
                                    }
                                    // At most one row is restarted per pass. Both outcomes leave
                                    // the loop; a failure leaves the flags as they are, so the
                                    // same row is found again on the next pass.
                                    if (IsProcessStuck)
                                    {
                                        bool IsOk = Common.ServiceRestart(
                                         item.ServiceCommand, item.MonitoringDesc
                                        );
                                        Common.WriteLog("Restart Services(" + item.MonitoringDesc + ") >> " + item.RestartMsg, IsOk, 2);
                                        if (!IsOk)
                                        {
                                            break;
                                        }
                                        // Clears the flags of every row, not just the restarted
                                        // one, so other rows' pending flags are not looked at
                                        // again until they are set anew.
                                        BL.ExecuteIUQuery($"update sftpmonitorconfig set issftconnect=0,issftpprocess=0,issftdisconnect=0,IsInitFileProcess=0;", 2);
                                        break;
                                    }

                                }
                            }
                        }

                        
                    }
                }
                catch (Exception ex)
                {
                    Common.WriteLog("SftpMonitoring failled.." + ex.Message, false, 2);
                }
                // The configured value counts minutes. For example, 2 means each pass starts about
                // two minutes after the previous one finished, and this applies after an exception
                // as well.
                Thread.Sleep(TimeSpan.FromMinutes(ConfigHelper.Config.IsMonitorSftp));
            }

        }

        /// <summary>
        /// The list is cleared first, so a failed query leaves it empty and the pass does nothing.
        /// A NULL in any column converted to int or DateTime throws, leaving only the rows read
        /// before it. Convert.ToString turns a NULL text column into an empty string.
        /// </summary>
        private static void GetMonitoringData()
        {
            try
            {
                ltsSftp.Clear();
                dt = BL.GetDataTableByQuery("select * from sftpmonitorconfig where Active=1;", 2);
                if (dt.Rows.Count > 0)
                {
                    foreach (DataRow item in dt.Rows)
                    {
                        sftpmonitorconfig data = new sftpmonitorconfig();
                        data.MonitoringID = Convert.ToInt32(item["MonitoringID"]);
                        data.issftconnect = Convert.ToInt32(item["issftconnect"]);
                        data.sftconnecttime = Convert.ToDateTime(item["sftconnecttime"]);
                        data.issftdisconnect = Convert.ToInt32(item["issftdisconnect"]);
                        data.sftdisconnecttime = Convert.ToDateTime(item["sftdisconnecttime"]);
                        data.issftpprocess = Convert.ToInt32(item["issftpprocess"]);
                        data.sftpprocesstime = Convert.ToDateTime(item["sftpprocesstime"]);
                        data.IsInitFileProcess = Convert.ToInt32(item["IsInitFileProcess"]);
                        data.InitFileProcesstime = Convert.ToDateTime(item["InitFileProcesstime"]);
                        data.IsRestart = Convert.ToInt32(item["IsRestart"]);
                        data.ProcessTimeInMinute = Convert.ToInt32(item["ProcessTimeInMinute"]);
                        data.MonitoringDesc = Convert.ToString(item["MonitoringDesc"]);
                        data.RestartMsg = Convert.ToString(item["RestartMsg"]);
                        data.ServiceCommand = Convert.ToString(item["ServiceCommand"]);
                        ltsSftp.Add(data);
                    }
                    dt.Rows.Clear();
                }
            }
            catch (Exception ex)
            {
                Common.WriteLog("GetMonitoringData.." + ex.ToString(), false, 2);
            }
        }
    }
    /// <summary>
    /// One row of the sftpmonitorconfig table. Flag columns are ints that the monitor compares with
    /// 1.
    /// </summary>
    public class sftpmonitorconfig
    {

        public int MonitoringID { get; set; }
        public int issftconnect { get; set; }
        public DateTime sftconnecttime { get; set; }
        public int issftdisconnect { get; set; }
        public DateTime sftdisconnecttime { get; set; }
        public int issftpprocess { get; set; }
        public DateTime sftpprocesstime { get; set; }
        public int IsInitFileProcess { get; set; }
        public DateTime InitFileProcesstime { get; set; }
        public int IsRestart { get; set; }
        /// <summary>
        /// The per-row limit in minutes for the connect, process and disconnect phases. The
        /// init-file check uses MonitorInitProcessTime from configuration instead.
        /// </summary>
        public int ProcessTimeInMinute { get; set; }
        public int Active { get; set; }
        public string MonitoringDesc { get; set; }
        public string RestartMsg { get; set; }
        public string ServiceCommand { get; set; }

    }
}

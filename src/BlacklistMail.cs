/*
 * Runs the service's scheduled monitoring jobs, each an endless loop on its own background thread
 * that either matches the clock to configured times or sleeps a fixed interval. Rows from named
 * procedures and queries become HTML mail bodies, OpenXML .xlsx sheets, or HTML saved under .xls
 * names. These are zipped in a per-send temp folder and mailed over SMTP with the dtConfig row for
 * a MailType (4 daily reports, 5 disk space, 6 ETC SLA, 7 sync delay), while audit counts are
 * posted as JSON to a web API. The statics threadflag, threadTime, ReportType and TollZoneID carry
 * state between these methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Data;
using TollXpertMonitoringService.Helper;
using Newtonsoft.Json;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using System.Net;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using TollXpertMonitoringService.Helpers;

namespace TollXpertMonitoringService
{
    /// <summary>
    /// Holds only static members. Each public starter launches one loop, and calling a starter
    /// again starts a further loop and replaces the stored thread reference.
    /// </summary>
    class BlacklistMail : CommonClass
    {
        /// <summary>
        /// After Start, nothing in this class joins, aborts or reads these thread references.
        /// </summary>
        static Thread thblml;
        static Thread HddStatusMail;
        static Thread SLAStatusMail;
        static Thread MAuditCount;
        static Thread AutomaticUsersInactive;
        /// <summary>
        /// Set to true by BlacklistMonitoring once threadTime falls before today. It is cleared
        /// after a successful send by messagealert, which also stamps threadTime, so that send
        /// marks the day as done for the blacklist thread.
        /// </summary>
        static bool threadflag = false;

        static Thread DiffTrxCmplteTimeTrxSyncTime;

        /// <summary>
        /// Date of the last successful daily-report send. Starting at yesterday makes
        /// BlacklistMonitoring's first pass see threadTime before today and arm threadflag, so the
        /// report can go out on the service's first day.
        /// </summary>
        public static DateTime threadTime = DateTime.Now.Date.AddDays(-1);
        /// <summary>
        /// Name of the last report built. AVCAlert sets "AVC Class Wise" or "AVC Sub Class Wise"
        /// and GetLaneDBBackupDetails sets "Lane DB Backup Details". messagealert reads it between
        /// those two calls to name the AVC sheet file, so the call order there matters.
        /// </summary>
        public static string ReportType = "";
        /// <summary>
        /// Starts the daily report loop. IsBackground means this thread will not keep the process
        /// alive once the foreground threads end.
        /// </summary>
        public static void startMail()
        {
            try
            {               
              thblml = new System.Threading.Thread(new ThreadStart(BlacklistMonitoring));
              thblml.IsBackground = true;
              thblml.Start();
            }
            catch (Exception ex)
            {
                Common.WriteLog("Problem in start thread..startMail()==" + ex.Message, false);
             }
      }

        /// <summary>
        /// Starts the disk space alert loop, which fires five minutes after the BLTime used by the
        /// daily report.
        /// </summary>
        public static void HddStartMail()
        {
            try
            {
                HddStatusMail = new System.Threading.Thread(new ThreadStart(HDDAlert));
                HddStatusMail.IsBackground = true;
                HddStatusMail.Start();
            }
            catch (Exception ex)
            {
                Common.WriteLog("Problem in start thread..HddStartMail()==" + ex.Message, false);
            }
        }

        /// <summary>
        /// Starts the ETC SLA report loop, which shares the BLTime setting with the daily report.
        /// </summary>
        public static void SLAStartMail()
        {
            try
            {
                SLAStatusMail = new System.Threading.Thread(new ThreadStart(ETCSLAReportThread));
                SLAStatusMail.IsBackground = true;
                SLAStatusMail.Start();
            }
            catch (Exception ex)
            {
                Common.WriteLog("Problem in start thread..SLAStartMail()==" + ex.Message, false);
            }
        }
        /// <summary>
        /// Checks once a minute whether the clock matches BLTime ("HH:mm", split on ':'). On a
        /// match it builds the ETC SLA HTML, saves it under Drive\Reports with a timestamped .xls
        /// name, and mails it as MailType 6. BLTime is read and split once before the loop, so
        /// later changes to the setting are not seen by this thread. An empty report (no plaza, or
        /// the adherence threshold met) sends nothing.
        /// </summary>
        public static void ETCSLAReportThread()
        {
            string msgtime = ConfigHelper.Config.BLTime;
            string[] msgtimearr = msgtime.Split(':');
            while (true)
            {
                try
                {
                    // Hour and minute are compared as numbers, so "9:05" and "09:05" both match
                    // 09:05. The 60-second sleep keeps one matching minute from triggering twice.
                    if (Convert.ToInt32(msgtimearr[0]).Equals(DateTime.Now.Hour))
                    {
                        if (Convert.ToInt32(msgtimearr[1]).Equals(DateTime.Now.Minute))
                        {
                            string Drive = ConfigHelper.Config.Drive;
                            string reportHtml = ETCSLAReport();
                            if (reportHtml != "")
                            {
                                // Example: Drive "D:" at 10:03:27 gives
                                // D:\Reports\ETC_SLA_Report_yyyyMMdd_100327.xls. messageSLAalert
                                // deletes this file after sending, and also on failure.
                                string filepath = Drive + "\\Reports\\ETC_SLA_Report_" + System.DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".xls";
                                SaveReportAsExcelFile(reportHtml, filepath);
                                messageSLAalert(filepath, 6);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Common.WriteLog("ETC SLA Report failled.." + ex.Message, false, 1);
                }

                Thread.Sleep(TimeSpan.FromSeconds(60));
            }
        }

        /// <summary>
        /// Starts the sync delay report loop.
        /// </summary>
        public static void DiffTIMEStartMail()
        {
            try
            {
                DiffTrxCmplteTimeTrxSyncTime = new System.Threading.Thread(new ThreadStart(TIMEDiffBtwnTrnsThread));
                DiffTrxCmplteTimeTrxSyncTime.IsBackground = true;
                DiffTrxCmplteTimeTrxSyncTime.Start();
            }
            catch (Exception ex)
            {
                Common.WriteLog("Problem in start thread..DiffTIMEStartMail()==" + ex.Message, false);
            }
        }
        /// <summary>
        /// Unlike the BLTime loops, this one re-reads SyncDelayTime every minute. The setting holds
        /// several times of day as comma-separated "HH:mm" strings, and only the first three are
        /// checked. Matching is exact text against the current "HH:mm", so "9:05", or " 09:05" with
        /// a space after the comma, does not match 09:05. With fewer than three entries the
        /// indexing throws, and the catch logs it on every pass.
        /// </summary>
        public static void TIMEDiffBtwnTrnsThread()
        {
            while (true)
            {
                try
                {
                    string syncDelaytimes = ConfigHelper.Config.SyncDelayTime;
                    string[] timeOut = syncDelaytimes.Split(',');

                    var currentTime = DateTime.Now.ToString("HH:mm");
                    if (currentTime == timeOut[0] || currentTime == timeOut[1] || currentTime == timeOut[2])
                    {
                        string Drive = ConfigHelper.Config.Drive;
                        string reportHtml = DiffBtwnTrxnsTimeReport();
                        if (reportHtml != "")
                        {
                            string filepath = Drive + "\\Reports\\Sync_Delay_Analysis_Report_" + System.DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".xls";
                            SaveReportAsExcelFile(reportHtml, filepath);
                            // MailType 7 selects the sync-delay mail settings and the sync-delay
                            // zip name in messageSLAalert.
                            messageSLAalert(filepath, 7);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Common.WriteLog("Sync Delay Analysis Report failled.." + ex.Message, false, 1);
                }

                Thread.Sleep(TimeSpan.FromSeconds(60));
            }
        }

        /// <summary>
        /// Starts the periodic user deactivation loop.
        /// </summary>
        public static void AutomaticUserInactive()
        {
            try
            {
                AutomaticUsersInactive = new System.Threading.Thread(new ThreadStart(AutomaticUser));
                AutomaticUsersInactive.IsBackground = true;
                AutomaticUsersInactive.Start();
            }
            catch (Exception ex)
            {
                Common.WriteLog("Problem in start thread..AutomaticUserInactive()==" + ex.Message, false);
            }
        }

        /// <summary>
        /// Runs the user deactivation procedure with OperationType 1 at once, then every 30 minutes
        /// (1800 seconds), and ignores the returned table. Errors inside getBlackliststatus are
        /// logged there and do not reach this catch.
        /// </summary>
        public static void AutomaticUser()
        {
            while (true)
            {
                try
                {
                    getBlackliststatus(1, "USP_Automatic_User_DeActivation_Process");
                }
                catch (Exception)
                {
                    throw;
                }
                finally
                {
                    Thread.Sleep(TimeSpan.FromSeconds(1800));
                }
            }
        }

        /// <summary>
        /// Head-office toll zone sent with every audit record. ManualAudit sets it once from the
        /// first row of the mfastagbank/mplazas query, and the audit loop reads it.
        /// </summary>
        public static int TollZoneID { get; set; }
        /// <summary>
        /// Resolves TollZoneID before starting the audit loop, because the loop passes it on every
        /// post. If the query returns no rows, Rows[0] throws, the catch logs it, and the loop is
        /// never started. With several source rows, only the first is used.
        /// </summary>
        public static void ManualAudit()
        {
            try
            {
                string sqlGetPlaza = "SELECT fb.TollZoneID as TollZoneID  from mfastagbank fb inner join mplazas mp on mp.PlazaID = fb.PlazaID where IsSource = 1;";
                DataTable dt = BL.GetDataTableByQuery(sqlGetPlaza, 0);
                TollZoneID = Convert.ToInt32(dt.Rows[0]["TollZoneID"]);
                Common.WriteLog("ManualAudit() TollZoneID:" + TollZoneID.ToString(), true, 3);
                MAuditCount = new System.Threading.Thread(new ThreadStart(InsertOrUpdateAuditTransaction));
                MAuditCount.IsBackground = true;
                MAuditCount.Start();
            }
            catch (Exception ex)
            {
                Common.WriteLog("Problem in start thread..HddStartMail()==" + ex.Message, false);
            }
        }

        /// <summary>
        /// Daily report loop, checked every 30 seconds. Once the day has moved past threadTime,
        /// threadflag is armed; at the BLTime minute the blacklist status is fetched and
        /// messagealert builds and sends the report. The loop can pass twice within the matching
        /// minute, so only messagealert clearing threadflag after a send stops a second mail. If
        /// nothing was sent, the flag stays set and a later pass in that minute tries again.
        /// </summary>
        public static void BlacklistMonitoring()
        {
            while (true)
            {
                try
                {
                    string msgtime = ConfigHelper.Config.BLTime;
                    string[] msgtimearr = msgtime.Split(':');

                    DataTable dt = new DataTable();
                    // Example: at service start threadTime is yesterday, so the first pass arms
                    // the flag. After today's send threadTime equals today, and the flag is not
                    // re-armed until midnight passes.
                    if(threadTime < DateTime.Now.Date)
                    {
                        threadflag = true;
                    }
                    if (Convert.ToInt32(msgtimearr[0]).Equals(DateTime.Now.Hour))
                    {
                        if (Convert.ToInt32(msgtimearr[1]).Equals(DateTime.Now.Minute))
                        {
                            if (threadflag)
                            {
                                dt = getBlackliststatus(1, "UPS_BlacklistMonitoring_Status");
                                // dt is not null here, because getBlackliststatus returns an empty
                                // table on failure.
                                if (dt.Rows.Count > 0)
                                    Common.WriteLog("BlackList Count " + dt.Rows.Count.ToString(), true, 1);
                                else
                                    Common.WriteLog("BlackList Count " + dt?.ToString(), false, 1);
                                // An empty first result triggers one repeat call. messagealert is
                                // called either way, so the AVC and DB-backup sheets can still be
                                // sent when the blacklist is empty.
                                if (dt.Rows.Count == 0)
                                {
                                    dt = getBlackliststatus(1, "UPS_BlacklistMonitoring_Status");
                                    if (dt.Rows.Count > 0)
                                        Common.WriteLog("Secound Time BlackList execution" + dt.Rows.Count.ToString(), true, 1);
                                    else
                                        Common.WriteLog("Secound Time BlackList execution" + dt.Rows.Count.ToString(), false, 1);
                                }
                                messagealert(dt);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Common.WriteLog("Backlist File Monitoring failled.." + ex.Message, false, 1);
                }

                Thread.Sleep(TimeSpan.FromSeconds(30));
            }
        }

        /// <summary>
        /// Disk space alert. At BLTime plus five minutes it fetches per-machine disk rows
        /// (OperationType 2) and mails a table of the machines below their threshold, using
        /// MailType 5 settings. BLTime is re-read on every pass.
        /// </summary>
        public static void HDDAlert()
        {
            while (true)
            {
                string msgtime = ConfigHelper.Config.BLTime;
                string[] msgtimearr = msgtime.Split(':');
                try
                {
                    // Building the time from today's midnight lets the added five minutes roll
                    // over correctly. Example: BLTime "09:58" gives 09:00 plus 63 minutes = 10:03,
                    // so the alert fires at hour 10, minute 3.
                    DateTime alertTime = DateTime.Today.AddHours(Convert.ToInt32(msgtimearr[0])).AddMinutes(Convert.ToInt32(msgtimearr[1]) + 5);
                    if (alertTime.Hour.Equals(DateTime.Now.Hour))
                    {
                        if (alertTime.Minute.Equals(DateTime.Now.Minute))
                        {
                            DataTable dt = getBlackliststatus(2, "UPS_BlacklistMonitoring_Status");
                            if(dt.Rows.Count > 0)
                            {
                                DataRow[] rows = dtConfig.Select("MailType=5");
                                int active = Convert.ToInt32(rows[0]["Active"]);
                                // The MailType 5 row's Active column must be 1; otherwise the disk
                                // rows are fetched but no mail is built.
                                if (rows != null && rows.Length > 0 && active == 1)
                                {
                                    string sServerName = rows[0]["ServerName"].ToString();
                                    string sFromEmailId = rows[0]["EmailId"].ToString();
                                    string sToEmailId = rows[0]["ToMail"].ToString();
                                    string sPassword = rows[0]["Password"].ToString();
                                    int port = Convert.ToInt32(rows[0]["PortNumber"]);
                                    string sPlazaName = rows[0]["PlazaName"].ToString();
                                    string sSubject = rows[0]["MailSubject"].ToString();
                                    string sBody = rows[0]["MailBody"].ToString();

                                    StringBuilder mailBody = new StringBuilder();
                                    // Semicolons in the configured body become paragraph breaks,
                                    // so "Dear Team;Please check" renders as two blocks above the
                                    // table.
                                    mailBody.AppendLine(sBody.Replace(";", "<br/><br/>") + "<br/>");
                                    mailBody.AppendLine("<br/><br/>");
                                    string msgbody = "<table style=\"font - family: arial, sans - serif; border - collapse: collapse; width: 100 %; border: 2px solid #100c08;\">";
                                    msgbody += "<thead><tr><th style=\"border: 1px solid #100c08;text-align: left;padding: 8px;\">Sr. No.</th><th style=\"border: 1px solid #100c08;text-align: left;padding: 8px;\">Plaza Name</th><th style=\"border: 1px solid #100c08;text-align: left;padding: 8px;\">M/C Type</th><th style=\"border: 1px solid #100c08;text-align: left;padding: 8px;\">Total Space(GB)</th><th style=\"border: 1px solid #100c08;text-align: left;padding: 8px;\">Availabe Space(GB)</th><th style=\"border: 1px solid #100c08;text-align: left;padding: 8px;\">\u200B\u200B\u200B\u200B\u200B\u200B\u200BRemaining Space (%)</th></tr></thead>";

                                    int rcount = 0;
                                    msgbody += "<tbody>";
                                    foreach (DataRow r in dt.Rows)
                                    {
                                        // Columns are read by position, so the procedure's column
                                        // order must stay in step. Column 1 is compared against
                                        // column 2 and shown under Remaining Space (%); 5 fills
                                        // Total Space, 4 Available Space, 3 Plaza Name and 0 M/C
                                        // Type.
                                        string DevicetypeName = r[0].ToString();
                                        decimal AvailablespacePercentage = Convert.ToDecimal(r[1]);
                                        int RemainingSpacePercent = Convert.ToInt32(r[2]);
                                        string Plaza_Name = r[3].ToString();

                                        // Only rows under their limit are listed. Example: 12.5
                                        // against a limit of 15 is listed as row 1, while 40
                                        // against 15 is skipped. rcount numbers the listed rows
                                        // and decides whether any mail is sent.
                                        if (AvailablespacePercentage < Convert.ToDecimal(RemainingSpacePercent))
                                        {

                                            rcount++;
                                            msgbody += "<tr>";
                                            msgbody += "<td style=\"border: 1px solid #100c08;text-align: left;padding: 8px;\">" + rcount.ToString() + "</td>";
                                            msgbody += "<td style=\"border: 1px solid #100c08;text-align: left;padding: 8px;\">"+ Plaza_Name + "</td>";
                                            msgbody += "<td style=\"border: 1px solid #100c08;text-align: left;padding: 8px;\">" + DevicetypeName + "</td>";
                                            msgbody += "<td style=\"border: 1px solid #100c08;text-align: left;padding: 8px;\">" + Convert.ToDecimal(r[5]).ToString() + "</td>";
                                            msgbody += "<td style=\"border: 1px solid #100c08;text-align: left;padding: 8px;\">" + Convert.ToDecimal(r[4]).ToString() + "</td>";
                                            msgbody += "<td style=\"border: 1px solid #100c08;text-align: left;padding: 8px;\">" + AvailablespacePercentage.ToString() + "</td>";
                                            msgbody += "</tr>";
                                        }
                                    }
                                    mailBody.AppendLine(msgbody);
                                    mailBody.AppendLine("</tbody>");
                                    mailBody.Append("</table>");
                                    mailBody.Append("<br/><br/>Thanks");
                                    // mailBody always has text by this point, so rcount > 0 is
                                    // what decides: with no machine under its limit, no mail is
                                    // sent.
                                    if (mailBody.Length > 0 && rcount > 0)
                                    {
                                        string SendTo = "";
                                        using MailMessage objMail = new MailMessage();
                                        using SmtpClient client = new SmtpClient(sServerName);
                                        // The mail subject is also used as the sender's display
                                        // name.
                                        objMail.From = new MailAddress(sFromEmailId, sSubject);
                                        // Recipients come from ToMail split on ';'. SendTo
                                        // collects them only for the log line.
                                        string[] MailID = sToEmailId.Split(';');
                                        foreach (string OMailID in MailID)
                                        {
                                            SendTo = SendTo + "," + OMailID;
                                            objMail.To.Add(OMailID);
                                        }
                                        objMail.Subject = sSubject;
                                        objMail.IsBodyHtml = true;
                                        objMail.Body = mailBody.ToString();
                                        client.Port = port;
                                        client.UseDefaultCredentials = false;
                                        client.Credentials = new NetworkCredential(sFromEmailId, sPassword);
                                        client.EnableSsl = true;
                                        client.Send(objMail);
                                        objMail.Dispose();
                                        client.Dispose();
                                        Common.WriteLog("Sent Mail to " + SendTo + "(), MailType=5", false);
                                        // Together with the 40-second sleep at the bottom of the
                                        // loop, this puts at least 60 seconds between checks after
                                        // a send. The loop has then left the matching minute and
                                        // does not mail twice.
                                        Thread.Sleep(TimeSpan.FromSeconds(20));
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {

                    Common.WriteLog("HDD spaces File Monitoring failled.." + ex.Message, false, 1);
                }

                Thread.Sleep(TimeSpan.FromSeconds(40));
            }
        }

        /// <summary>
        /// Runs the named procedure with a single OperationType parameter and returns its first
        /// result table. Callers use 1 for blacklist status and user deactivation, 2 for disk
        /// space, and 5 for lane DB backup rows. On an exception or an empty DataSet it returns an
        /// empty table, so callers can test Rows.Count without a null check. The log text names
        /// UPS_BlacklistMonitoring_Status whichever procedure failed.
        /// </summary>
        public static DataTable getBlackliststatus(int OperationType, string Procedurename)
        {
            DataTable dt = new DataTable();
            try
            {
                Dictionary<string, string> keyValues = new Dictionary<string, string>();
                keyValues.Add("OperationType", OperationType.ToString());
                DataSet dts = BL.GetDataTableByProcedure(keyValues, Procedurename, 1);
                if (dts != null && dts.Tables.Count > 0)
                {
                    dt = dts.Tables[0];
                }
            }
            catch (Exception ex)
            {
                Common.WriteLog("UPS_BlacklistMonitoring_Status Failled.." + ex.ToString(), false, 1);
            }
            return dt;
        }

        /// <summary>
        /// Builds the parameters for the AVC accuracy procedure. FromDate and ToDate are both the
        /// same moment one day back: a run at 10:03:00 sends the previous day at 10:03:00 for both.
        /// LaneDirection, Shift and Tollable are passed as 0, Validate as 2, and GroupWise carries
        /// the IsAvc setting. Failures are logged and return an empty table.
        /// </summary>
        public static DataTable getAVCReport(string Procedurename, int PlazaID, int ProjectID, int ProjectTypeID)
        {
            DataTable dt = new DataTable();
            try
            {

                Dictionary<string, string> keyValues = new Dictionary<string, string>
        {
            {"PlazaID", Convert.ToString(PlazaID)},
            {"ProjectID", Convert.ToString(ProjectID)},
            {"FromDate", System.DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd HH:mm:ss")},
            {"ToDate", System.DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd HH:mm:ss")},
            {"LaneDirection", "0"},
            {"Shift", "0"},
            {"Tollable", "0"},
            {"Validate", "2"},
            {"ProjectTypeID", Convert.ToString(ProjectTypeID)},
            {"GroupWise", ConfigHelper.Config.IsAvc.ToString()}

        };

                DataSet ds = BL.GetDataTableByProcedure(keyValues, Procedurename, 1);
                if (ds != null && ds.Tables.Count > 0)
                {
                    dt = ds.Tables[0];
                }
            }
            catch (Exception ex)
            {
                Common.WriteLog("USP_Reporting_AVC_LanewiseAccuracy_NH2.." + ex.ToString(), false, 1);
            }
            return dt;
        }

        /// <summary>
        /// Writes a table into a new single-sheet .xlsx at destination: a header row of column
        /// names, then one row per data row, with every cell stored as a string. Returns 0 on
        /// success and 1 when anything throws; messagealert treats 0 as "file written". A relative
        /// destination lands in the process's current directory.
        /// </summary>
        public static int excelsheet(string destination, System.Data.DataTable table1)
        {
            int result = 0;
            try
            {
                // The sheet is written from a JSON round-tripped copy of table1, not from table1
                // itself.
                DataTable dt = JsonConvert.DeserializeObject<DataTable>(JsonConvert.SerializeObject(table1));

                using (SpreadsheetDocument document = SpreadsheetDocument.Create(destination, SpreadsheetDocumentType.Workbook))
                {
                    WorkbookPart workbookpart = document.AddWorkbookPart();
                    workbookpart.Workbook = new Workbook();
                    WorksheetPart worksheetPart = workbookpart.AddNewPart<WorksheetPart>();
                    SheetData sheetdat = new SheetData();
                    worksheetPart.Worksheet = new Worksheet(sheetdat);
                    // The Sheet entry links the workbook to the worksheet part through the
                    // relationship Id returned by GetIdOfPart.
                    Sheets sheets = workbookpart.Workbook.AppendChild<Sheets>(new Sheets());
                    Sheet sheetData = new Sheet()
                    {
                        Id = workbookpart.GetIdOfPart(worksheetPart),
                        SheetId = 1,
                        Name = "Sheet1"
                    };
                    sheets.Append(sheetData);

                    Row headerRow = new Row();

                    List<string> columnNames = new List<string>();

                    foreach (System.Data.DataColumn col in dt.Columns)
                    {
                        columnNames.Add(col.ColumnName);
                        Cell cell = new Cell();
                        cell.DataType = CellValues.String;
                        cell.CellValue = new CellValue(col.ColumnName);
                        headerRow.AppendChild(cell);
                    }

                    sheetdat.AppendChild(headerRow);

                    foreach (System.Data.DataRow dsrow in dt.Rows)
                    {
                        Row newRow = new Row();
                        // Cells are emitted in header column order without cell references, so
                        // they line up by position. DBNull values become empty text.
                        foreach (string col in columnNames)
                        {
                            Cell cell = new Cell();
                            cell.DataType = CellValues.String;
                            cell.CellValue = new CellValue(dsrow[col].ToString());
                            newRow.AppendChild(cell);
                        }

                        sheetdat.AppendChild(newRow);
                    }
                    workbookpart.Workbook.Save();
                }
            }
            catch (Exception ex)
            {
                result = 1;
                Common.WriteLog("Error While Excel Download File :" + ex.Message, false, 1);
            }
            return result;
        }

        /// <summary>
        /// Turns yesterday's lane-wise AVC accuracy rows into one row per OperationDay. Each row
        /// holds PlazaName, Date, TotalAccuracy, then one column per distinct LaneName with that
        /// lane's accuracy and a '%' suffix. It returns an empty table with no columns when there
        /// is no source plaza, when IsAvc is neither 1 nor 2, or when the procedure returns no
        /// rows. Errors are logged, and whatever was built so far is returned.
        /// </summary>
        public static DataTable AVCAlert()
        {
            string sPlazaName = "";
            int iPlazaID = 0;
            int iProjectID = 0;
            int iProjectTypeID = 0;
            DataTable dtTMZ = new DataTable();
            DataTable dtPZ = BL.GetDataTableByQuery("select MPZ.PlazaName,MPZ.PlazaID,MPJ.ProjectID,MPJ.ProjectTypeID from mprojects MPJ left join  mplazas MPZ on MPZ.ProjectID = MPJ.ProjectID where MPZ.Active = 1 and MPZ.IsSource = 1;", 0);
            if (dtPZ.Rows.Count > 0)
            {
                // Each pass overwrites the plaza fields, so with several active source plazas the
                // report is built for the last row returned.
                foreach (DataRow dr in dtPZ.Rows)
                {
                    sPlazaName = Convert.ToString(dr["PlazaName"]);
                    iPlazaID = Convert.ToInt32(dr["PlazaID"]);
                    iProjectID = Convert.ToInt32(dr["ProjectID"]);
                    iProjectTypeID = Convert.ToInt32(dr["ProjectTypeID"]);
                }

                try
                {
                    DataTable dt = new DataTable();
                    if (ConfigHelper.Config.IsAvc == 1)
                    {
                        dt = getAVCReport("USP_Reporting_AVC_LanewiseAccuracy_NH2", iPlazaID, iProjectID, iProjectTypeID);
                        ReportType = "AVC Class Wise";
                    }
                    if (ConfigHelper.Config.IsAvc == 2)
                    {
                        dt = getAVCReport("USP_Reporting_AVC_LanewiseAccuracy_NH2", iPlazaID, iProjectID, iProjectTypeID);
                        ReportType = "AVC Sub Class Wise";
                    }
                    if (dt.Rows.Count > 0 && dt != null)
                    {
                        decimal TotalAccuracypercentage;
                        TotalAccuracypercentage = 0;
                        // Lane columns are added in first-seen order of LaneName. LaneName and
                        // OperationDay must be string columns and Accuracy a decimal column, or
                        // Field<T> throws and the catch logs it.
                        string[] laneName = dt.AsEnumerable().Select(x => x.Field<string>("LaneName")).Distinct().ToArray();
                        dtTMZ.Columns.Add("PlazaName", typeof(string));
                        dtTMZ.Columns.Add("Date", typeof(string));
                        dtTMZ.Columns.Add("TotalAccuracy", typeof(string));
                        foreach (string item in laneName)
                        {
                            dtTMZ.Columns.Add(item, typeof(string));
                        }                     
                        int rowCount = 0;
                        string[] uniqueDate = dt.AsEnumerable().Select(x => x.Field<string>("OperationDay")).Distinct().ToArray();
                        foreach (string date in uniqueDate)
                        {
                            decimal TotalAccper;
                            TotalAccper = 0;
                            TotalAccuracypercentage = 0;
                            int TotalAccuracyCount = 0;
                            rowCount = rowCount + 1;
                            DataRow row = dtTMZ.Rows.Add();
                            row["Date"] = date;
                            // Column lookup by name is case-insensitive here, so "plazaname" fills
                            // the PlazaName column.
                            row["plazaname"] = sPlazaName;
                            List<DataRow> LaneWiseTMZ = dt.AsEnumerable().Where(x => x.Field<string>("OperationDay").Equals(date)).ToList();
                            foreach (DataRow laneRow in LaneWiseTMZ)
                            {
                                row[laneRow.Field<string>("LaneName")] = laneRow.Field<decimal>("Accuracy").ToString() + "%";

                                TotalAccper = TotalAccper + laneRow.Field<decimal>("Accuracy");
                                if (laneRow.Field<decimal>("Accuracy") > 0)
                                {
                                    TotalAccuracyCount = TotalAccuracyCount + 1;
                                }
                                // TotalAccuracy averages only the lanes with accuracy above zero,
                                // while the sum includes every lane. Example: lanes at 90, 0 and
                                // 80 give 170 / 2 = 85. If no lane is above zero, the value stays
                                // 0.
                                if (TotalAccuracyCount > 0)
                                {
                                    TotalAccuracypercentage = TotalAccper / TotalAccuracyCount;
                                }
                            }

                            // Rounded to two places; the value is stored as text because every
                            // column of the result is a string column.
                            row["TotalAccuracy"] = Math.Round(TotalAccuracypercentage, 2);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Common.WriteLog("Error AVC Accuracy.." + ex.Message, false, 1);
                }
            }
            return dtTMZ;
        }

        /// <summary>
        /// Builds the daily report mail (MailType 4). Up to three .xlsx files are written in the
        /// current directory: blacklist rows from dt, the AVC pivot, and lane DB backup rows. Those
        /// written are copied into a fresh temp folder, which is zipped to Reports_ddMMyyyy.zip and
        /// mailed with the configured body. Only a completed send clears threadflag and sets
        /// threadTime to today; when no file is written, nothing is sent and the daily flag stays
        /// armed.
        /// </summary>
        public static void messagealert(DataTable dt)
        {
            string filePath = "Blacklist" + DateTime.Now.ToString("ddMMyyyy") + ".xlsx";
            string avcfilePath = string.Empty;
            string DBfilePath = "DBBackup" + DateTime.Now.ToString("ddMMyyyy") + ".xlsx";
            string compressedFilePath = "Reports_" + DateTime.Now.ToString("ddMMyyyy") + ".zip";
            // A GUID-named temp folder per call keeps the zip's contents to the files written in
            // this run.
            string tempDir = Path.Combine(Path.GetTempPath(), "MailAttachments_" + Guid.NewGuid().ToString());
            try
            {
                DataRow[] rows = dtConfig.Select("MailType=4");
                int active = Convert.ToInt32(rows[0]["Active"]);
                if (rows != null && rows.Length > 0 && active == 1)
                {
                    string sServerName = rows[0]["ServerName"].ToString();
                    string sFromEmailId = rows[0]["EmailId"].ToString();
                    string sToEmailId = rows[0]["ToMail"].ToString();
                    string sPassword = rows[0]["Password"].ToString();
                    int port = Convert.ToInt32(rows[0]["PortNumber"]);
                    string sPlazaName = rows[0]["PlazaName"].ToString();
                    string sSubject = rows[0]["MailSubject"].ToString();
                    string sBody = rows[0]["MailBody"].ToString();

                    string msgbody = "";

                    StringBuilder mailBody = new StringBuilder();
                    mailBody.AppendLine(sBody.Replace(";", "<br/><br/>") + "<br/>");
                    mailBody.AppendLine("<br/><br/>");
                    mailBody.AppendLine(msgbody);
                    // Each RetVal starts at 1, meaning "no file", and excelsheet returns 0 only
                    // when it wrote the file. A skipped empty table and a failed write are
                    // therefore treated alike.
                    int RetVal = 1;
                    int RetVal1 = 1;
                    int RetVal2 = 1;
                    if (dt.Rows.Count > 0)
                    {
                       RetVal = excelsheet(filePath, dt);
                    }
                    // ReportType is set inside AVCAlert and read on the next line, before
                    // GetLaneDBBackupDetails overwrites it. Moving the DB backup call above this
                    // point would change the AVC file name.
                    DataTable AVCdt = AVCAlert();
                    // Example: IsAvc 1 gives "AVC Class Wise" followed by the ddMMyyyy date and
                    // .xlsx. If IsAvc is neither 1 nor 2, the name uses whatever ReportType held
                    // before.
                    avcfilePath = ReportType + DateTime.Now.ToString("ddMMyyyy") + ".xlsx";
                    if (AVCdt.Rows.Count > 0)
                    {
                       RetVal1 = excelsheet(avcfilePath, AVCdt);
                    }

                    DataTable laneDBdt = GetLaneDBBackupDetails();
                    if (laneDBdt.Rows.Count > 0)
                    {
                        RetVal2 = excelsheet(DBfilePath, laneDBdt);
                    }
                    // At least one written sheet is needed to send, and each RetVal decides which
                    // files are copied.
                    if(RetVal == 0 || RetVal1 == 0 || RetVal2 == 0)
                    {
                        Directory.CreateDirectory(tempDir);

                        if(RetVal == 0)
                        File.Copy(filePath, Path.Combine(tempDir, Path.GetFileName(filePath)), true);

                        if (RetVal1 == 0)
                        File.Copy(avcfilePath, Path.Combine(tempDir, Path.GetFileName(avcfilePath)), true);

                        if (RetVal2 == 0)
                        File.Copy(DBfilePath, Path.Combine(tempDir, Path.GetFileName(DBfilePath)), true);

                        
                        // CreateFromDirectory throws if the zip already exists. The catch below
                        // deletes compressedFilePath on failure, so a later attempt on the same
                        // day can create it again.
                        System.IO.Compression.ZipFile.CreateFromDirectory(tempDir, compressedFilePath);
                        string MailIDName = "";
                        using MailMessage objMail = new MailMessage();
                        using SmtpClient client = new SmtpClient(sServerName);

                        // Unlike the disk space mail, the sender here has no display name.
                        objMail.From = new MailAddress(sFromEmailId);
                        string[] MailID = sToEmailId.Split(';');

                        foreach (string OMailID in MailID)
                        {
                            MailIDName = MailIDName + OMailID;
                            objMail.To.Add(OMailID);
                        }

                        objMail.Subject = sSubject;
                        objMail.IsBodyHtml = true;
                        objMail.Body = mailBody.ToString();
                        // The Attachment holds the zip file open. objMail.Dispose releases it,
                        // which must happen before File.Delete can remove the zip.
                        Attachment file = new Attachment(compressedFilePath);

                        objMail.Attachments.Add(file);

                        client.Port = port;
                        client.UseDefaultCredentials = false;
                        client.Credentials = new NetworkCredential(sFromEmailId, sPassword);
                        client.EnableSsl = true;
                        client.Send(objMail);
                        objMail.Dispose();
                        client.Dispose();
                        Common.WriteLog("Send Mail to " + MailIDName + " MailType=4", true, 1);
                        Thread.Sleep(TimeSpan.FromSeconds(10));
                        // File.Delete does not throw for a missing file, so sheets that were never
                        // written are deleted without checks.
                        File.Delete(filePath);
                        File.Delete(avcfilePath);
                        File.Delete(DBfilePath);
                        File.Delete(compressedFilePath);
                        Directory.Delete(tempDir, true);
                        // Marks the day as sent. BlacklistMonitoring does not re-arm threadflag
                        // until threadTime is before the current date.
                        threadflag = false;
                        threadTime = DateTime.Now.Date;
                    }
                }
            }
            catch (Exception ex)
            {
                // On failure every artifact is removed and threadflag stays set, so a later
                // BlacklistMonitoring pass still inside the BLTime minute can try again.
                Common.WriteLog("messagealert() Error :- " + ex.Message, false, 1);
                if (File.Exists(filePath)) File.Delete(filePath);
                if (File.Exists(avcfilePath)) File.Delete(avcfilePath);
                if (File.Exists(DBfilePath)) File.Delete(DBfilePath);
                if (File.Exists(compressedFilePath)) File.Delete(compressedFilePath);
                if (Directory.Exists(tempDir)) Directory.Delete(tempDir, true);
            }
        }

        /// <summary>
        /// Mails one already-saved report (FilePath) as a zip, using the dtConfig row for mailType.
        /// A mailType of 6 names the zip ETC_SLA_Report_ddMMyyyy.zip; any other value gives
        /// Sync_Delay_Analysis_Report_ddMMyyyy.zip, in the current directory. Nothing is sent when
        /// the row is missing, Active is not 1, or FilePath does not exist. The source report is
        /// deleted after a send and also on failure, so a failed report is not sent again.
        /// </summary>
        public static void messageSLAalert(string FilePath, int mailType)
        {
            string filePath = string.Empty;
            if (mailType == 6)
                filePath = "ETC_SLA_Report_" + DateTime.Now.ToString("ddMMyyyy") + ".zip";
            else
                filePath = "Sync_Delay_Analysis_Report_" + DateTime.Now.ToString("ddMMyyyy") + ".zip";
            string tempDir = Path.Combine(Path.GetTempPath(), "MailAttachments_" + Guid.NewGuid().ToString());
            try
            {
                DataRow[] rows = dtConfig.Select("MailType=" + mailType.ToString());
                if (rows != null && rows.Length > 0)
                {
                    int active = Convert.ToInt32(rows[0]["Active"]);
                    if (active == 1)
                    {
                        string sServerName = rows[0]["ServerName"].ToString();
                        string sFromEmailId = rows[0]["EmailId"].ToString();
                        string sToEmailId = rows[0]["ToMail"].ToString();
                        string sPassword = rows[0]["Password"].ToString();
                        int port = Convert.ToInt32(rows[0]["PortNumber"]);
                        string sPlazaName = rows[0]["PlazaName"].ToString();
                        string sSubject = rows[0]["MailSubject"].ToString();
                        string sBody = rows[0]["MailBody"].ToString();


                        StringBuilder mailBody = new StringBuilder();
                        mailBody.AppendLine(sBody.Replace(";", "<br/><br/>") + "<br/><br/>");
                        if (File.Exists(FilePath))
                        {
                            Directory.CreateDirectory(tempDir);
                            string zipExcelFilePath = Path.Combine(tempDir, Path.GetFileName(FilePath));
                            File.Copy(FilePath, zipExcelFilePath, true);
                            System.IO.Compression.ZipFile.CreateFromDirectory(tempDir, filePath);
                            using MailMessage objMail = new MailMessage();
                            using SmtpClient client = new SmtpClient(sServerName);
                            objMail.From = new MailAddress(sFromEmailId);

                            string[] MailID = sToEmailId.Split(';');
                            foreach (string OMailID in MailID)
                            {
                                // Blank entries, such as those from a trailing ';' in ToMail, are
                                // skipped before adding.
                                if (!string.IsNullOrWhiteSpace(OMailID))
                                    objMail.To.Add(OMailID);
                            }

                            objMail.Subject = sSubject;
                            objMail.IsBodyHtml = true;
                            objMail.Body = mailBody.ToString();
                            Attachment file = new Attachment(filePath);
                            objMail.Attachments.Add(file);

                            client.Port = port;
                            client.UseDefaultCredentials = false;
                            client.Credentials = new NetworkCredential(sFromEmailId, sPassword);
                            client.EnableSsl = true;
                            client.Send(objMail);
                            objMail.Dispose();
                            client.Dispose();
                            Common.WriteLog("Send Mail to " + sToEmailId + " MailType=" + mailType, true, 1);
                            Thread.Sleep(TimeSpan.FromSeconds(10));
                            File.Delete(FilePath);
                            File.Delete(filePath);
                            Directory.Delete(tempDir, true);
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                Common.WriteLog("Mail send failed: " + ex.Message, false, 1);
                try
                {
                    if (File.Exists(FilePath)) File.Delete(FilePath);
                    if (File.Exists(filePath)) File.Delete(filePath);
                    // Cleanup errors are swallowed, so the already logged send error is the only
                    // one reported.
                    if (Directory.Exists(tempDir)) Directory.Delete(tempDir, true);
                }
                catch { }
            }
        }
        /// <summary>
        /// Returns lane DB backup rows (OperationType 5) only when IsLaneDBBackupMail is 1;
        /// otherwise it returns an empty table and messagealert skips that sheet. It also sets
        /// ReportType as a side effect.
        /// </summary>
        public static DataTable GetLaneDBBackupDetails()
        {
            DataTable dt = new DataTable();
            try
            {
                if (ConfigHelper.Config.IsLaneDBBackupMail == 1)
                {
                    dt = getBlackliststatus(5, "UPS_BlacklistMonitoring_Status");
                    ReportType = "Lane DB Backup Details";
                }
            }
            catch (Exception ex)
            {
                Common.WriteLog("GetLaneDBBackupDetails() Error :- " + ex.Message, false, 1);
            }
            return dt;
        }

        /// <summary>
        /// Manual Audit
        /// </summary>
        public static void InsertOrUpdateAuditTransaction()
        {
            // Every MUTime minutes, counts auditor-accepted transactions per plaza and day, from
            // MUInterval days ago through today, and posts each count with TollZoneID to the audit
            // API. COUNT(IsSI) counts only rows where IsSI is not null. Example: MUInterval 3
            // covers today and the three days before it. The same day is therefore posted on
            // several passes, each time with its current totals.
            while (true)
            {
                try
                {
                    int PlazaID = 0;
                    int AuditCount = 0;
                    DateTime TDateTime = DateTime.Now;
                    int SIAuditCount = 0;
                    // MUInterval passes through Convert.ToInt32 before it is placed in the SQL
                    // text, so only a whole number reaches the query.
                    DataTable dtAudit = BL.GetDataTableByQuery("SELECT PlazaID,CAST(TxnCreateTime AS DATE) AS TxnDate,COUNT(1) AS Auditcount,COUNT(IsSI) AS SIAuditcount FROM lanetransactionsprocesstime WHERE CAST(TxnCreateTime AS DATE) >= CURDATE() - INTERVAL " + Convert.ToInt32(ConfigHelper.Config.MUInterval).ToString() + " DAY AND CAST(TxnCreateTime AS DATE) < CURDATE() + INTERVAL 1 DAY AND IsAuditorAccepted = 1 GROUP BY PlazaID, TxnDate ORDER BY TxnDate; ", 0);
                    if (dtAudit.Rows.Count > 0)
                    {
                        foreach (DataRow dr in dtAudit.Rows)
                        {
                            PlazaID = Convert.ToInt32(dr["PlazaID"]);
                            AuditCount = Convert.ToInt32(dr["Auditcount"]);
                            TDateTime = Convert.ToDateTime(dr["TxnDate"]);
                            SIAuditCount = Convert.ToInt32(dr["SIAuditcount"]);
                            Common.WriteLog("InsertUpdateAuditTransaction() send data(HOTollZoneID, PlazaID, AuditCount, TDateTime, SIAuditcount) " + (TollZoneID, PlazaID, AuditCount, TDateTime, SIAuditCount), true, 3);
                            InsertUpdateAuditTransaction(TollZoneID, PlazaID, AuditCount, TDateTime, SIAuditCount);
                        }
                    }
                    else
                    {
                        Common.WriteLog("No Record Found InsertOrUpdateAuditTransaction() AuditTransactiondtl Count:" + dtAudit.Rows.Count.ToString(), true, 3);
                    }
                }
                catch (Exception ex)
                {
                    Common.WriteLog("Insert Or Update Manual Audit Transaction failled.." + ex.Message, false, 3);
                }
                finally
                {
                    // The sleep is in finally, so a failed pass still waits MUTime minutes before
                    // the next query.
                    Thread.Sleep(TimeSpan.FromMinutes(ConfigHelper.Config.MUTime));
                }
            }
        }
        /// <summary>
        /// Posts one audit record to ManulAuditValidatePath + "api/InsertUpdateAuditTransaction",
        /// with the date formatted dd-MM-yyyy. Returns 1 when the API answers with a success
        /// status, and 0 otherwise, including on exceptions. ManulAuditValidatePath must end with
        /// '/' for the joined URL to be right.
        /// </summary>
        public static int InsertUpdateAuditTransaction(int HOTollZoneID, int PlazaID, int Auditcount, DateTime TdateTime, int SIAuditcount)
        {
            int result = 0;
            try
            {
                string TDateTime = TdateTime.ToString("dd-MM-yyyy");
                string apiPath = ConfigHelper.Config.ManulAuditValidatePath + "api/InsertUpdateAuditTransaction";
                AuditTransaction transaction = new AuditTransaction
                {
                    HOTollZoneID = HOTollZoneID,
                    PlazaID = PlazaID,
                    TDateTime = TDateTime,
                    AuditCount = Auditcount,
                    SIAuditcount = SIAuditcount
                };
                Common.WriteLog("InsertUpdateAuditTransaction" + ((apiPath, transaction)), true, 3);
                bool isvalid;
                string results = PostDataToApi(apiPath, transaction, out isvalid);
                Common.WriteLog("InsertUpdateAuditTransaction" + (results), true, 3);
                if (isvalid)
                {
                    result = Convert.ToInt32(results);
                }
                else
                    result = 0;
            }
            catch (Exception ex)
            {
                Common.WriteLog("Insert Or Update Manual Audit Transaction failled.." + ex.Message, false, 3);
            }
            return result;
        }

        /// <summary>
        /// Serialises the record to JSON and posts it, blocking on Result; isValid is true and "1"
        /// is returned only for a 2xx status. Setting SecurityProtocol changes the TLS setting for
        /// the whole process, not just this request. A new HttpClient is created and disposed on
        /// each call.
        /// </summary>
        private static string PostDataToApi(string apiPath, AuditTransaction transaction, out bool isValid)
        {
            isValid = false;
            string msg = "0";
            try
            {
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                using (HttpClient client = new HttpClient())
                {
                    var json = JsonConvert.SerializeObject(transaction);
                    var body = new StringContent(json, Encoding.UTF8, "application/json");
                    Common.WriteLog("PostDataToApi" + ((apiPath, body)), true, 3);
                    HttpResponseMessage response = client.PostAsync(apiPath, body).Result;
                    if (response.IsSuccessStatusCode)
                    {
                        msg = "1";
                        isValid = true;
                    }
                    else
                    {
                        msg = "0";
                        isValid = false;
                    }
                }
            }
            catch (Exception ex)
            {
                Common.WriteLog("PostDataToApi" + ex.Message, false, 3);
            }
            return msg;
        }
        /// <summary>
        /// Builds HTML tables from yesterday's ETC SLA procedure results for each active source
        /// plaza. The first "%" value of result set 2 is compared with SLASummaryPercent. When it
        /// reaches that threshold the method returns "" at once, dropping any HTML already built
        /// and skipping later plazas, and the caller sends no mail. Failures for one plaza are
        /// logged, and the loop moves on.
        /// </summary>
        public static string ETCSLAReport()
        {
            StringBuilder html = new StringBuilder();
            int PlazaID = 0;
            int ProjectID = 0;

            DataTable dtPZ = BL.GetDataTableByQuery("SELECT MPZ.PlazaID, MPJ.ProjectID FROM mprojects MPJ LEFT JOIN mplazas MPZ ON MPZ.ProjectID = MPJ.ProjectID WHERE MPZ.Active = 1 AND MPZ.IsSource = 1;", 0);
            if (dtPZ.Rows.Count > 0)
            {
                foreach (DataRow dr in dtPZ.Rows)
                {
                    PlazaID = Convert.ToInt32(dr["PlazaID"]);
                    ProjectID = Convert.ToInt32(dr["ProjectID"]);
                    try
                    {
                        DataSet ds = getSLAReport("USP_Reporting_ETCSLAReport", PlazaID, ProjectID);
                        // Example: adherence 97.5 with SLASummaryPercent 95 returns "" (no mail),
                        // while 92.0 goes on to build the report.
                        double SlaAdherencePercent = Convert.ToDouble(ds.Tables[2].Rows[0]["%"]);
                        double SlaAdherencePercentval = Convert.ToDouble(ConfigHelper.Config.SLASummaryPercent);
                        if (SlaAdherencePercent >= SlaAdherencePercentval)
                        {
                            return "";
                        }
                        if (ds != null && ds.Tables.Count > 0)
                        {
                            // Expected result sets: 0 holds TimeDiff, CN and % rows; 1 holds
                            // FastagConfiguration in its first row; 2 holds the summary CN and %.
                            DataTable dtMain = ds.Tables[0];
                            DataTable dtSLA = ds.Tables[1];
                            DataTable dtSummRow = ds.Tables[2];
                            string ICDVersion = dtSLA.Rows[0]["FastagConfiguration"].ToString();

                            // Start building HTML
                            html.Append("<table border='1' style='font-family:Calibri;'>");
                            html.Append($"<tr><th>Report Name :</th><th>ETC SLA Report</th><th>Operation Date</th><td style='text-align:left;'>{DateTime.Now.AddDays(-1):yyyy-MM-dd}</td></tr>");
                            // Header Row
                            html.Append("<tr><th>ICD Version</th><th>SLA Adherence</th><th>Txn processing In Count</th><th>Txn processing In (%)</th></tr>");

                            // Data Rows
                            bool firstRow = true;
                            int rowSpanCount = dtMain.Rows.Count;
                            int totalCount = 0;
                            double totalPercent = 0;

                            foreach (DataRow row in dtMain.Rows)
                            {
                                html.Append("<tr>");
                                if (firstRow)
                                {
                                    // The ICD version cell spans the data rows plus the Total row.
                                    // Example: 3 data rows give rowspan 4, which is why the Total
                                    // row carries only three cells.
                                    html.Append($"<td rowspan='{rowSpanCount + 1}'>{ICDVersion}</td>");
                                    firstRow = false;
                                }

                                int currentCount = Convert.ToInt32(row["CN"]);
                                double currentPercent = Convert.ToDouble(row["%"]);
                                totalCount += currentCount;
                                // totalPercent adds up the per-row percentages as the procedure
                                // returned them; it is not recomputed from the counts.
                                totalPercent += currentPercent;

                                html.Append($"<td>{row["TimeDiff"]}</td>");
                                html.Append($"<td>{currentCount}</td>");
                                html.Append($"<td>{currentPercent:F2}</td>");
                                html.Append("</tr>");
                            }

                            // Total Row
                            html.Append("<tr style='font-weight:bold;'>");
                            html.Append("<td>Total</td>");
                            html.Append($"<td>{totalCount}</td>");
                            html.Append($"<td>{totalPercent:F2}</td>");
                            html.Append("</tr>");

                            html.Append("</table><br/>");

                            // Summary table
                            if (dtSummRow != null && dtSummRow.Rows.Count > 0)
                            {
                                html.Append("<table border='1' style='font-family:Calibri;'>");
                                html.Append("<tr><th>Summary</th><th>SLA Adherence</th><th>Txn processing In Count</th><th>Txn processing In (%)</th></tr>");
                                foreach (DataRow row in dtSummRow.Rows)
                                {
                                    html.Append("<tr>");
                                    html.Append("<td></td>");
                                    // The summary label is fixed text; the row's values come from
                                    // result set 2.
                                    html.Append("<td>Within 90 Seconds</td>");
                                    html.Append($"<td>{row["CN"]}</td>");
                                    html.Append($"<td>{Convert.ToDouble(row["%"]):F2}</td>");
                                    html.Append("</tr>");
                                }
                                html.Append("</table>");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Common.WriteLog("ETC SLA Report.." + ex.Message, false, 1);
                    }
                }
            }
            return html.ToString();
        }

        /// <summary>
        /// Calls a report procedure for one plaza with fromtime and totime set to 0, and FromDate
        /// and ToDate both set to the same moment one day back. Returns the whole DataSet. On an
        /// exception it logs and returns an empty DataSet, and the callers' table indexing then
        /// throws into their own per-plaza catch.
        /// </summary>
        public static DataSet getSLAReport(string Procedurename, int PlazaID, int ProjectID)
        {
            DataSet dts = new DataSet();
            try
            {

                Dictionary<string, string> keyValues = new Dictionary<string, string>
        {
            {"PlazaID", Convert.ToString(PlazaID)},
            {"ProjectID", Convert.ToString(ProjectID)},
            {"fromtime", "0"},
            {"totime", "0"},
            {"FromDate", System.DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd HH:mm:ss")},
            {"ToDate", System.DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd HH:mm:ss")}
        };

                dts = BL.GetDataTableByProcedure(keyValues, Procedurename, 1);
                
            }
            catch (Exception ex)
            {
                Common.WriteLog("USP_Reporting_ETCSLAReport.." + ex.ToString(), false, 1);
            }
            return dts;
        }

        /// <summary>
        /// Builds one HTML table per active source plaza that has rows, listing each lane's
        /// transaction complete time and sync time for yesterday. The tables are appended one after
        /// another into a single string. Returns "" when no plaza has rows, which makes the caller
        /// skip the mail.
        /// </summary>
        public static string DiffBtwnTrxnsTimeReport()
        {
            StringBuilder html = new StringBuilder();
            int PlazaID = 0;
            int ProjectID = 0;

            DataTable dtPZ = BL.GetDataTableByQuery("SELECT MPZ.PlazaID, MPJ.ProjectID FROM mprojects MPJ LEFT JOIN mplazas MPZ ON MPZ.ProjectID = MPJ.ProjectID WHERE MPZ.Active = 1 AND MPZ.IsSource = 1;", 0);
            if (dtPZ.Rows.Count > 0)
            {
                foreach (DataRow dr in dtPZ.Rows)
                {
                    PlazaID = Convert.ToInt32(dr["PlazaID"]);
                    ProjectID = Convert.ToInt32(dr["ProjectID"]);
                    try
                    {
                        // The procedure name is backtick-quoted, as it contains '&'.
                        DataSet ds = getSLAReport("`TimeDifference_Between_TrxnCompleteTime&TrxnSyncTime`", PlazaID, ProjectID);
                        if (ds != null && ds.Tables.Count > 0)
                        {
                            DataTable dtMain = ds.Tables[0];

                            if (dtMain != null && dtMain.Rows.Count > 0)
                            {
                                // Start building HTML
                                html.Append("<table border='1' style='font-family:Calibri;'>");
                                html.Append($"<tr><th>Report Name :</th><th>Sync Delay Analysis Report</th><th></th></tr>");
                                // Header Row
                                html.Append("<tr><th style='text-align:left;'>Lane</th><th>Trxn Complete Time</th><th>Trxn Sync Time</th></tr>");

                                // Data Rows
                                foreach (DataRow row in dtMain.Rows)
                                {
                                    html.Append("<tr>");
                                    html.Append($"<td>{row["Lane"]}</td>");
                                    // Column names are read exactly as the procedure returns them,
                                    // including "TrxnCompleteime".
                                    html.Append($"<td>{row["TrxnCompleteime"]}</td>");
                                    html.Append($"<td>{row["TrxnSyncTime"]}</td>");
                                    html.Append("</tr>");
                                }

                                html.Append("</table>");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Common.WriteLog("Sync Delay Analysis Report.." + ex.Message, false, 1);
                    }
                }
            }
            return html.ToString();
        }

        /// <summary>
        /// Writes the HTML text as UTF-8 under the given name, creating the folder first if needed.
        /// The resulting .xls file holds markup rather than a binary workbook, unlike the .xlsx
        /// files written by excelsheet.
        /// </summary>
        public static void SaveReportAsExcelFile(string htmlContent, string filePath)
        {
            var dir = Path.GetDirectoryName(filePath);
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            File.WriteAllText(filePath, htmlContent, Encoding.UTF8);
        }
    }
}

/*
 * Drives the running monitoring service's jobs one at a time and checks what they leave behind:
 * rows in the test database, log text under the fixture's Root, mail caught by a local TLS SMTP
 * server, and HTTP posts to an in-test listener. Every test shares the one host from
 * ServiceFixture and the static ConfigHelper.Config, so each test sets the config fields it relies
 * on, and the constructor resets the database first. Jobs that finish on their own thread are
 * awaited with Wait.Until or a fixed sleep before asserting. Transaction data comes from Db.Txn,
 * stamped yesterday at 10:00, so the reports checked here are dated yesterday.
 */
using System;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;
using TollXpertMonitoringService;
using TollXpertMonitoringService.Helper;
using Xunit;

namespace MonitoringService.Tests
{
    [Collection("service")]
    public class JobTests
    {
        readonly ServiceFixture service;
        /// <summary>
        /// Day holds day, month and year digits with no separators, the form the mailed zip and
        /// sheet names carry. It is taken once, when the class loads.
        /// </summary>
        static readonly string Day = DateTime.Now.ToString("ddMMyyyy");

        public JobTests(ServiceFixture fixture)
        {
            service = fixture;
            // A mail job deletes its zip from the working folder only 10 s after sending, and the
            // next mail of the same name can't be zipped while it is there.
            foreach (string zip in Directory.GetFiles(".", "*.zip")) File.Delete(zip);
            // Each test starts with only the plaza, project and bank rows that Db.Reset adds, so
            // rows left by an earlier test can't enter its counts.
            Db.Reset();
        }

        [Fact]
        public void Start_WaitsForDatabaseLoadsMailSettingsAndLogsUnderAbsoluteDrive()
        {
            // The fixture already waited for the load message, so these checks read what start-up
            // logged under LiveStatus. LoadedSubjects was taken right after start-up, before this
            // constructor's Db.Reset emptied the mail settings.
            string live = Log.Text("LiveStatus/");
            Assert.Contains("Checking mysql connection....OK", live);
            Assert.Contains("Monitoring Service Successfully Load", live);
            Assert.Contains("Start check", service.LoadedSubjects);
        }

        [Fact]
        public void LiveStatus_WritesOnlyOnceArmedAndOncePerInterval()
        {
            // MISTime is set here because the fixture started the service with MISTime=0.
            ConfigHelper.Config.MISTime = 5;
            ASMS.WatchMonitoringStatus();
            // Before StartMonitoring arms it, a call writes nothing. This check reads every log,
            // so the line in any activity folder would fail it.
            Assert.DoesNotContain("Monitoring Service is live", Log.Text());

            ASMS.StartMonitoring();
            ASMS.WatchMonitoringStatus();
            ASMS.WatchMonitoringStatus();
            string live = Log.Text("LiveStatus/");
            Assert.Contains("Live status monitoring started", live);
            // Split then Skip(1) leaves one piece per occurrence, so Single means the two calls
            // after arming wrote the live line only once, the second falling within the MISTime of
            // 5.
            Assert.Single(live.Split("Monitoring Service is live").Skip(1));
        }

        [Fact]
        public void BlacklistMail_SendsTheThreeSheetsOnceADayAndNothingWithoutRows()
        {
            ConfigHelper.Config.IsAvc = 1;
            ConfigHelper.Config.IsLaneDBBackupMail = 1;
            // Setting threadTime to yesterday makes today's run due. After a send it becomes
            // today's date, which the end of the test waits for.
            BlacklistMail.threadTime = DateTime.Now.Date.AddDays(-1);
            // One SMTP server takes both MailType 4, used by the blacklist mail, and MailType 7,
            // used by messageSLAalert just below.
            using var smtp = Mail.Server(4, 7);
            // A sync delay mail sent earlier in the day leaves the blacklist mail due.
            string report = Path.Combine(ServiceFixture.Root, "sync.xls");
            File.WriteAllText(report, "<table></table>");
            BlacklistMail.messageSLAalert(report, 7);
            Assert.Equal(1, smtp.ReceivedEmailCount);

            // BLTime is set to the current minute, with at least 20 seconds of it left, so
            // startMail runs now. With mlanes empty it logs a count of 0 and sends nothing; the
            // 3-second sleep gives a stray mail time to arrive.
            Wait.BLTimeMinutesAgo(0);
            BlacklistMail.startMail();
            Wait.Until(() => Log.Text("OperationalStatus/").Contains("Secound Time BlackList execution0"));
            Thread.Sleep(3000);
            Assert.Equal(1, smtp.ReceivedEmailCount);

            // L1 is on blacklist version 7 and was backed up now. L2 is one version behind, and
            // its last backup is 3 days old. The L1 transaction feeds the AVC sheet that IsAvc=1
            // adds.
            Db.Exec("INSERT INTO mlanes (PlazaID, LaneName, BlacklistVersion, BlacklistUpdatedOn, LastDBBackupTime) VALUES (1, 'L1', 7, NOW(), NOW()), (1, 'L2', 6, NOW(), NOW() - INTERVAL 3 DAY)");
            Db.Txn("L1", 5);
            BlacklistMail.startMail();
            Wait.Until(() => smtp.ReceivedEmailCount == 2);
            var mail = Mail.Message(smtp, 4);
            // The row's ToMail holds two addresses split by ';', and they arrive as two recipients
            // in that order.
            Assert.Equal(new[] { "ops@plaza.test", "audit@plaza.test" }, mail.To.Mailboxes.Select(m => m.Address));
            var zip = Mail.Zip(mail);
            Assert.Equal("Reports_" + Day + ".zip", zip.Name);
            // The zip carries the AVC, blacklist and DB backup sheets, each stamped with Day. The
            // keys are sorted so that the order of entries inside the zip doesn't matter.
            Assert.Equal(new[] { "AVC Class Wise" + Day + ".xlsx", "Blacklist" + Day + ".xlsx", "DBBackup" + Day + ".xlsx" }, zip.Entries.Keys.OrderBy(k => k));

            // Once the send completes, threadTime becomes today. Another startMail on the same day
            // sends nothing, so the count stays at 2.
            Wait.Until(() => BlacklistMail.threadTime == DateTime.Now.Date);
            BlacklistMail.startMail();
            Thread.Sleep(3000);
            Assert.Equal(2, smtp.ReceivedEmailCount);
        }

        [Fact]
        public void AvcAccuracy_OneRowPerDayWithLaneColumnsAndMeanOfNonzeroLanes()
        {
            ConfigHelper.Config.IsAvc = 1;
            // Lane accuracy is the share of transactions whose AVC class equals the TC class of 4:
            // L1 has 9 of 10 (90%), L2 has 0 of 2 (0%) and L3 has 4 of 5 (80%).
            for (int i = 0; i < 10; i++) Db.Txn("L1", 5, "ETC", 4, i < 9 ? 4 : 5);
            for (int i = 0; i < 2; i++) Db.Txn("L2", 5, "ETC", 4, 7);
            for (int i = 0; i < 5; i++) Db.Txn("L3", 5, "ETC", 4, i < 4 ? 4 : 5);

            DataTable sheet = BlacklistMail.AVCAlert();

            var row = Assert.Single(sheet.AsEnumerable());
            Assert.Equal(new[] { "PlazaName", "Date", "TotalAccuracy", "L1", "L2", "L3" }, sheet.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            // TotalAccuracy 85.00 is (90 + 80) / 2: L2's 0% is left out of the mean, which would
            // be 56.67 with it. The date is yesterday's because Db.Txn stamps transactions then.
            Assert.Equal(new object[] { "Plaza One", DateTime.Now.AddDays(-1).ToString("dd-MM-yyyy"), "85.00", "90.00%", "0.00%", "80.00%" }, row.ItemArray);

            // A procedure that returns Accuracy as a double fails the pivot on every try: the
            // error is logged once and the call returns.
            string sql = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/serverdb.sql"));
            // Cuts the procedure's text out of the schema script, from CREATE PROCEDURE to the END
            // that the ' //' delimiter follows, so the procedure can be recreated unchanged
            // afterwards.
            string procedure = Regex.Match(sql, @"CREATE PROCEDURE USP_Reporting_AVC_LanewiseAccuracy_NH2.*?END(?= //)", RegexOptions.Singleline).Value;
            int errors = Regex.Matches(Log.Text(), "Error AVC Accuracy").Count;
            try
            {
                Db.Exec("DROP PROCEDURE USP_Reporting_AVC_LanewiseAccuracy_NH2");
                // Recreates the procedure returning Accuracy as DOUBLE instead of DECIMAL(5,2).
                // The error count taken beforehand lets the assertion require exactly one new
                // error line for this AVCAlert call.
                Db.Exec(procedure.Replace("AS DECIMAL(5,2)", "AS DOUBLE"));
                BlacklistMail.AVCAlert();
                Assert.Equal(errors + 1, Regex.Matches(Log.Text(), "Error AVC Accuracy").Count);
            }
            finally
            {
                // Restores the shipped procedure even when the assertion fails, because later
                // tests use the same database.
                Db.Exec("DROP PROCEDURE USP_Reporting_AVC_LanewiseAccuracy_NH2");
                Db.Exec(procedure);
            }
        }

        [Fact]
        public void DiskSpaceAlert_ListsOnlyDevicesStrictlyBelowThreshold()
        {
            using var smtp = Mail.Server(5);
            // Lane PC has 10 of 100 GB free, exactly its 10% threshold, and Camera PC has 50%.
            // Neither is strictly below its threshold, so HddStartMail sends nothing.
            Db.Exec("INSERT INTO mdevicediskspace (PlazaID, DeviceTypeName, AvailableGB, TotalGB, ThresholdPercent) VALUES (1, 'Lane PC', 10, 100, 10), (1, 'Camera PC', 50, 100, 10)");
            Wait.BLTimeMinutesAgo(5);
            BlacklistMail.HddStartMail();
            Thread.Sleep(3000);
            Assert.Equal(0, smtp.ReceivedEmailCount);

            // Server, with 8.5 of 100 GB free, is at 8.5%, below 10%. The second run therefore
            // mails a table that lists only this device.
            Db.Exec("INSERT INTO mdevicediskspace (PlazaID, DeviceTypeName, AvailableGB, TotalGB, ThresholdPercent) VALUES (1, 'Server', 8.5, 100, 10)");
            BlacklistMail.HddStartMail();
            Wait.Until(() => smtp.ReceivedEmailCount == 1);
            var mail = Mail.Message(smtp, 5);
            // The two recipients come from the row's ';'-separated ToMail.
            Assert.Equal(2, mail.To.Count);
            Assert.Contains(">Server<", mail.HtmlBody);
            Assert.DoesNotContain("Lane PC", mail.HtmlBody);
            Assert.DoesNotContain("Camera PC", mail.HtmlBody);
        }

        [Fact]
        public void SftpMonitor_RestartsOnlyAStageStuckPastItsLimitAndClearsTheFlags()
        {
            string within = Path.Combine(ServiceFixture.Root, "within-" + Guid.NewGuid().ToString("N"));
            string stuck = Path.Combine(ServiceFixture.Root, "stuck-" + Guid.NewGuid().ToString("N"));
            // IsMonitorSftp is turned on here because the fixture started the service with it off.
            ConfigHelper.Config.IsMonitorSftp = 1;
            // A restart command that exits non-zero is a failed restart: the flags stay set.
            Db.Exec("INSERT INTO sftpmonitorconfig (MonitoringID, issftpprocess, sftpprocesstime, ProcessTimeInMinute, MonitoringDesc, ServiceCommand) VALUES (3, 1, NOW() - INTERVAL 20 MINUTE, 15, 'sftp-c', 'exit 3')");
            MonitorSFTP.StartSftpMonitoring();
            // sftp-c has been stuck for 20 minutes against a 15-minute limit, so it is restarted,
            // and its exit code 3 appears in the OperationalStatus line.
            Wait.Until(() => Log.Text("SftpMonitoring/").Contains("Restart Services(sftp-c)"));
            Assert.Contains("sftp-c restart failed, exit code 3., Status=Failed", Log.Text("OperationalStatus/"));
            Assert.Equal(1, Convert.ToInt32(Db.Scalar("SELECT issftpprocess FROM sftpmonitorconfig")));

            Db.Exec("DELETE FROM sftpmonitorconfig");
            // Each ServiceCommand touches its own unique file under Root, so a file's presence
            // shows which restart ran. sftp-a's connect flag is 5 minutes old, within its
            // 15-minute limit; sftp-b's process flag is 20 minutes old, past it.
            Db.Exec("INSERT INTO sftpmonitorconfig (MonitoringID, issftconnect, sftconnecttime, ProcessTimeInMinute, MonitoringDesc, ServiceCommand) VALUES (1, 1, NOW() - INTERVAL 5 MINUTE, 15, 'sftp-a', @p0)", "touch " + within);
            Db.Exec("INSERT INTO sftpmonitorconfig (MonitoringID, issftpprocess, sftpprocesstime, ProcessTimeInMinute, MonitoringDesc, ServiceCommand) VALUES (2, 1, NOW() - INTERVAL 20 MINUTE, 15, 'sftp-b', @p0)", "touch " + stuck);

            MonitorSFTP.StartSftpMonitoring();

            // The SUM covers both rows, so sftp-a's connect flag must be cleared too, even though
            // its command doesn't run.
            Wait.Until(() => File.Exists(stuck) && Convert.ToInt32(Db.Scalar("SELECT SUM(issftconnect + issftpprocess + issftdisconnect + IsInitFileProcess) FROM sftpmonitorconfig")) == 0);
            // The absence of the within file means sftp-a was not restarted.
            Assert.False(File.Exists(within));
        }

        [Fact]
        public void ManualAudit_PostsAcceptedCountsPerPlazaAndDay()
        {
            // A listener on a free port takes the service's posts. Answer records each request's
            // path and JSON body, replies with the current status and rearms itself for the next
            // request.
            int port = Wait.FreePort();
            using var listener = new HttpListener();
            listener.Prefixes.Add($"http://localhost:{port}/");
            listener.Start();
            var posts = new List<(string Path, JObject Body)>();
            int status = 200;
            listener.BeginGetContext(Answer, null);
            void Answer(IAsyncResult ar)
            {
                // A pending callback can still fire after the listener is disposed; returning here
                // keeps EndGetContext from being called on a stopped listener.
                if (!listener.IsListening) return;
                var context = listener.EndGetContext(ar);
                // The callback runs on a pool thread, so posts is only touched under its lock,
                // including in the Wait.Until below.
                lock (posts) posts.Add((context.Request.Url.AbsolutePath, JObject.Parse(new StreamReader(context.Request.InputStream).ReadToEnd())));
                // status is read through the closure when the reply is sent, so changing it later
                // affects only later requests.
                context.Response.StatusCode = status;
                context.Response.Close();
                listener.BeginGetContext(Answer, null);
            }
            ConfigHelper.Config.ManulAuditValidatePath = $"http://localhost:{port}/";
            ConfigHelper.Config.MUInterval = 3;
            ConfigHelper.Config.MUTime = 10;
            // Today there are three accepted rows, with IsSI 1, 1 and NULL, plus one row that is
            // not accepted. Yesterday has one accepted row with IsSI NULL, and one row is nine
            // days old. The expected posts count only accepted rows: today 3 with 2 SI, yesterday
            // 1 with 0 SI, and nothing for the row nine days back.
            Db.Exec("INSERT INTO lanetransactionsprocesstime (PlazaID, TxnCreateTime, IsSI, IsAuditorAccepted) VALUES (1, NOW(), 1, 1), (1, NOW(), 1, 1), (1, NOW(), NULL, 1), (1, NOW(), 1, 0), (1, NOW() - INTERVAL 1 DAY, NULL, 1), (1, NOW() - INTERVAL 9 DAY, 1, 1)");

            BlacklistMail.ManualAudit();

            Wait.Until(() => { lock (posts) return posts.Count == 2; });
            Assert.All(posts, p => Assert.Equal("/api/InsertUpdateAuditTransaction", p.Path));
            // 101 is the third value of the mfastagbank row that Db.Reset adds. The posts come in
            // date order, yesterday first, with dates written as dd-MM-yyyy.
            Assert.Equal(new[] { "101,1," + DateTime.Now.AddDays(-1).ToString("dd-MM-yyyy") + ",1,0", "101,1," + DateTime.Now.ToString("dd-MM-yyyy") + ",3,2" },
                posts.Select(p => $"{p.Body["HOTollZoneID"]},{p.Body["PlazaID"]},{p.Body["TDateTime"]},{p.Body["AuditCount"]},{p.Body["SIAuditcount"]}"));

            // With the listener now answering 500, InsertUpdateAuditTransaction returns 0, so its
            // result follows the HTTP status.
            status = 500;
            Assert.Equal(0, BlacklistMail.InsertUpdateAuditTransaction(101, 1, 3, DateTime.Now, 2));
        }

        [Fact]
        public void EtcSlaReport_MailsTheTablesOnlyBelowTheSummaryPercent()
        {
            ConfigHelper.Config.SLASummaryPercent = "95";
            using var smtp = Mail.Server(6);
            for (int i = 0; i < 6; i++) Db.Txn("L1", 10);
            // With all six transactions synced after 10 seconds, ETCSLAReport gives an empty
            // string and no mail is sent.
            Assert.Equal("", BlacklistMail.ETCSLAReport());

            Db.Exec("DELETE FROM lanetransactions");
            // The sync delays are 10, 20, 40, 70, 100 and 200 s. Two of the six fall in 0-30 s
            // (33.33%) and four within 90 s (66.67%), well below 95, so the report is mailed.
            foreach (int seconds in new[] { 10, 20, 40, 70, 100, 200 }) Db.Txn("L1", seconds);
            Wait.BLTimeMinutesAgo(0);
            BlacklistMail.SLAStartMail();

            Wait.Until(() => smtp.ReceivedEmailCount == 1);
            var zip = Mail.Zip(Mail.Message(smtp, 6));
            Assert.Equal("ETC_SLA_Report_" + Day + ".zip", zip.Name);
            string table = Assert.Single(zip.Entries.Values);
            // The bank name from mfastagbank spans five band rows. Percentages carry two decimals,
            // and the Total row shows all 6 transactions at 100.00.
            Assert.Contains("<td rowspan='5'>ICD 2.5</td><td>0-30 Seconds</td><td>2</td><td>33.33</td>", table);
            Assert.Contains("<td>Total</td><td>6</td><td>100.00</td>", table);
            Assert.Contains("<td>Within 90 Seconds</td><td>4</td><td>66.67</td>", table);
        }

        [Fact]
        public void SyncDelayReport_MailsTheProcedureRowsAsATable()
        {
            using var smtp = Mail.Server(7);
            // L1 synced 20 minutes after its transaction and L2 after 5, so only L1 appears in the
            // mailed table.
            Db.Txn("L1", 20 * 60);
            Db.Txn("L2", 5 * 60);
            string now = DateTime.Now.ToString("HH:mm");
            // All three SyncDelayTime entries are the current HH:mm, so the job is due now; the
            // 60-second wait gives it room to finish.
            ConfigHelper.Config.SyncDelayTime = $"{now},{now},{now}";

            BlacklistMail.DiffTIMEStartMail();

            Wait.Until(() => smtp.ReceivedEmailCount == 1, 60);
            var zip = Mail.Zip(Mail.Message(smtp, 7));
            Assert.Equal("Sync_Delay_Analysis_Report_" + Day + ".zip", zip.Name);
            string table = Assert.Single(zip.Entries.Values);
            DateTime done = DateTime.Now.Date.AddDays(-1).AddHours(10);
            // done is yesterday at 10:00, as Db.Txn stamps it. The row shows the lane, the
            // transaction time and the sync time 20 minutes later, in DateTime's default string
            // form.
            Assert.Contains($"<tr><td>L1</td><td>{done}</td><td>{done.AddMinutes(20)}</td></tr>", table);
            Assert.DoesNotContain("L2", table);
            // The job also logs the mail it sent with MailType=7.
            Wait.Until(() => Log.Text().Contains("MailType=7"));
        }

        [Fact]
        public void UserDeactivation_DeactivatesOnlyIdleUsers()
        {
            Db.Exec("INSERT INTO musers (UserName, Active, LastLoginTime) VALUES ('idle', 1, NOW() - INTERVAL 100 DAY), ('recent', 1, NOW() - INTERVAL 1 DAY)");

            BlacklistMail.AutomaticUserInactive();

            // The idle user last logged in 100 days ago and the recent one 1 day ago. Wait.Until
            // polls because the update may land after the call returns.
            Wait.Until(() => Convert.ToInt32(Db.Scalar("SELECT Active FROM musers WHERE UserName = 'idle'")) == 0);
            Assert.Equal(1, Convert.ToInt32(Db.Scalar("SELECT Active FROM musers WHERE UserName = 'recent'")));
        }

        [Fact]
        public void TollPlazaPerformance_WritesTheDueWeekAndMovesThePeriodOn()
        {
            // TempReports sits three folders above the test output folder, and that is where the
            // report sheet is read from.
            string reports = Path.Combine(Directory.GetParent(AppContext.BaseDirectory).Parent.Parent.Parent.FullName, "TempReports");
            // Parameter 113 holds the period start. At six days back the week is not yet due, so
            // no rows are returned.
            Db.Exec("INSERT INTO mgeneralparameters VALUES (113, 'period start', @p0, 1)", DateTime.Now.AddDays(-6).ToString("yyyy-MM-dd"));
            Db.Txn("L1", 20 * 60);
            Db.Txn("L1", 10);
            // Two ETC transactions on L1, synced after 20 minutes and after 10 seconds, and one
            // Cash transaction on L2 feed the sheet's counts.
            Db.Txn("L2", 10, "Cash");
            Wait.BLTimeMinutesAgo(0);
            Assert.Empty(TollPlazaPerformance.GePlazaPerfoemanceData().Rows);

            // A week whose mail doesn't go out stays due.
            string start = DateTime.Now.AddDays(-7).ToString("yyyy-MM-dd");
            Db.Exec("UPDATE mgeneralparameters SET DefaultValue = @p0", start);
            using var smtp = Mail.Server(8);
            // ToMail becomes a single recipient and the port one with no listener, so the send
            // fails and the period start stays where it was.
            Db.Exec("UPDATE plazaemailconfig SET ToMail = 'ops@plaza.test', PortNumber = @p0", Wait.FreePort());
            TollPlazaPerformance.GePlazaPerfoemanceData();
            Assert.Equal(start, Db.Scalar("SELECT DefaultValue FROM mgeneralparameters"));

            // With the port pointed at the test server the mail goes out, and the period start
            // moves on to today.
            Db.Exec("UPDATE plazaemailconfig SET PortNumber = @p0", smtp.Port);
            var rows = TollPlazaPerformance.GePlazaPerfoemanceData();

            Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd"), Db.Scalar("SELECT DefaultValue FROM mgeneralparameters"));
            Assert.Single(rows.Rows);
            Assert.StartsWith("TollPlazaPerformanceReport_", ((MimeKit.MimePart)Mail.Message(smtp, 8).Attachments.Single()).FileName);
            string sheet = File.ReadAllText(Directory.GetFiles(reports, "TollPlazaPerformanceReport_*.xls").Single());
            // The period shown runs from the stored start, seven days back, to today, written as
            // dd-MM-yyyy.
            Assert.Contains("Period: " + DateTime.Now.AddDays(-7).ToString("dd-MM-yyyy") + " to " + DateTime.Now.ToString("dd-MM-yyyy"), sheet);
            // \s* lets the whitespace between cells vary. The plaza's row carries its name and
            // code from mplazas, then counts from the three transactions set up above.
            Assert.Matches(@"<td>Plaza One</td>\s*<td>NETC0001</td>\s*<td class=''>2</td>\s*<td class=''>1</td>\s*<td>0</td>\s*<td>0.00</td>\s*<td>1</td>", sheet);
        }

        [Fact]
        public void ImageVideoZip_ZipsYesterdaysFolderWithinTheBackupHour()
        {
            // The fixture created yesterday's folder with one file and set RunBackupAt to the
            // start-up hour, so the zip appears without any call. Wait.Until allows its default 30
            // seconds.
            string zip = Path.Combine(ServiceFixture.Root, "ImageVideo", DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd") + ".zi");
            Wait.Until(() => File.Exists(zip));
            using var archive = ZipFile.OpenRead(zip);
            Assert.Equal("lane1.jpg", Assert.Single(archive.Entries).Name);
        }
    }
}

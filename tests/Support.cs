/*
 * Shared scaffolding for the job tests: one service host built through Program with its monitors
 * switched off, plus helpers that reach the same MySQL test database, read the service's log
 * files, poll for conditions and capture mail on a local SMTP server. Tests can't run in parallel
 * because they share that host, the static configuration, the database and the log folder under
 * Root. Mail.Server inserts mail-settings rows that point at a TlsSmtpServer and reloads the
 * service's configuration, and Mail.Message and Mail.Zip then read what arrived.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using MimeKit;
using MySql.Data.MySqlClient;
using SmtpServer;
using SmtpServer.Protocol;
using SmtpServer.Storage;
using TollXpertMonitoringService;
using TollXpertMonitoringService.Helper;
using TollXpertMonitoringService.Helpers;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MonitoringService.Tests
{
    /// <summary>
    /// Ties ServiceFixture to the "service" collection that JobTests uses, so xUnit builds the host
    /// once before the first test and disposes it after the last.
    /// </summary>
    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture> { }

    /// <summary>
    /// Starts the service once through Program and Worker on the shipped settings, with every
    /// monitor off, a fresh Drive, and the zip thread pointed at yesterday's folder.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        /// <summary>
        /// A new folder under the temp path for each run. Drive, the image and backup paths, and
        /// every log file live under it.
        /// </summary>
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "monitoring-tests-" + Guid.NewGuid().ToString("N"));
        public readonly IHost Host;
        public readonly List<string> LoadedSubjects;

        public ServiceFixture()
        {
            // Yesterday's image folder with one file in it, for the zip thread that RunBackupAt
            // sets to the current hour.
            string yesterday = Path.Combine(Root, "ImageVideo", DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd"));
            Directory.CreateDirectory(yesterday);
            File.WriteAllText(Path.Combine(yesterday, "lane1.jpg"), "image");
            Directory.CreateDirectory(Path.Combine(Root, "DbBackup"));
            // Start-up loads the mail settings, so one row with the subject 'Start check' is in
            // place before the host starts.
            Db.Reset();
            Db.Exec("INSERT INTO plazaemailconfig VALUES (4, 4, 'Plaza One', 'localhost', 25, 'monitor@plaza.test', '', 'ops@plaza.test', 'Start check', '', 1)");
            // Every monitor flag is 0, so jobs run only when a test calls them. Drive ends with
            // '/', and Connection is passed unformatted.
            string[] args = { "--Drive=" + Root + "/", "--MISTime=0", "--IsBlackListMail=0", "--IsMonitorSftp=0", "--IsManualDtl=0",
                "--IsDiskSpacesMail=0", "--SLA=0", "--SyncDelay=0", "--IsTollPlazaPerformance=0",
                "--ImageVideoPath=" + Root + "/ImageVideo/", "--DbBackupPath=" + Root + "/DbBackup/", "--RunBackupAt=" + DateTime.Now.Hour, "--ServerDb:Connection=" + Db.Connection };
            Host = Program.CreateHostBuilder(args).Build();
            Host.StartAsync().Wait();
            // Waits up to 60 s for start-up to finish. LoadedSubjects copies the subjects loaded
            // then, since tests later empty the mail settings table.
            Wait.Until(() => Log.Text().Contains("Monitoring Service Successfully Load"), 60);
            LoadedSubjects = CommonClass.dtConfig.AsEnumerable().Select(r => r["MailSubject"].ToString()).ToList();
        }

        /// <summary>
        /// Wait(TimeSpan) gives up after 10 s and returns false without throwing, so a slow stop
        /// doesn't fail the run.
        /// </summary>
        public void Dispose() => Host.StopAsync().Wait(TimeSpan.FromSeconds(10));
    }

    public static class Db
    {
        /// <summary>The shipped connection, pointed at the tests' own database.</summary>
        public static readonly string Connection = new ConfigurationBuilder().AddJsonFile("appsettings.json").Build()["ServerDb:Connection"].Replace("=plazadb;", "=plazatestdb;");
        /// <summary>
        /// ConString fills Connection's two format slots and is used for the helpers' own
        /// connections.
        /// </summary>
        static readonly string ConString = string.Format(Connection, "<DB_USER>", "<DB_PASSWORD>");

        public static object Scalar(string sql, params object[] values)
        {
            using var con = new MySqlConnection(ConString);
            con.Open();
            using var cmd = new MySqlCommand(sql, con);
            for (int i = 0; i < values.Length; i++)
                cmd.Parameters.AddWithValue("@p" + i, values[i]);
            return cmd.ExecuteScalar();
        }

        /// <summary>
        /// Statements go through Scalar, and the result is dropped.
        /// </summary>
        public static void Exec(string sql, params object[] values) => Scalar(sql, values);

        /// <summary>Empties every table, then adds the one active source plaza the jobs report on.</summary>
        public static void Reset()
        {
            // The mail settings table is emptied too, so a test that expects mail must add its
            // rows through Mail.Server.
            foreach (string table in new[] { "mlanes", "mdevicediskspace", "musers", "lanetransactions", "lanetransactionsprocesstime",
                "equipmentincidents", "sftpmonitorconfig", "mgeneralparameters", "plazaemailconfig", "mfastagbank", "mplazas", "mprojects" })
                Exec("DELETE FROM " + table);
            // Several statements go in one command.
            Exec("INSERT INTO mprojects VALUES (1, 1); INSERT INTO mplazas VALUES (1, 'Plaza One', 1, 'NETC0001', 1, 1);" +
                 "INSERT INTO mfastagbank VALUES (1, 1, 101, 'ICD 2.5');");
        }

        /// <summary>A lane transaction of yesterday, synced the given seconds after it completed.</summary>
        public static void Txn(string lane, int syncSeconds, string mode = "ETC", int tcClass = 4, int avcClass = 4)
        {
            // The transaction is stamped yesterday at 10:00; for example, syncSeconds 1200 gives a
            // sync time of 10:20.
            DateTime at = DateTime.Now.Date.AddDays(-1).AddHours(10);
            Exec("INSERT INTO lanetransactions (PlazaID, LaneName, TxnDateTime, TxnSyncTime, PaymentMode, TCClass, AVCClass) VALUES (1, @p0, @p1, @p2, @p3, @p4, @p5)",
                lane, at, at.AddSeconds(syncSeconds), mode, tcClass, avcClass);
        }
    }

    public static class Log
    {
        /// <summary>
        /// Reads every .txt under Root whose path contains '/' + activity, so 'LiveStatus/' picks
        /// that folder's files and the default '' matches all. Before Root exists it gives ''.
        /// </summary>
        public static string Text(string activity = "") =>
            !Directory.Exists(ServiceFixture.Root) ? "" : string.Concat(Directory.GetFiles(ServiceFixture.Root, "*.txt", SearchOption.AllDirectories)
                .Where(f => f.Contains("/" + activity)).Select(f => File.ReadAllText(f)));
    }

    public static class Wait
    {
        public static void Until(Func<bool> done, int seconds = 30)
        {
            // done is checked before the deadline, so a condition that turns true just in time
            // still passes. Otherwise it polls every 200 ms and fails with 'timed out'.
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!done())
            {
                Assert.True(DateTime.Now < end, "timed out");
                Thread.Sleep(200);
            }
        }

        /// <summary>Sets BLTime so that now is the given minutes after it, with at least 20 seconds left in the minute.</summary>
        public static void BLTimeMinutesAgo(int minutes)
        {
            // Waits until no more than 40 seconds of the minute have passed, so the HH:mm value
            // stays current for at least 20 s, and until the minute is at least minutes, so the
            // stored time stays within the current hour. For example, at 10:03:10 with minutes 5
            // it waits until 10:05:00, then stores 10:00.
            while (DateTime.Now.Second > 40 || DateTime.Now.Minute < minutes)
                Thread.Sleep(1000);
            ConfigHelper.Config.BLTime = DateTime.Now.AddMinutes(-minutes).ToString("HH:mm");
        }

        public static int FreePort()
        {
            // Port 0 lets the OS pick a free port. The listener is stopped before returning, so
            // the port is free but not reserved when the caller binds it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

    /// <summary>
    /// An SMTP server on localhost that offers STARTTLS with a certificate the tests trust and,
    /// like a server that requires TLS, refuses a sender on a plain connection.
    /// </summary>
    public class TlsSmtpServer : IDisposable
    {
        /// <summary>
        /// A self-signed certificate for localhost, valid from a day before to a day after the
        /// class is first used.
        /// </summary>
        static readonly X509Certificate2 Certificate = new CertificateRequest("CN=localhost", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        public readonly int Port = Wait.FreePort();
        readonly List<MimeMessage> received = new List<MimeMessage>();
        readonly SmtpServer.SmtpServer server;

        static TlsSmtpServer()
        {
#pragma warning disable SYSLIB0014
            // A process-wide callback that accepts a server certificate only when its hash equals
            // this one's, for connections validated through ServicePointManager.
            ServicePointManager.ServerCertificateValidationCallback = (sender, cert, chain, errors) => cert.GetCertHashString() == Certificate.GetCertHashString();
#pragma warning restore SYSLIB0014
        }

        public TlsSmtpServer()
        {
            var services = new SmtpServer.ComponentModel.ServiceProvider();
            services.Add(new Store(received));
            // Accepts a sender only on a secure pipe, so a client must upgrade with STARTTLS
            // before MAIL FROM.
            services.Add(new DelegatingMailboxFilter((context, from) => context.Pipe.IsSecure));
            server = new SmtpServer.SmtpServer(new SmtpServerOptionsBuilder().ServerName("localhost").Endpoint(e => e.Port(Port).Certificate(Certificate)).Build(), services);
            // StartAsync is not awaited; the server keeps running until Dispose calls Shutdown.
            server.StartAsync(CancellationToken.None);
        }

        /// <summary>
        /// Returns a copy, taken under the same lock Store adds under, since messages arrive on the
        /// server's threads.
        /// </summary>
        public List<MimeMessage> ReceivedEmail { get { lock (received) return received.ToList(); } }
        public int ReceivedEmailCount => ReceivedEmail.Count;

        public void Dispose() => server.Shutdown();

        class Store(List<MimeMessage> received) : MessageStore
        {
            public override Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction, ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
            {
                // Parses the raw message bytes into a MimeMessage and accepts it.
                lock (received) received.Add(MimeMessage.Load(new MemoryStream(buffer.ToArray())));
                return Task.FromResult(SmtpResponse.Ok);
            }
        }
    }

    public static class Mail
    {
        /// <summary>An SMTP server of the test's, with a mail settings row per MailType pointing at it, loaded as the service loads them.</summary>
        public static TlsSmtpServer Server(params int[] mailTypes)
        {
            var server = new TlsSmtpServer();
            foreach (int type in mailTypes)
                Db.Exec("INSERT INTO plazaemailconfig VALUES (@p0, @p0, 'Plaza One', 'localhost', @p1, 'monitor@plaza.test', '', 'ops@plaza.test;audit@plaza.test', @p2, 'Dear Team;Report attached', 1)",
                    type, server.Port, "Report " + type);
            // Reloads the service's configuration so that it sees the new rows.
            CommonClass.SetConfiguration();
            return server;
        }

        /// <summary>The one mail received with the subject of the given MailType's row.</summary>
        public static MimeMessage Message(TlsSmtpServer server, int mailType) =>
            server.ReceivedEmail.Single(m => m.Subject == "Report " + mailType);

        /// <summary>The one attachment's name, and each zip entry's name with its text.</summary>
        public static (string Name, Dictionary<string, string> Entries) Zip(MimeMessage message)
        {
            // Single throws unless there is exactly one attachment. Its content is decoded out of
            // its transfer encoding before being read as a zip.
            var part = (MimePart)message.Attachments.Single();
            var data = new MemoryStream();
            part.Content.DecodeTo(data);
            using var zip = new ZipArchive(new MemoryStream(data.ToArray()));
            // Entries are keyed by name, so ToDictionary throws if two entries share a name.
            return (part.FileName, zip.Entries.ToDictionary(e => e.Name, e => new StreamReader(e.Open()).ReadToEnd()));
        }
    }
}

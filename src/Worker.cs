/*
 * Hosts the monitoring service. On start it copies configuration into ConfigHelper.Config, waits
 * for the MySQL server and then starts each optional feature whose flag is positive. When
 * ImageVideoPath is set, a background thread runs ZipingImageVideo, which archives yesterday's
 * image/video folder and database backup zip once a day and prunes older zips. The hosted task
 * then polls ASMS.WatchMonitoringStatus once a second until the host signals stop. Every setting
 * is read through ConfigHelper.Config.Configuration, which must already be assigned.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using TollXpertMonitoringService.Helper;
using TollXpertMonitoringService.Helpers;

namespace TollXpertMonitoringService
{
    public class Worker : BackgroundService
    {
        private readonly ILogger<Worker> _logger;
        public Worker(ILogger<Worker> logger)
        {
            _logger = logger;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            try
            {
                // SetVariableValue must run first: BL routes by ServerDbType, and every flag
                // checked below is populated there. It does not return until the database accepts
                // a connection.
                SetVariableValue();
                BL.GetConfiguration();
                CommonClass.SetConfiguration();

                // Each feature starts only when its setting is positive. A setting missing from
                // configuration reads as 0 and leaves that feature off.
                if (ConfigHelper.Config.MISTime > 0)
                {
                    ASMS.StartMonitoring();
                }
                if (ConfigHelper.Config.IsBlacklist > 0)
                {
                    BlacklistMail.startMail();
                }
                if (ConfigHelper.Config.IsDiskSpacesMail > 0)
                {
                    BlacklistMail.HddStartMail();
                }
                if (ConfigHelper.Config.IsMonitorSftp > 0)
                {
                    MonitorSFTP.StartSftpMonitoring();
                }

                if (ConfigHelper.Config.IsManualDtl > 0)
                {
                    BlacklistMail.ManualAudit();
                }
                if (ConfigHelper.Config.SLA > 0)
                {
                    BlacklistMail.SLAStartMail();
                }
                if (ConfigHelper.Config.SyncDelay > 0)
                {
                    BlacklistMail.DiffTIMEStartMail();
                }
                // Called on every start, independent of any flag.
                BlacklistMail.AutomaticUserInactive();

                if (ConfigHelper.Config.IsTollPlazaPerformance > 0)
                {
                    TollPlazaPerformance.StartTPPReportThread();
                }

                // Reached only if no starter threw. An exception skips the remaining starters and
                // logs only ex.Message.
                Common.WriteLog("Monitoring Service Successfully Load", false, 0);
            }
            catch (Exception ex)
            {
                Common.WriteLog("Monitoring Service Successfully Load  ExecuteAsync()==" + ex.Message, false, 0);
            }
            // Read outside the try, after all starters have run; an empty or missing value means
            // no archiving thread is started.
            var imgFolder = ConfigHelper.Config.Configuration.GetSection("ImageVideoPath").Value;
            if (!string.IsNullOrEmpty(imgFolder))
            {
                Thread zipImg = new Thread(new ThreadStart(ZipingImageVideo));
                // Marked as a background thread so it does not keep the process alive;
                // ZipingImageVideo loops without end once its settings are read.
                zipImg.IsBackground = true;
                zipImg.Start();
            }

            // When stop is requested, Task.Delay with the token throws OperationCanceledException,
            // and that ends ExecuteAsync.
            while (!stoppingToken.IsCancellationRequested)
            {
                ASMS.WatchMonitoringStatus();
                await Task.Delay(1000, stoppingToken);
            }
        }


        /// <Summary>
        /// Runs on a background thread started from ExecuteAsync().
        /// Every 20 minutes, within the configured backup hour, it copies yesterday's database backup zip
        /// to the image/video folder, zips yesterday's image/video folder and deletes older zip files.
        /// </Summary>
        private void ZipingImageVideo()
        {
            try
            {
                string date = "";
                try
                {
                    // date records the last day whose folder was zipped. Seeding it with two days
                    // ago makes it differ from yesterday, so the first pass inside the window does
                    // the work.
                    date = (DateTime.Now.AddDays(-2)).ToString("yyyy-MM-dd");
                }
                catch (Exception ex)
                { Common.WriteLog("Error:" + ex.Message + "----" + ConfigHelper.Config.Configuration?.ToString() == null ? "null" : "1", false, 0); }

                var imgFolder = ConfigHelper.Config.Configuration.GetSection("ImageVideoPath").Value;
                var dbFolder = ConfigHelper.Config.Configuration.GetSection("DbBackupPath").Value;

                string dir = string.Empty;
                string file = string.Empty;
                string dbFilePath = string.Empty;
                // RunBackupAt is an hour of the day, and a missing key gives 0. A non-numeric
                // value throws before the loop and ends the thread through the outer catch, which
                // logs the invalid-setting message.
                int Hour = Convert.ToInt32(ConfigHelper.Config.Configuration.GetSection("RunBackupAt").Value);
                FileInfo dbExistingFile = null;
                string dbCreatedDate = string.Empty;

                while (true)
                {
                    try
                    {
                        int CurHour = DateTime.Now.Hour;
                        // The window spans two clock hours: with RunBackupAt 22, work is attempted
                        // from 22:00 to 23:59. With 23, CurHour never reaches 24, so only 23:xx
                        // qualifies.
                        if (Hour <= CurHour && CurHour <= (Hour + 1))
                        {
                            // Once yesterday's folder is zipped, date equals yesterday and later
                            // passes that day are skipped. If the folder is missing or its zip
                            // already exists, date is not updated, and the copy, zip and prune
                            // steps repeat every 20 minutes inside the window.
                            if (date != (DateTime.Now.AddDays(-1)).ToString("yyyy-MM-dd"))//To check in next day
                            {
                                // Matches both .zi and .zip. Only backups created yesterday are
                                // copied, each named as yesterday's date followed by -Db.zi.
                                var dbFileList = Directory.GetFiles(dbFolder).Where(s => s.EndsWith(".zi") || s.EndsWith(".zip"));
                                foreach (var item in dbFileList)//copy zip files from the backup location to image folder location
                                {
                                    dbExistingFile = new FileInfo(item);
                                    dbCreatedDate = dbExistingFile.CreationTime.ToString("yyyy-MM-dd");
                                    if (dbCreatedDate == (DateTime.Now.AddDays(-1)).ToString("yyyy-MM-dd"))//For yesterday date
                                    {
                                        // Paths are joined by plain concatenation, so
                                        // ImageVideoPath must end with a directory separator for
                                        // the files to land inside that folder.
                                        dbFilePath = imgFolder + dbCreatedDate + "-Db.zi";
                                        if (!File.Exists(dbFilePath))//if file not exist then 
                                        {
                                            //copy to image folder location
                                            File.Copy(dbExistingFile.FullName, dbFilePath);
                                        }
                                    }
                                }

                                dir = DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd");
                                string dirPath = imgFolder + dir;//Directory path
                                file = dirPath + ".zi";//Zip file path
                                if (Directory.Exists(dirPath))//Check directory exist or not
                                {
                                    // ZipFile.CreateFromDirectory throws if the target file
                                    // exists, so the existence check keeps a repeat pass from
                                    // failing.
                                    if (!File.Exists(file))//If not exist then create to ziping the directory
                                    {
                                        ZipFile.CreateFromDirectory(dirPath, file);//Create zip file
                                        date = (DateTime.Now.AddDays(-1)).ToString("yyyy-MM-dd");
                                        Common.WriteLog("Zipped the image/video file(s) of dated " + date + " successfully", true, 0);
                                    }
                                }
                                else { Common.WriteLog("Image/video folder of dated " + date + " is not exist", false, 0); }

                                // Pruning deletes any .zi or .zip in imgFolder unless it was
                                // created yesterday or today, so the folder zip and backup copy
                                // made in this window survive. A failed delete is logged and the
                                // loop continues with the next file.
                                var fileList = Directory.GetFiles(imgFolder).Where(s => s.EndsWith(".zi") || s.EndsWith(".zip"));
                                foreach (var item in fileList)
                                {
                                    try
                                    {
                                        dbExistingFile = new FileInfo(item);
                                        dbCreatedDate = dbExistingFile.CreationTime.ToString("yyyy-MM-dd");
                                        if (dbCreatedDate != ((DateTime.Now.AddDays(-1)).ToString("yyyy-MM-dd")))//Skip yesterday date
                                        {
                                            if (dbCreatedDate != ((DateTime.Now).ToString("yyyy-MM-dd")))//Skip today date
                                            {
                                                File.Delete(dbExistingFile.FullName);
                                            }
                                        }
                                    }
                                    catch (Exception) { Common.WriteLog("Failed to delete zip files of dated " + date, false, 0); continue; }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Common.WriteLog("Failed to zipped the image/video file(s) of dated " + date + ". Error: " + ex.Message, false, 0);
                    }
                    finally
                    {
                        // Running in finally puts the 1,200,000 ms (20 minute) sleep after every
                        // pass, including passes outside the window and failed ones, so passes are
                        // spaced 20 minutes apart.
                        Thread.Sleep(1200000);//wait 20 minutes before the next check
                    }
                }
            }
            catch
            {
                Common.WriteLog("Invalid appsetting for image/video backup", false, 0);
            }
        }
        /// <summary>
        /// One try covers every read, so an exception such as a non-numeric value for an integer
        /// setting logs the full exception and leaves every later setting at its prior value.
        /// </summary>
        private void SetVariableValue()
        {
            try
            {
                ConfigHelper.Config.IsLinux = System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux);

                var ServerDbConfig = ConfigHelper.Config.Configuration.GetSection("ServerDb");
                // The integer is cast without a range check; a value other than 2 leaves BL doing
                // nothing.
                ConfigHelper.Config.ServerDbType = (ConfigHelper.DbConnectionType)Convert.ToInt32(ServerDbConfig.GetSection("Type").Value);
                ConfigHelper.Config.ServerConString = ServerDbConfig.GetSection("Connection").Value;

                var driveInFile = ConfigHelper.Config.Configuration.GetSection("Drive");
                ConfigHelper.Config.Drive = driveInFile.Value;
                ConfigHelper.Config.Seperator = System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux) ? "/" : "\\";
                // The configured Connection value is a format string, and its {0} and {1} receive
                // the user and password given here. This must happen before CheckDbConnection,
                // which opens a connection with ServerConString.
                ConfigHelper.Config.ServerConString = string.Format(ConfigHelper.Config.ServerConString, "<DB_USER>", "<DB_PASSWORD>");
                // Blocks until the server accepts a connection, so none of the settings below are
                // read until then.
                MySqlHelperDAL.CheckDbConnection();

                ConfigHelper.Config.MISTime = Convert.ToInt32(ConfigHelper.Config.Configuration.GetSection("MISTime").Value);
                ConfigHelper.Config.IsBlacklist = Convert.ToInt32(ConfigHelper.Config.Configuration.GetSection("IsBlackListMail").Value);
                ConfigHelper.Config.BLTime = ConfigHelper.Config.Configuration.GetSection("BLMTime").Value;
                ConfigHelper.Config.IsMonitorSftp = Convert.ToInt32(ConfigHelper.Config.Configuration.GetSection("IsMonitorSftp").Value);
                ConfigHelper.Config.IsManualDtl = Convert.ToInt32(ConfigHelper.Config.Configuration.GetSection("IsManualDtl").Value);
                ConfigHelper.Config.MUTime = Convert.ToInt32(ConfigHelper.Config.Configuration.GetSection("MUTime").Value);
                ConfigHelper.Config.MUInterval = Convert.ToInt32(ConfigHelper.Config.Configuration.GetSection("MUInterval").Value);
                ConfigHelper.Config.ManulAuditValidatePath = ConfigHelper.Config.Configuration.GetSection("ManulAuditValidatePath").Value;
                ConfigHelper.Config.MonitorInitProcessTime = Convert.ToInt32(ConfigHelper.Config.Configuration.GetSection("MonitorInitProcessTime").Value);
                ConfigHelper.Config.IsDiskSpacesMail = Convert.ToInt32(ConfigHelper.Config.Configuration.GetSection("IsDiskSpacesMail").Value);
                ConfigHelper.Config.IsAvc = Convert.ToInt32(ConfigHelper.Config.Configuration.GetSection("ConfigAVCType").Value);
                ConfigHelper.Config.IsLaneDBBackupMail = Convert.ToInt32(ConfigHelper.Config.Configuration.GetSection("IsLaneDBBackupMail").Value);
                ConfigHelper.Config.SLA = Convert.ToInt32(ConfigHelper.Config.Configuration.GetSection("SLA").Value);
                // Text settings such as this one, BLTime, SyncDelayTime and ManulAuditValidatePath
                // stay null when their key is absent, rather than becoming 0.
                ConfigHelper.Config.SLASummaryPercent = Convert.ToString(ConfigHelper.Config.Configuration.GetSection("SLASummaryPercent").Value);
                ConfigHelper.Config.SyncDelay = Convert.ToInt32(ConfigHelper.Config.Configuration.GetSection("SyncDelay").Value);
                ConfigHelper.Config.SyncDelayTime = ConfigHelper.Config.Configuration.GetSection("SyncDelayTime").Value;
                ConfigHelper.Config.IsTollPlazaPerformance = Convert.ToInt32(ConfigHelper.Config.Configuration.GetSection("IsTollPlazaPerformance").Value);
            }
            catch (Exception ex)
            {
                Common.WriteLog("(SetVariableValue) = " + ex.ToString(), false, 0);
            }
        }
    }
}

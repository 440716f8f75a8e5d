/*
 * Writes timestamped log lines into one folder per log category and day, one file per hour,
 * creates missing directory chains one part at a time, and restarts services by running shell
 * commands through bash. WriteLog picks the category folder from OpertionType, makes the directory
 * through CreateDirectory if needed, then appends the entry. Every failure inside WriteLog is
 * swallowed, so logging never throws to its callers. ServiceRestart logs the command it is about
 * to run, treats exit code zero as success and logs the outcome under category 1. AuditTransaction
 * is a plain property holder.
 */
using System;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Linq;
using MySql.Data.MySqlClient;
using TollXpertMonitoringService.Helper;
using Newtonsoft.Json;
using MySql.Data.MySqlClient.X.XDevAPI;
using System.Net.Http.Headers;
using Newtonsoft.Json.Linq;

namespace TollXpertMonitoringService
{
    public class AuditTransaction
    {
        public int HOTollZoneID { get; set; }

        public int PlazaID { get; set; }

        public string TDateTime { get; set; }

        public int AuditCount { get; set; }

        public int SIAuditcount { get; set; }

        public int AuditDetail { get; set; }
    }

    public class Common
    {
        /// <summary>
        /// OpertionType 0 is LiveStatus, 1 OperationalStatus, 2 SftpMonitoring and 3 ManualAudit.
        /// Any other value leaves LogFile empty, so the hour file is written directly under the Log
        /// directory.
        /// </summary>
        public static void WriteLog(string message, bool IsSuccess, int OpertionType = 0)
        {
            try
            {
                string LogFile = "";
				switch (OpertionType)
                {
				case 0:
							LogFile = "TollXpertMonitoringService" + ConfigHelper.Config.Seperator + "LiveStatus" + ConfigHelper.Config.Seperator + DateTime.Now.ToString("yyyy-MM-dd");
							break;
                        case 1:
							LogFile = "TollXpertMonitoringService" + ConfigHelper.Config.Seperator + "OperationalStatus" + ConfigHelper.Config.Seperator + DateTime.Now.ToString("yyyy-MM-dd");
							break;
                        case 2:
							LogFile = "TollXpertMonitoringService" + ConfigHelper.Config.Seperator + "SftpMonitoring" + ConfigHelper.Config.Seperator + DateTime.Now.ToString("yyyy-MM-dd");
							break;
                        case 3:
							LogFile = "TollXpertMonitoringService" + ConfigHelper.Config.Seperator + "ManualAudit" + ConfigHelper.Config.Seperator + DateTime.Now.ToString("yyyy-MM-dd");
							break;
                }
					
                // With a separator of '/' and type 2, this gives Drive +
                // "TollXpert/Log/TollXpertMonitoringService/SftpMonitoring/" followed by today's
                // yyyy-MM-dd folder, so each day gets its own folder.
                string LogDir = ConfigHelper.Config.Drive + "TollXpert" + ConfigHelper.Config.Seperator + "Log" + ConfigHelper.Config.Seperator + LogFile;

                if (!Directory.Exists(LogDir))
                {
                    CreateDirectory(LogDir);
                }
                // The hour is not zero-padded: 9 AM writes "9.txt" and 9 PM writes "21.txt", so a
                // day folder holds at most 24 files.
                string LogFilePath = LogDir + ConfigHelper.Config.Seperator + DateTime.Now.Hour.ToString() + ".txt";

                // FileMode.Append creates a missing hour file, and FileShare.ReadWrite lets the
                // monitoring thread and other callers open the same hour file at the same time.
                using (FileStream fileStream = new FileStream(LogFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                {
                    // Each entry starts with a newline and looks like "14:05:09.123 | message,
                    // Status=Failed". Flushing before Close makes sure the text reaches the shared
                    // stream.
                    StreamWriter sw = new StreamWriter(fileStream);
                    sw.Write(Environment.NewLine);
                    sw.Write(DateTime.Now.ToString("HH:mm:ss.fff"));
                    sw.Write(" | " + message + ", Status=" + (IsSuccess ? "Success" : "Failed"));
                    sw.Flush();
                    sw.Close();
                }
            }
            catch (System.Exception)
            {
            }
        }

        #region CreateDirectory
        /// <summary>
        /// Splits the path on the configured separator and creates each growing prefix in turn. For
        /// "/a/b" the checks run on "", then "/a", then "/a/b".
        /// </summary>
        public static void CreateDirectory(string Path)
        {
            try
            {
                string[] DirArray = Path.Split(ConfigHelper.Config.Seperator);
                if (DirArray.Length != 0)
                {
                    // null until the first part, so an absolute path's empty first part keeps its
                    // leading separator.
                    string CheckPath = null;
                    foreach (string a in DirArray)
                    {
                        // The empty first part of an absolute path makes Directory.CreateDirectory
                        // throw. This catch skips that part, and any other part that fails, so the
                        // later parts are still tried.
                        try
                        {
                            CheckPath = CheckPath != null ? CheckPath + ConfigHelper.Config.Seperator + a : a;
                            if (!Directory.Exists(CheckPath))
                            {
                                Directory.CreateDirectory(CheckPath);
                            }
                        }
                        catch
                        {
                            continue;
                        }
                    }
                }
            }
            catch (System.Exception)
            {
            }
        }
        #endregion
        /// <summary>
        /// Runs ServiceCommand as bash -c and returns true only when it exits with code 0. If the
        /// process cannot be started, the exception is logged with the service name and false is
        /// returned.
        /// </summary>
        public static bool ServiceRestart(string ServiceCommand,string ServiceName)
        {
            bool IsOk = false;
            try
            {
                WriteLog("Going to execute this command - " + ServiceCommand, true, 1);

                var processStartInfo = new ProcessStartInfo
                {
                    FileName = "/bin/bash",
                    Arguments = $"-c \"{ServiceCommand}\"",
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };
                using var process = new Process
                {
                    StartInfo = processStartInfo
                };
                process.Start();
                // Standard output is read to the end before WaitForExit, so the child cannot block
                // on a full output pipe while this thread waits for it.
                string result = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                IsOk = process.ExitCode == 0;
                WriteLog(ServiceName + (IsOk ? " restart successfully." : " restart failed, exit code " + process.ExitCode + "."), IsOk, 1);
            }
            catch (Exception ex)
            {
                WriteLog("ServiceRestart() Error-" + ex.ToString() + " Service Name = " + ServiceName, false, 1);
                IsOk = false;
            }
            return IsOk;
        } 


    }
}

using System;
using TollXpertMonitoringService.Helper;

namespace TollXpertMonitoringService
{
    /// <summary>
    /// Live-status monitor: once armed by StartMonitoring, WatchMonitoringStatus (polled every
    /// second by Worker) writes a live-status line to the LiveStatus log every MISTime minutes.
    /// </summary>
    public class ASMS
    {
        static bool IsMonitoring = false;
        static DateTime LastStatusTime = DateTime.MinValue;

        public static void StartMonitoring()
        {
            IsMonitoring = true;
            Common.WriteLog("Live status monitoring started", true, 0);
        }

        public static void WatchMonitoringStatus()
        {
            if (IsMonitoring && DateTime.Now.Subtract(LastStatusTime).TotalMinutes >= ConfigHelper.Config.MISTime)
            {
                LastStatusTime = DateTime.Now;
                Common.WriteLog("Monitoring Service is live", true, 0);
            }
        }
    }
}

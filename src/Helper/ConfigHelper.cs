/*
 * Holds process-wide settings as static members of the nested Config class.
 * Worker.SetVariableValue fills them once at startup, and the data-access helpers and feature
 * starters then read them. Nothing here locks access; SetVariableValue writes the values before
 * ExecuteAsync starts any feature.
 */
using Microsoft.Extensions.Configuration;

namespace TollXpertMonitoringService.Helper
{
    public class ConfigHelper
    {
        #region Data Bases
        /// <summary>
        /// Members take the values 0 to 5 in order, and SetVariableValue casts the integer under
        /// ServerDb:Type to this enum, so 2 selects MySql.
        /// </summary>
        public enum DbConnectionType
        {
            None,
            SqlServer,
            MySql,
            Oracle,
            Postgres,
            Other
        }
        public class Config
        {
            public static IConfiguration Configuration { get; set; }
            public static string LocalConString { get; set; }
            public static string ServerConString { get; set; }
            public static DbConnectionType ServerDbType { get; set; }
            public static string Seperator { get; set; }
            public static string Drive { get; set; }
            public static bool IsLinux { get; set; }
            public static int MISTime { get; set; }
            public static int IsBlacklist { get; set; }
            /// <summary>
            /// Initialized fields keep these values only until SetVariableValue runs. There a
            /// missing key converts to 0 through Convert.ToInt32(null), so MUInterval becomes 0,
            /// not 1, and MonitorInitProcessTime becomes 0, not 30.
            /// </summary>
            public static int IsMonitorSftp = 0;
            public static int IsManualDtl = 0;
            public static int SLA = 0;
            public static string SLASummaryPercent { get; set; }
            public static int SyncDelay = 0;
            public static int MUTime = 0;
            public static int MUInterval = 1;
            public static string BLTime { get; set; }
            public static int MonitorInitProcessTime = 30;
            public static int IsDiskSpacesMail { get; set; }
            public static int IsAvc { get; set; }
            public static int IsLaneDBBackupMail { get; set; }
            public static int IsTollPlazaPerformance = 0;
            public static string ManulAuditValidatePath { get; set; }
            public static string SyncDelayTime { get; set; }
        }
        #endregion
    }
}

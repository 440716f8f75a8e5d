using System.Data;
using TollXpertMonitoringService.Helper;

namespace TollXpertMonitoringService.Helpers
{
    /// <summary>
    /// Holds the mail settings shared by the mail monitors, which select their row by MailType.
    /// </summary>
    public class CommonClass
    {
        public static DataTable dtConfig = new DataTable();

        /// <summary>
        /// Loads every plazaemailconfig row; each sender checks Active on its own row.
        /// </summary>
        public static void SetConfiguration()
        {
            dtConfig = BL.GetDataTableByQuery("SELECT * FROM plazaemailconfig;", 1);
        }
    }
}

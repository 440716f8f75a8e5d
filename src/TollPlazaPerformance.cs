/*
 * Runs a background loop that keeps checking whether a weekly toll plaza performance report is
 * due, and when it is, fetches rows from a stored procedure, writes them to a report file under a
 * TempReports folder and emails that file. GePlazaPerfoemanceData decides whether a run is due and
 * stores the report period in two static fields, and the report writers read those fields for the
 * period line in the header. The period fields must therefore be set before a report is generated.
 * The Excel writer returns whether the mail went out, and only a successful send moves the stored
 * period start forward. Both writers empty the TempReports folder before writing, so only the
 * newest report file remains there.
 */
using Newtonsoft.Json;
using System;
using System.Threading;
using System.Collections.Generic;
using System.Data;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.IO;
using TollXpertMonitoringService.Helper;
using System.Net.Http;
using System.Net.Http.Headers;
using MySql.Data.MySqlClient;
using System.Net.Mail;
using DocumentFormat.OpenXml;
using iTextSharp.text;
using iTextSharp.text.pdf;

namespace TollXpertMonitoringService
{
    /// <summary>
    /// Static-only holder for the report thread, the report builders and the mail sender; all state
    /// is in static fields shared by every caller.
    /// </summary>
    public  class TollPlazaPerformance
    {
        /// <summary>
        /// Nothing in this class sets this to false, so the loop in RunTPPCR runs for as long as
        /// the process does.
        /// </summary>
        private static bool _isRunning = true;
        /// <summary>
        /// Only the most recently started thread is kept here.
        /// </summary>
        static Thread _thread;


        /// <summary>
        /// Each call starts another polling thread and replaces the stored reference, so it is
        /// meant to be called once.
        /// </summary>
        public static void StartTPPReportThread()
        {
            _thread = new Thread(RunTPPCR);
            // A background thread does not keep the process alive, so the loop stops when the
            // foreground threads end.
            _thread.IsBackground = true;
            _thread.Start();
        }

        /// <summary>
        /// Calls GePlazaPerfoemanceData again and again with no wait between passes; the hour and
        /// minute check inside that method is what limits sending to the configured minute.
        /// </summary>
        static void RunTPPCR()
        {
            while (_isRunning)
            {
                try
                {

                    // The returned table is not used here; only the side effects of report
                    // generation, mailing and the stored-date update matter.
                    GePlazaPerfoemanceData();
                  



                }

                catch (Exception ex)
                {
                    // The config time is read and split before GePlazaPerfoemanceData enters its
                    // own try block, so a missing or malformed time surfaces here; the message is
                    // printed and the loop carries on.
                    Console.WriteLine(ex.Message);
                }

            }
        }

        /// <summary>
        /// Builds a landscape A4 PDF with the same sixteen columns as the Excel report and mails
        /// it. Failures are logged and nothing is returned, so callers cannot tell whether the mail
        /// went out.
        /// </summary>
        private static void GenerateTPPCRPdf(DataTable dt)
        { 
            try
            {


                // Create folder
                string basePath = Directory.GetParent(AppDomain.CurrentDomain.BaseDirectory).Parent.Parent.Parent.FullName;
                // Logos and the TempReports folder are both resolved under a base path reached by
                // walking up from the application's base directory.
                string folderPath = Path.Combine(basePath, "TempReports");



                // Logo file path
                string leftLogoPath = Path.Combine(basePath, "Logos", "Rallelor_logo.png");
                // A logo that does not exist is not an error; its header cell is simply left
                // empty.
                string rightLogoPath = Path.Combine(basePath, "Logos", "SOLRIVIO_Logo.png");






                // Every file and subfolder in TempReports is removed first, so the folder only
                // ever holds the report being written now.
                if (Directory.Exists(folderPath))
                {
                    DirectoryInfo di = new DirectoryInfo(folderPath);

                    foreach (FileInfo file in di.GetFiles())
                    {
                        file.Delete();
                    }

                    foreach (DirectoryInfo dir in di.GetDirectories())
                    {
                        dir.Delete(true);
                    }
                
                }
                else

                {
                    Directory.CreateDirectory(folderPath);
                }

                // File Name with Date & Time
                string fileNameDateTime = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                // The timestamp goes down to the second, so two reports written in the same second
                // would share a name.
                string pdfPath = Path.Combine(folderPath,
                                 $"TollPlazaPerformanceReport_{fileNameDateTime}.pdf");

                // PDF Document Create
                Document document = new Document(PageSize.A4.Rotate(), 20, 20, 20, 20);
                // The writer is bound to a new file stream; closing the document further down
                // finishes the file, which has to happen before it is attached to the mail.
                PdfWriter.GetInstance(document, new FileStream(pdfPath, FileMode.Create));
                // The document must be opened before any element is added.
                document.Open();

                // Header Title
                // Fonts
                Font titleFont = FontFactory.GetFont("Helvetica-Bold", 16);
                Font subTitleFont = FontFactory.GetFont("Helvetica-Bold", 10);

                // Create table for logos + title
                PdfPTable headerTable = new PdfPTable(3);
                headerTable.WidthPercentage = 100;
                // Relative widths: with 10, 80 and 10 the title cell gets 80 percent of the page
                // width and each logo cell 10 percent.
                float[] headerWidths = new float[] { 10f, 80f, 10f }; // Left logo, Center title, Right logo
                headerTable.SetWidths(headerWidths);

                // Left Logo
                if (File.Exists(leftLogoPath))
                {
                    Image leftLogo = Image.GetInstance(leftLogoPath);
                    leftLogo.ScaleToFit(50f, 50f); // adjust logo size as needed
                    PdfPCell leftCell = new PdfPCell(leftLogo);
                    leftCell.Border = 0;
                    leftCell.HorizontalAlignment = Element.ALIGN_LEFT;
                    leftCell.VerticalAlignment = Element.ALIGN_MIDDLE;
                    headerTable.AddCell(leftCell);
                }
                else
                {
                    // An empty cell still fills the slot, keeping exactly three cells per row so
                    // the title stays in the middle column.
                    headerTable.AddCell(""); // empty cell if logo not found
                }

                // Center Title + Subtitle
                PdfPCell titleCell = new PdfPCell();
                titleCell.Border = 0;
                titleCell.HorizontalAlignment = Element.ALIGN_CENTER;
                titleCell.VerticalAlignment = Element.ALIGN_MIDDLE;

                Paragraph title = new Paragraph("Toll Plaza Performance Report", titleFont);
                title.Alignment = Element.ALIGN_CENTER;

                // The period comes from the static fields; if they are null the formatted dates
                // come out as empty text.
                Paragraph subTitle = new Paragraph(string.Format("SYSTEM_INTEGRATOR | M/s Rallelor | Period: {0:dd-MM-yyyy} to {1:dd-MM-yyyy}", SendmailFromdatetime, SendmailTodatetime), subTitleFont);
                subTitle.Alignment = Element.ALIGN_CENTER;

                titleCell.AddElement(title);
                titleCell.AddElement(subTitle);
                headerTable.AddCell(titleCell);

                // Right Logo
                if (File.Exists(rightLogoPath))
                {
                    Image rightLogo = Image.GetInstance(rightLogoPath);
                    rightLogo.ScaleToFit(50f, 50f);
                    PdfPCell rightCell = new PdfPCell(rightLogo);
                    rightCell.Border = 0;
                    rightCell.HorizontalAlignment = Element.ALIGN_RIGHT;
                    rightCell.VerticalAlignment = Element.ALIGN_MIDDLE;
                    headerTable.AddCell(rightCell);
                }
                else
                {
                    headerTable.AddCell(""); // empty cell if logo not found
                }

                // Add header table to document
                document.Add(headerTable);
                // Blank paragraph used as spacing between the header and the data table.
                document.Add(new Paragraph("\n"));

                // Create Table


                PdfPTable table = new PdfPTable(16);
                table.WidthPercentage = 100;
                // Both header rows are marked as headers, so they are repeated at the top of every
                // page.
                table.HeaderRows = 2;

                // Header cells fill the sixteen columns left to right. Rowspan 2 cells occupy both
                // header rows, while Manual Txn (two columns) and UPI (three columns) leave five
                // slots in the second row: 4 + 2 + 1 + 3 + 6 = 16 columns in the first row.
                AddHeader(table, "Toll Plaza Name", 2, 1);
                AddHeader(table, "NETC Code", 2, 1);
                AddHeader(table, "Total ETC Txn Count", 2, 1);
                AddHeader(table, "DelayPostingsTxnCount (>15 min)", 2, 1);

                AddHeader(table, "Manual Txn", 1, 2);
                AddHeader(table, "Cash Txn Count", 2, 1);
                AddHeader(table, "UPI", 1, 3);
                AddHeader(table, "Suspected Lane Closures", 2, 1);
                AddHeader(table, "Equipment Down Incidents (>30 Mins)", 2, 1);
                AddHeader(table, "Peak Hour Waiting Time", 2, 1);
                AddHeader(table, "RFID Read Misses", 2, 1);
                AddHeader(table, "RFID RSSI > -70dBm (% count)", 2, 1);
                AddHeader(table, "Boom Barrier >1s (Count)", 2, 1);


                // These five cells fill the free second-row slots in order: Count and Percent
                // under Manual Txn, then SQR, DQR and (% of Cash) under UPI. The call order must
                // match the first row.
                AddHeader(table, "Count", 1, 1);
                AddHeader(table, "Percent", 1, 1);

                AddHeader(table, "SQR", 1, 1);
                AddHeader(table, "DQR", 1, 1);
                AddHeader(table, "(% of Cash)", 1, 1);


                // A null or empty table still yields a complete PDF with one message row, which is
                // then mailed.
                if (dt == null || dt.Rows.Count == 0)
                {
                    // Create a single cell that spans all columns (adjust the number of columns)
                    PdfPCell cell = new PdfPCell(new Phrase("No records found",
                                       FontFactory.GetFont("Helvetica-Bold", 12, BaseColor.Red)));

                    // The span has to equal the table's column count, or the row would not be
                    // completed.
                    cell.Colspan = 16; // total columns in your table
                    cell.HorizontalAlignment = Element.ALIGN_CENTER; // center text
                    cell.Padding = 8f;

                    table.AddCell(cell);
                }
                else
                {
                    // Each row adds exactly sixteen cells in header order. A missing column name
                    // or a null ETCCount or DelayPostingTxn throws, which ends in the catch below
                    // with no mail sent.
                    foreach (DataRow row in dt.Rows)
                    {
                        int etc = Convert.ToInt32(row["ETCCount"]);
                        int delay = Convert.ToInt32(row["DelayPostingTxn"]);

                        AddData(table, row["PlazaName"]);
                        AddData(table, row["NETC"]);
                        // Shading starts above 5000: an ETCCount of 5001 is shaded cyan, one of
                        // exactly 5000 is not.
                        AddData(table, etc, etc > 5000 ? BaseColor.Cyan : null);   // Blue if more than 5000
                        AddData(table, delay, delay > 5000 ? BaseColor.Pink : null); // Pink if more than 5000
                        AddData(table, row["Manualcount"]);
                        AddData(table, row["ManualPer"]);
                        AddData(table, row["Cashcount"]);
                        AddData(table, row["SQR"]);
                        AddData(table, row["DQR"]);
                        AddData(table, row["UPIPct"]);
                        AddData(table, row["Lane"]);
                        AddData(table, row["Equip"]);
                        AddData(table, row["Peak"]);
                        AddData(table, row["Miss"]);
                        AddData(table, row["RSSI"]);
                        AddData(table, row["Boom"]);
                    }
                }

                // The table is added only after all rows are in it.
                document.Add(table);
                document.Close();

                // The mail result is ignored here.
                SendMailWithAttachment(pdfPath);
              

            }

            catch (Exception ex)
            {
                // Only the exception message is logged; any partly written PDF stays in the
                // folder.
                Common.WriteLog("Faield to Execute Method GenerateTPPCRPdf Due To Exception: " + ex.Message, false, 3);

            }
        }
        /// <summary>
        /// Adds one bold, centred header cell with a light-blue background; the table places it in
        /// its next free slot, and a rowspan reserves the slot below it too.
        /// </summary>
        static void AddHeader(PdfPTable table, string text, int rowspan = 1, int colspan = 1)
        {
            PdfPCell cell = new PdfPCell(
                new Phrase(text, FontFactory.GetFont("Helvetica-Bold", 8)));

            cell.Rowspan = rowspan;
            cell.Colspan = colspan;
            cell.HorizontalAlignment = Element.ALIGN_CENTER;
            cell.VerticalAlignment = Element.ALIGN_MIDDLE;
            cell.BackgroundColor = new BaseColor(180, 220, 230); // light blue
            cell.Padding = 5;

            table.AddCell(cell);
        }

        /// <summary>
        /// Adds one centred data cell. Convert.ToString turns null and DBNull into empty text, so
        /// blank database values show as empty cells.
        /// </summary>
        static void AddData(PdfPTable table, object value, BaseColor bg = null)
        {
            PdfPCell cell = new PdfPCell(
                new Phrase(Convert.ToString(value),
                FontFactory.GetFont("Helvetica", 8)));

            cell.HorizontalAlignment = Element.ALIGN_CENTER;
            cell.VerticalAlignment = Element.ALIGN_MIDDLE;
            cell.Padding = 4;

            // Without a colour the cell keeps the table's default background.
            if (bg != null)
                cell.BackgroundColor = bg;

            table.AddCell(cell);
        }
        /// <summary>
        /// Writes an HTML table with an .xls extension, which Excel opens as a sheet, then mails
        /// it. Any failure is logged, and true is returned only when the mail went out.
        /// </summary>
        private static bool GenerateTPPCRExcel(DataTable dt)
        {
            try
            {

                string basePath = Directory.GetParent(AppDomain.CurrentDomain.BaseDirectory)
                                           .Parent.Parent.Parent.FullName;

                string folderPath = Path.Combine(basePath, "TempReports");

                // Same clearing as the PDF path: TempReports is emptied or created, so only this
                // file is left in it.
                if (Directory.Exists(folderPath))
                {
                    DirectoryInfo di = new DirectoryInfo(folderPath);

                    foreach (FileInfo file in di.GetFiles())
                        file.Delete();

                    foreach (DirectoryInfo dir in di.GetDirectories())
                        dir.Delete(true);
                }
                else
                {
                    Directory.CreateDirectory(folderPath);
                }

                string fileNameDateTime = DateTime.Now.ToString("yyyyMMdd_HHmmss");

                // The file holds HTML, but the .xls extension makes Excel open it as a worksheet.
                string excelPath = Path.Combine(folderPath,
                    $"TollPlazaPerformanceReport_{fileNameDateTime}.xls");

                //   ------------- -Logo paths( lef and Right ) ---------------
                // Left logo
                string leftLogoPath = Path.Combine(basePath, "Logos", "Rallelor_logo.png");
                // Right logo
                string rightLogoPath = Path.Combine(basePath, "Logos", "SOLRIVIOLogo.png");
                // Convert paths to URI for Excel


                string leftLogoUri = "file:///" + leftLogoPath.Replace("\\", "/");
                // Backslashes become forward slashes to form a file URI. The images are only
                // referenced, not embedded, so they load from this local path when the file is
                // opened.
                string rightLogoUri = "file:///" + rightLogoPath.Replace("\\", "/");



                // Generate HTML based Excel (.xls)
                string fromD = "";
                // Safe check & null handling
                if (SendmailFromdatetime.HasValue && SendmailTodatetime.HasValue)
                {
                    // The period text is filled only when both dates are set; otherwise it stays
                    // empty and the subtitle ends at "Period:".
                    fromD = string.Format("{0:dd-MM-yyyy} to {1:dd-MM-yyyy}",
                                           SendmailFromdatetime.Value,
                                           SendmailTodatetime.Value);
                }

                // The using block closes the file before it is mailed below, so the attachment is
                // complete.
                using (StreamWriter sw = new StreamWriter(excelPath))
                {
                    // Title rows use one cell, a fourteen-column cell and another cell, 16 columns
                    // in all, matching the data rows. The pink and blue classes defined here are
                    // the ones the rows pick for high counts.
                    sw.Write(@"
                    <html>
                    <head>
                    <meta charset='UTF-8'>
                    <style>
                    table { border-collapse: collapse; width: 100%; font-family: Arial; }
                    th, td { border: 1px solid gray; padding: 5px; text-align: center; }
                    .title { font-size: 18px; font-weight: bold; }
                    .sub { font-size: 12px; font-weight: bold; }
                    .pink { background-color: #FFCDD2; }
                    .blue { background-color: #CFE2F3; }

                    </style>
                    </head>
                    <body>
                    
                    <table>
                    <tr>
                        <td style='text-align:left; vertical-align:middle'>
                            <img src='" + leftLogoUri + @"' width='128' height='42' />
                        </td>
                    
                        <td colspan='14' class='title' style='border:none'>
                            Toll Plaza Performance Report
                        </td>
                    
                        <td style='text-align:right; vertical-align:middle'>
                            <img src='" + rightLogoUri + @"' width='140' height='42' />
                        </td>
                    </tr>
                    
                    <tr>
                        <td></td>
                        <td colspan='14' class='sub' style='border:none'>
                            SYSTEM_INTEGRATOR | M/s Rallelor | Period: " + fromD + @"
                        </td>
                        <td></td>
                    </tr>
                    
                    <tr >
                        <th style='background-color:#ADD8E6' rowspan='2'>Toll Plaza Name</th>
                        <th style='background-color:#ADD8E6' rowspan='2'>NETC Code</th>
                        <th style='background-color:#ADD8E6' rowspan='2'>Total ETC Txn Count</th>
                        <th style='background-color:#ADD8E6' rowspan='2'>DelayPostingsTxnCount (&gt;15 min)</th>
                        <th style='background-color:#ADD8E6' colspan='2'>Manual Txn</th>
                        <th style='background-color:#ADD8E6' rowspan='2'>Cash Txn Count</th>
                        <th style='background-color:#ADD8E6' colspan='3'>UPI</th>
                        <th style='background-color:#ADD8E6' rowspan='2'>Suspected Lane Closures</th>
                        <th style='background-color:#ADD8E6' rowspan='2'>Equipment Down Incidents (&gt;30 Mins)</th>
                        <th style='background-color:#ADD8E6' rowspan='2'>Peak Hour Waiting Time</th>
                        <th style='background-color:#ADD8E6' rowspan='2'>RFID Read Misses</th>
                        <th style='background-color:#ADD8E6' rowspan='2'>RFID RSSI &gt; -70dBm</th>
                        <th style='background-color:#ADD8E6' rowspan='2'>Boom Barrier &gt;1s</th>
                    </tr>
                    
                    <tr >
                        <th style='background-color:#ADD8E6'>Count</th>
                        <th style='background-color:#ADD8E6'>Percent</th>
                        <th style='background-color:#ADD8E6'>SQR</th>
                        <th style='background-color:#ADD8E6'>DQR</th>
                        <th style='background-color:#ADD8E6'>(% of Cash)</th>
                    </tr>
                    ");

                    // An empty or missing table still produces a file with one spanning message
                    // row, and that file is mailed.
                    if (dt == null || dt.Rows.Count == 0)
                    {
                        sw.Write("<tr><td colspan='16'>No record found</td></tr>");
                    }
                    else
                    {
                        // Cell values are written into the HTML just as they come from the row,
                        // without any formatting.
                        foreach (DataRow row in dt.Rows)
                        {
                            int etc = Convert.ToInt32(row["ETCCount"]);
                            int delay = Convert.ToInt32(row["DelayPostingTxn"]);

                            // Same threshold as the PDF: above 5000 the cell gets a class,
                            // otherwise an empty class attribute.
                            string cls = etc > 5000 ? "blue" : "";
                            string haserror = delay > 5000 ? "pink" : "";

                            sw.Write($@"
                            <tr>
                                <td>{row["PlazaName"]}</td>
                                <td>{row["NETC"]}</td>
                                <td class='{cls}'>{etc}</td>
                                <td class='{haserror}'>{delay}</td>
                                <td>{row["Manualcount"]}</td>
                                <td>{row["ManualPer"]}</td>
                                <td>{row["Cashcount"]}</td>
                                <td>{row["SQR"]}</td>
                                <td>{row["DQR"]}</td>
                                <td>{row["UPIPct"]}</td>
                                <td>{row["Lane"]}</td>
                                <td>{row["Equip"]}</td>
                                <td>{row["Peak"]}</td>
                                <td>{row["Miss"]}</td>
                                <td>{row["RSSI"]}</td>
                                <td>{row["Boom"]}</td>
                            </tr>");
                        }
                    }

                    // Closes the table opened in the header markup together with the document.
                    sw.Write("</table></body></html>");
                }
                // Returned only after the writer has closed the file, so the caller learns whether
                // the mail went out.
                return SendMailWithAttachment(excelPath);
            }
            catch (Exception ex)
            {
                Common.WriteLog(
                    "Failed to send Toll Plaza Performance Excel Report Due to  exception: " + ex.Message, false, 3);
                // False here keeps the stored period start from advancing.
                return false;
            }
        }
        /// <summary>
        /// Mails the report using the active mail settings row with EmailConfigID 8. Only the first
        /// matching row is used. Every failure is logged and swallowed, and returns false.
        /// </summary>
        static bool SendMailWithAttachment(string filePath)
        {
            try
            {
                // The settings come from the row with EmailConfigID 8 that is marked active.
                DataTable dtconfig = BL.GetDataTableByQuery(@"SELECT * FROM plazaemailconfig WHERE EmailConfigID=8 AND Active=1;",0);

                if (dtconfig == null || dtconfig.Rows.Count == 0)
                {
                    Common.WriteLog("No active email configuration found for send Toll Plaza Performance Report.",false,3);
                    return false;
                }
                DataRow row = dtconfig.Rows[0];

                //  SMTP SETTINGS
                string smtpServer = row["ServerName"].ToString();
                // A null or non-numeric PortNumber throws here and ends in the outer catch.
                int smtpPort = Convert.ToInt32(row["PortNumber"]);

                // SENDER DETAILS
                string fromEmail = row["EmailId"].ToString();
                string password = row["Password"].ToString();

                //  RECEIVER
                string toEmail = row["ToMail"].ToString();

                //  SUBJECT & BODY (DYNAMIC)
                string subject = row["MailSubject"].ToString();
                // The stored body uses semicolons as line breaks: a body of "Hello;Report
                // attached" is sent as two lines.
                string body = row["MailBody"].ToString();

                // Replace ; with new lines
                body = body.Replace(";", Environment.NewLine);

                using (MailMessage mail = new MailMessage())
                {
                    mail.From = new MailAddress(fromEmail);
                    // MailAddressCollection.Add accepts a comma-separated list, so several
                    // recipients can be stored in one ToMail value.
                    mail.To.Add(toEmail);
                    mail.Subject = subject;
                    mail.Body = body;

                    // A missing file is only logged; the mail still goes out without an attachment
                    // and can return true.
                    if (File.Exists(filePath))
                    {
                        mail.Attachments.Add(new Attachment(filePath));
                    }
                    else
                    {
                        Common.WriteLog("Attachment file not found for send Toll Plaza Performance Report.", false, 3);
                    }


                    // Both the client and the message are disposed when the blocks end, which also
                    // releases the file held by the attachment.
                    using (SmtpClient smtp = new SmtpClient(smtpServer, smtpPort))
                    {
                        smtp.Credentials = new NetworkCredential(fromEmail, password);
                        // The connection to the configured server is made with SSL enabled.
                        smtp.EnableSsl = true;

                    

                        try
                        {
                            

                            smtp.Send(mail);

                            Common.WriteLog("Toll Plaza Performance Report Email sent successfully. To"+toEmail, true, 3);
                            // Returning here still runs both using blocks' disposal.
                            return true;
                        }
                        catch (Exception ex)
                        {
                            // The send error is logged, then control falls through to the false
                            // return at the end.
                            Common.WriteLog("Faield to send Toll Plaza Performance Report Email. Due to error:" +ex.Message, false, 3);

                        }
                    }
                }

            }
            catch (Exception)
            {
                // This outer catch covers config reading and message building; the exception
                // message is not logged here.
                Common.WriteLog("faild to  send Toll Plaza Performance Report.", false, 3);
            }
            return false;
        }
        /// <summary>
        /// Sends one seven-day report when the stored period start (parameter 113) is at least 7
        /// days old and the clock matches BLTime. Once it is mailed, the stored start moves forward
        /// to the period end. Returns the fetched rows, or an empty table when nothing ran.
        /// </summary>
        public static DataTable GePlazaPerfoemanceData()
        {
            // BLTime is expected as hour and minute separated by a colon, for example "18:30"
            // splits into "18" and "30". This read sits outside the try block.
            string getconfigtime = ConfigHelper.Config.BLTime;
            string[] times = getconfigtime.Split(':');
            DataTable dt = new DataTable();

            try
            {
                Dictionary<string, string> parameters = new Dictionary<string, string>();
                // Parameter 113 stores the first day of the next report period as text.
                DataTable dtdefult = BL.GetDataTableByQuery("SELECT DefaultValue FROM mgeneralparameters WHERE GeneralParameterID = 113 AND Active = 1;", 0);
                // Safety check
                if (dtdefult == null || dtdefult.Rows.Count == 0)
                {
                    Common.WriteLog("No DefaultValue found in mgeneralparameters", false, 3);
                    return dt;
                }

                // Convert DefaultValue (varchar → DateTime)
                DateTime fromDate = Convert.ToDateTime(dtdefult.Rows[0]["DefaultValue"]);

                // ToDate = FromDate + 7 days
                DateTime configuredToDate = fromDate.AddDays(7);

                // Current DateTime
                DateTime now = DateTime.Now;
                // Comparison uses the date only, so the report becomes due from midnight of the
                // seventh day after the stored start.
                DateTime currentDate = now.Date;   // Only Date, no time

                // Run only if current date >= configured ToDate
               if (currentDate >= configuredToDate)
                { 

                // This branch is only entered when today is on or after the period end, so the
                // condition is never true and the end is always the stored start plus seven days.
                DateTime effectiveToDate = configuredToDate > currentDate
                                           ? currentDate
                                           : configuredToDate;
                    // The period fields are set on every pass once a report is due, even when the
                    // minute check below does not match.
                    SendmailFromdatetime = fromDate;
                    SendmailTodatetime = effectiveToDate;
                    // Add to dictionary (only Date part)
                    parameters.Add("FromDate", fromDate.ToString("yyyy-MM-dd"));
                    // Both dates are passed to the procedure as yyyy-MM-dd text.
                    parameters.Add("ToDate", effectiveToDate.ToString("yyyy-MM-dd"));

                    // A fresh clock reading is compared with the configured hour and minute; with
                    // "18:30", every pass during that minute qualifies. A non-numeric part throws
                    // and is logged by the catch below.
                    if (Convert.ToInt32(times[0]).Equals(DateTime.Now.Hour))
                    {
                        if (Convert.ToInt32(times[1]).Equals(DateTime.Now.Minute))
                        {
                            // Called only in the configured minute, with the two date parameters
                            // built above.
                            DataSet ds = BL.GetDataTableByProcedure(parameters, "USP_Reporting_Toll_Plaza_PerformanceReport", 1);

                            // A result set with tables but zero rows still counts as found: an
                            // Excel file with the no-record row is mailed and the period start
                            // advances.
                            if (ds != null && ds.Tables.Count > 0)
                            {
                                Common.WriteLog($"Data found. Total Records: {ds.Tables[0].Rows.Count}. Generating TollPlaza Performance report proc:(USP_Reporting_Toll_Plaza_PerformanceReport)", true, 3);
                                // The first table of the result set is the one reported and
                                // returned.
                                dt = ds.Tables[0];
                                // Runs only once the mail went out, so a failed send leaves the
                                // week due. If several weeks are overdue, each pass in the same
                                // minute advances one week, so backlog reports go out one after
                                // another.
                                if (GenerateTPPCRExcel(dt))
                                    BL.ExecuteIUQuery($"update mgeneralparameters set DefaultValue='{SendmailTodatetime.Value:yyyy-MM-dd}' where  GeneralParameterID = 113;", 2);
                            }

                            else
                            {
                                // No mail is sent and the stored start is unchanged, so the same
                                // period is tried again on later passes.
                                Common.WriteLog("No Data Found. skiped to send TollPlaza Performance report proc:(USP_Reporting_Toll_Plaza_PerformanceReport)", true, 3);
                            }
                        }
                    }

                }
            }

            catch (Exception ex)
            {
                // Parse failures of the stored date or the config time end here; dt is returned as
                // built so far.
                Common.WriteLog("Faield to Execute Method GePlazaPerfoemanceData Due To Exception: " + ex.Message, false, 3);

            }
            // Empty unless the procedure ran and returned a table.
            return dt;
        }
        /// <summary>
        /// Shared period bounds, written by GePlazaPerfoemanceData and read by both report writers
        /// for their header text; they stay null until the first due period is seen.
        /// </summary>
        public static DateTime? SendmailFromdatetime = null;
        public static DateTime? SendmailTodatetime = null;

    }







}

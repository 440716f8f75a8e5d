-- Stand-in for the toll plaza's server database: the tables and stored procedures that the
-- monitoring service queries, in their plainest working form, with a few sample rows.
-- Loaded into MariaDB by stubs/db.sh; every statement can run again on an existing database.
CREATE DATABASE IF NOT EXISTS plazadb;
CREATE USER IF NOT EXISTS '<DB_USER>'@'localhost' IDENTIFIED BY '<DB_PASSWORD>';
GRANT ALL PRIVILEGES ON plazadb.* TO '<DB_USER>'@'localhost';
USE plazadb;

CREATE TABLE IF NOT EXISTS mprojects (ProjectID INT PRIMARY KEY, ProjectTypeID INT NOT NULL);
CREATE TABLE IF NOT EXISTS mplazas (PlazaID INT PRIMARY KEY, PlazaName VARCHAR(100) NOT NULL,
  ProjectID INT NOT NULL, NETCCode VARCHAR(20), Active TINYINT NOT NULL DEFAULT 1, IsSource TINYINT NOT NULL DEFAULT 1);
CREATE TABLE IF NOT EXISTS mfastagbank (FastagBankID INT AUTO_INCREMENT PRIMARY KEY, PlazaID INT NOT NULL,
  TollZoneID INT NOT NULL, FastagConfiguration VARCHAR(50));
CREATE TABLE IF NOT EXISTS mlanes (LaneID INT AUTO_INCREMENT PRIMARY KEY, PlazaID INT NOT NULL, LaneName VARCHAR(50) NOT NULL,
  BlacklistVersion INT, BlacklistUpdatedOn DATETIME, LastDBBackupTime DATETIME);
CREATE TABLE IF NOT EXISTS mdevicediskspace (DeviceID INT AUTO_INCREMENT PRIMARY KEY, PlazaID INT NOT NULL,
  DeviceTypeName VARCHAR(50) NOT NULL, AvailableGB DECIMAL(10,2) NOT NULL, TotalGB DECIMAL(10,2) NOT NULL, ThresholdPercent INT NOT NULL);
CREATE TABLE IF NOT EXISTS musers (UserID INT AUTO_INCREMENT PRIMARY KEY, UserName VARCHAR(50) NOT NULL,
  Active TINYINT NOT NULL DEFAULT 1, LastLoginTime DATETIME);
-- One row per lane transaction: AVC classes, payment, sync and lane equipment readings.
CREATE TABLE IF NOT EXISTS lanetransactions (TxnID BIGINT AUTO_INCREMENT PRIMARY KEY, PlazaID INT NOT NULL,
  LaneName VARCHAR(50) NOT NULL, TxnDateTime DATETIME NOT NULL, TxnSyncTime DATETIME,
  PaymentMode VARCHAR(10) NOT NULL DEFAULT 'ETC', IsManual TINYINT NOT NULL DEFAULT 0,
  TCClass INT, AVCClass INT, TCSubClass INT, AVCSubClass INT, WaitingSeconds INT NOT NULL DEFAULT 0,
  IsRFIDReadMiss TINYINT NOT NULL DEFAULT 0, RSSI INT, BoomOpenSeconds DECIMAL(6,2) NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS lanetransactionsprocesstime (TxnID BIGINT AUTO_INCREMENT PRIMARY KEY, PlazaID INT NOT NULL,
  TxnCreateTime DATETIME NOT NULL, IsSI TINYINT, IsAuditorAccepted TINYINT NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS equipmentincidents (IncidentID INT AUTO_INCREMENT PRIMARY KEY, PlazaID INT NOT NULL,
  LaneName VARCHAR(50), EquipmentName VARCHAR(50), DownFrom DATETIME NOT NULL, DownTo DATETIME NOT NULL);
CREATE TABLE IF NOT EXISTS sftpmonitorconfig (MonitoringID INT PRIMARY KEY,
  issftconnect TINYINT NOT NULL DEFAULT 0, sftconnecttime DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  issftdisconnect TINYINT NOT NULL DEFAULT 0, sftdisconnecttime DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  issftpprocess TINYINT NOT NULL DEFAULT 0, sftpprocesstime DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  IsInitFileProcess TINYINT NOT NULL DEFAULT 0, InitFileProcesstime DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  IsRestart TINYINT NOT NULL DEFAULT 1, ProcessTimeInMinute INT NOT NULL DEFAULT 15, Active TINYINT NOT NULL DEFAULT 1,
  MonitoringDesc VARCHAR(100), RestartMsg VARCHAR(200), ServiceCommand VARCHAR(500));
CREATE TABLE IF NOT EXISTS mgeneralparameters (GeneralParameterID INT PRIMARY KEY, ParameterName VARCHAR(100),
  DefaultValue VARCHAR(100), Active TINYINT NOT NULL DEFAULT 1);
CREATE TABLE IF NOT EXISTS plazaemailconfig (EmailConfigID INT PRIMARY KEY, MailType INT NOT NULL, PlazaName VARCHAR(100),
  ServerName VARCHAR(100) NOT NULL, PortNumber INT NOT NULL, EmailId VARCHAR(100) NOT NULL, Password VARCHAR(100),
  ToMail VARCHAR(500) NOT NULL, MailSubject VARCHAR(200), MailBody VARCHAR(1000), Active TINYINT NOT NULL DEFAULT 1);

-- Sample rows; the mail rows point at the SMTP stand-in on localhost:2525.
INSERT IGNORE INTO mprojects VALUES (1, 1);
INSERT IGNORE INTO mplazas VALUES (1, 'Plaza One', 1, 'NETC0001', 1, 1);
INSERT IGNORE INTO mfastagbank VALUES (1, 1, 101, 'ICD 2.5');
INSERT IGNORE INTO mgeneralparameters VALUES (113, 'Toll plaza performance period start', DATE_FORMAT(CURDATE() - INTERVAL 7 DAY, '%Y-%m-%d'), 1);
INSERT IGNORE INTO plazaemailconfig VALUES
 (4, 4, 'Plaza One', 'localhost', 2525, 'monitor@localhost', '', 'ops@localhost', 'Daily blacklist, AVC and lane DB backup report', 'Dear Team;Please find the daily reports attached.', 1),
 (5, 5, 'Plaza One', 'localhost', 2525, 'monitor@localhost', '', 'ops@localhost', 'Low disk space alert', 'Dear Team;These devices are below their disk space threshold.', 1),
 (6, 6, 'Plaza One', 'localhost', 2525, 'monitor@localhost', '', 'ops@localhost', 'ETC SLA report', 'Dear Team;Please find the ETC SLA report attached.', 1),
 (7, 7, 'Plaza One', 'localhost', 2525, 'monitor@localhost', '', 'ops@localhost', 'Sync delay analysis report', 'Dear Team;Please find the sync delay report attached.', 1),
 (8, 8, 'Plaza One', 'localhost', 2525, 'monitor@localhost', '', 'ops@localhost', 'Toll plaza performance report', 'Dear Team;Please find the weekly performance report attached.', 1);

DELIMITER //

-- 1: blacklist version of each lane against its plaza's newest; 2: disk space per device;
-- 5: last database backup of each lane.
DROP PROCEDURE IF EXISTS UPS_BlacklistMonitoring_Status //
CREATE PROCEDURE UPS_BlacklistMonitoring_Status(IN OperationType INT)
BEGIN
  IF OperationType = 1 THEN
    SELECT p.PlazaName, l.LaneName, l.BlacklistVersion, l.BlacklistUpdatedOn,
      IF(l.BlacklistVersion = (SELECT MAX(x.BlacklistVersion) FROM mlanes x WHERE x.PlazaID = l.PlazaID), 'Updated', 'Not Updated') AS BlacklistStatus
    FROM mlanes l JOIN mplazas p ON p.PlazaID = l.PlazaID WHERE p.Active = 1 ORDER BY p.PlazaName, l.LaneName;
  ELSEIF OperationType = 2 THEN
    SELECT d.DeviceTypeName, ROUND(d.AvailableGB * 100 / d.TotalGB, 2) AS AvailableSpacePercent, d.ThresholdPercent,
      p.PlazaName, d.AvailableGB, d.TotalGB
    FROM mdevicediskspace d JOIN mplazas p ON p.PlazaID = d.PlazaID WHERE p.Active = 1 ORDER BY d.DeviceID;
  ELSEIF OperationType = 5 THEN
    SELECT p.PlazaName, l.LaneName, l.LastDBBackupTime,
      IF(l.LastDBBackupTime >= CURDATE() - INTERVAL 1 DAY, 'Taken', 'Not Taken') AS BackupStatus
    FROM mlanes l JOIN mplazas p ON p.PlazaID = l.PlazaID WHERE p.Active = 1 ORDER BY p.PlazaName, l.LaneName;
  END IF;
END //

-- Deactivates active users whose last login is more than 90 days old.
DROP PROCEDURE IF EXISTS USP_Automatic_User_DeActivation_Process //
CREATE PROCEDURE USP_Automatic_User_DeActivation_Process(IN OperationType INT)
BEGIN
  UPDATE musers SET Active = 0 WHERE Active = 1 AND LastLoginTime < NOW() - INTERVAL 90 DAY;
END //

-- AVC accuracy per lane and day: the share of transactions whose AVC class (GroupWise 1) or
-- sub-class (GroupWise 2) matches the class the collector chose.
DROP PROCEDURE IF EXISTS USP_Reporting_AVC_LanewiseAccuracy_NH2 //
CREATE PROCEDURE USP_Reporting_AVC_LanewiseAccuracy_NH2(IN PlazaID INT, IN ProjectID INT, IN FromDate DATETIME,
  IN ToDate DATETIME, IN LaneDirection INT, IN Shift INT, IN Tollable INT, IN Validate INT, IN ProjectTypeID INT, IN GroupWise INT)
BEGIN
  SELECT t.LaneName, DATE_FORMAT(DATE(t.TxnDateTime), '%d-%m-%Y') AS OperationDay,
    CAST(ROUND(100 * SUM(IFNULL(IF(GroupWise = 2, t.TCSubClass = t.AVCSubClass, t.TCClass = t.AVCClass), 0)) / COUNT(*), 2) AS DECIMAL(5,2)) AS Accuracy
  FROM lanetransactions t
  WHERE t.PlazaID = PlazaID AND DATE(t.TxnDateTime) BETWEEN DATE(FromDate) AND DATE(ToDate)
  GROUP BY t.LaneName, DATE(t.TxnDateTime) ORDER BY DATE(t.TxnDateTime), t.LaneName;
END //

-- ETC transactions by the seconds from completion to sync; then the plaza's FASTag configuration;
-- then the count and share within 90 seconds.
DROP PROCEDURE IF EXISTS USP_Reporting_ETCSLAReport //
CREATE PROCEDURE USP_Reporting_ETCSLAReport(IN PlazaID INT, IN ProjectID INT, IN fromtime INT, IN totime INT,
  IN FromDate DATETIME, IN ToDate DATETIME)
BEGIN
  DECLARE total INT;
  DROP TEMPORARY TABLE IF EXISTS tmp_sla;
  CREATE TEMPORARY TABLE tmp_sla AS
    SELECT TIMESTAMPDIFF(SECOND, t.TxnDateTime, t.TxnSyncTime) AS Delay FROM lanetransactions t
    WHERE t.PlazaID = PlazaID AND t.PaymentMode = 'ETC' AND t.TxnSyncTime IS NOT NULL
      AND DATE(t.TxnDateTime) BETWEEN DATE(FromDate) AND DATE(ToDate);
  SELECT COUNT(*) INTO total FROM tmp_sla;
  SELECT b.TimeDiff, COUNT(s.Delay) AS CN, ROUND(COUNT(s.Delay) * 100 / NULLIF(total, 0), 2) AS `%`
  FROM (SELECT 1 AS Seq, '0-30 Seconds' AS TimeDiff, -2147483648 AS LoSec, 30 AS HiSec
        UNION ALL SELECT 2, '31-60 Seconds', 31, 60 UNION ALL SELECT 3, '61-90 Seconds', 61, 90
        UNION ALL SELECT 4, 'Above 90 Seconds', 91, 2147483647) b
  LEFT JOIN tmp_sla s ON s.Delay BETWEEN b.LoSec AND b.HiSec
  GROUP BY b.Seq, b.TimeDiff ORDER BY b.Seq;
  SELECT f.FastagConfiguration FROM mfastagbank f WHERE f.PlazaID = PlazaID LIMIT 1;
  SELECT SUM(Delay <= 90) AS CN, ROUND(SUM(Delay <= 90) * 100 / NULLIF(total, 0), 2) AS `%` FROM tmp_sla;
  DROP TEMPORARY TABLE tmp_sla;
END //

-- Transactions of the day whose sync came more than 15 minutes after completion.
DROP PROCEDURE IF EXISTS `TimeDifference_Between_TrxnCompleteTime&TrxnSyncTime` //
CREATE PROCEDURE `TimeDifference_Between_TrxnCompleteTime&TrxnSyncTime`(IN PlazaID INT, IN ProjectID INT,
  IN fromtime INT, IN totime INT, IN FromDate DATETIME, IN ToDate DATETIME)
BEGIN
  SELECT t.LaneName AS Lane, t.TxnDateTime AS TrxnCompleteime, t.TxnSyncTime AS TrxnSyncTime
  FROM lanetransactions t
  WHERE t.PlazaID = PlazaID AND DATE(t.TxnDateTime) BETWEEN DATE(FromDate) AND DATE(ToDate)
    AND TIMESTAMPDIFF(MINUTE, t.TxnDateTime, t.TxnSyncTime) > 15
  ORDER BY t.LaneName, t.TxnDateTime;
END //

-- One row per active plaza for FromDate up to (not including) ToDate.
DROP PROCEDURE IF EXISTS USP_Reporting_Toll_Plaza_PerformanceReport //
CREATE PROCEDURE USP_Reporting_Toll_Plaza_PerformanceReport(IN FromDate DATE, IN ToDate DATE)
BEGIN
  SELECT r.PlazaName, r.NETC, r.ETCCount, r.DelayPostingTxn, r.Manualcount,
    ROUND(r.Manualcount * 100 / NULLIF(r.TxnCount, 0), 2) AS ManualPer, r.Cashcount, r.SQR, r.DQR,
    ROUND((r.SQR + r.DQR) * 100 / NULLIF(r.Cashcount, 0), 2) AS UPIPct,
    (SELECT COUNT(*) FROM mlanes l WHERE l.PlazaID = r.PlazaID AND NOT EXISTS (SELECT 1 FROM lanetransactions x
       WHERE x.PlazaID = l.PlazaID AND x.LaneName = l.LaneName AND x.TxnDateTime >= FromDate AND x.TxnDateTime < ToDate)) AS Lane,
    (SELECT COUNT(*) FROM equipmentincidents e WHERE e.PlazaID = r.PlazaID AND e.DownFrom >= FromDate
       AND e.DownFrom < ToDate AND TIMESTAMPDIFF(MINUTE, e.DownFrom, e.DownTo) > 30) AS Equip,
    r.Peak, r.Miss, ROUND(r.StrongRSSI * 100 / NULLIF(r.ETCCount, 0), 2) AS RSSI, r.Boom
  FROM (SELECT p.PlazaID, p.PlazaName, p.NETCCode AS NETC, COUNT(t.TxnID) AS TxnCount,
          COUNT(CASE WHEN t.PaymentMode = 'ETC' THEN 1 END) AS ETCCount,
          COUNT(CASE WHEN t.PaymentMode = 'ETC' AND TIMESTAMPDIFF(MINUTE, t.TxnDateTime, t.TxnSyncTime) > 15 THEN 1 END) AS DelayPostingTxn,
          COUNT(CASE WHEN t.IsManual = 1 THEN 1 END) AS Manualcount,
          COUNT(CASE WHEN t.PaymentMode = 'Cash' THEN 1 END) AS Cashcount,
          COUNT(CASE WHEN t.PaymentMode = 'SQR' THEN 1 END) AS SQR,
          COUNT(CASE WHEN t.PaymentMode = 'DQR' THEN 1 END) AS DQR,
          IFNULL(MAX(t.WaitingSeconds), 0) AS Peak,
          COUNT(CASE WHEN t.IsRFIDReadMiss = 1 THEN 1 END) AS Miss,
          COUNT(CASE WHEN t.PaymentMode = 'ETC' AND t.RSSI > -70 THEN 1 END) AS StrongRSSI,
          COUNT(CASE WHEN t.BoomOpenSeconds > 1 THEN 1 END) AS Boom
        FROM mplazas p LEFT JOIN lanetransactions t ON t.PlazaID = p.PlazaID
          AND t.TxnDateTime >= FromDate AND t.TxnDateTime < ToDate
        WHERE p.Active = 1 GROUP BY p.PlazaID, p.PlazaName, p.NETCCode) r
  ORDER BY r.PlazaName;
END //

DELIMITER ;

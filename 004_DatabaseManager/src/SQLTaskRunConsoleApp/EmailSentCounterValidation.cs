using System;
using System.Configuration;
using System.IO;
using System.Text.RegularExpressions;

namespace SQLTaskRunConsoleApp
{
    /// <summary>
    /// Throttles notification mail per job and day. A job's runs share one key: its log file name
    /// without the run's time stamp ("c_App_BackupLog_Nightly-2026-13-12--01-00-00.txt" ->
    /// "c_App_BackupLog_Nightly"). Each mail sent is one line in the day's ledger
    /// (EmailSent_yyyyMMdd.log next to the log files); the caller compares the day's count with its
    /// limit before sending.
    /// </summary>
    public static class EmailSentCounterValidation
    {
        private static readonly object _lock = new object();
        private static string _ledgerFolder;

        /// <summary>Mails already sent today under this job's key. Makes that key the one the next sends are counted under.</summary>
        public static int EmailSentCounter(string logFileNameWoPath, string logFileNameWithPath)
        {
            string key = JobKey(logFileNameWoPath);
            SendEmailToClient.CounterKey = key;
            string dir = string.IsNullOrEmpty(logFileNameWithPath) ? null : Path.GetDirectoryName(logFileNameWithPath);
            _ledgerFolder = string.IsNullOrEmpty(dir) ? ConfigurationManager.AppSettings["LogFilePath"] : dir;
            string ledger = LedgerPath(DateTime.Today);
            if (ledger == null || !File.Exists(ledger)) return 0;
            int n = 0;
            lock (_lock)
                foreach (string line in File.ReadAllLines(ledger))
                    if (line.StartsWith(key + "\t", StringComparison.Ordinal)) n++;
            return n;
        }

        /// <summary>Counts one sent mail under the key (called by SendEmailToClient after each send).</summary>
        public static void RecordSent(string key, string subject)
        {
            try
            {
                string ledger = LedgerPath(DateTime.Today);
                if (ledger == null) return;
                lock (_lock)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ledger)));
                    File.AppendAllText(ledger, (key ?? "") + "\t" + DateTime.Now.ToString("HH:mm:ss") + "\t" + (subject ?? "").Replace("\t", " ").Replace("\r", " ").Replace("\n", " ") + Environment.NewLine);
                }
            }
            catch (Exception)
            { }
        }

        /// <summary>The log file name without its folder, its ".txt" and the run stamp "-yyyy-dd-M--HH-mm-ss".</summary>
        public static string JobKey(string logFileName)
        {
            string name = Path.GetFileName(logFileName ?? "");
            name = Regex.Replace(name, @"\.txt$", "", RegexOptions.IgnoreCase);
            return Regex.Replace(name, @"-\d{4}-\d{1,2}-\d{1,2}--\d{1,2}-\d{1,2}-\d{1,2}$", "");
        }

        private static string LedgerPath(DateTime day)
        {
            string folder = _ledgerFolder ?? ConfigurationManager.AppSettings["LogFilePath"];
            if (string.IsNullOrEmpty(folder)) return null;
            return LogWriter.FromProgramFolder(Path.Combine(folder, "EmailSent_" + day.ToString("yyyyMMdd") + ".log"));
        }
    }
}

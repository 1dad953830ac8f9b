/*
 * Appends timestamped debug messages to a text file under App_Data, named from
 * PluginLog.SystemName with spaces removed plus a ZENDATRALogger.txt suffix. LogMessage writes
 * only when the instance was created with showDebugInfo set; otherwise it does nothing. The file
 * is deleted before a write once it passes 10 MB, and ClearLogFile deletes it on demand. Both
 * methods swallow every file error, so logging failures never reach callers.
 */
using Nop.Core.Infrastructure;
using System;
using System.IO;

namespace MelveVo.Plugin.Payments.PayPalPlus
{
    public class ZENDATRALogger
    {
        private readonly bool _showDebugInfo;
        private string _logFilePath;
        private string _logFileName;

        public ZENDATRALogger(bool showDebugInfo = false)
        {
            _showDebugInfo = showDebugInfo;
            _logFileName = PluginLog.SystemName;
            _logFileName = _logFileName.Replace(" ", "");
            if ((_logFileName == null) || (_logFileName.Length == 0))
            {
                _logFileName = "C:";
            }
            // The file provider comes from the engine container, so the engine must be running
            // before a logger is constructed.
            var fileProvider = EngineContext.Current.Resolve<INopFileProvider>();
            _logFilePath = fileProvider.Combine(fileProvider.MapPath("~/App_Data/"), _logFileName + "ZENDATRALogger.txt");
        }

        /// <summary>
        /// Writes the message to the logfile.
        /// </summary>
        /// <param name="message">The message to be written.</param>
        public void LogMessage(string message)
        {
            try
            {
                if (_showDebugInfo)
                {
                    // Puts a bracketed local timestamp (short day name, dd-MM-yyyy, 24-hour time)
                    // on its own line above the message.
                    message = string.Format("[{0}]{1}{2}", DateTime.Now.ToString("ddd dd-MM-yyyy HH:mm:ss"), Environment.NewLine, message);
                    // If the file is too big (over 10 MB), delete it.
                    try
                    {
                        if (File.Exists(_logFilePath))
                        {
                            var fileInfo = new FileInfo(_logFilePath);
                            // 10485760 is 10 × 1024 × 1024 bytes; after the delete, the append
                            // below starts a fresh file.
                            if (fileInfo.Length > 10485760)
                            {
                                fileInfo.Delete();
                            }
                        }
                    }
                    catch { }
                    //Using a file stream to create the text writer because we open it in append mode,
                    // to prevent the current log from being overwritten.
                    using (var fs = new FileStream(_logFilePath, FileMode.Append, FileAccess.Write, FileShare.Read))
                    {
                        using (var writer = new StreamWriter(fs))
                        {
                            writer.WriteLine(message);
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Deleting the file resets the log; the next LogMessage call recreates it in append mode.
        /// </summary>
        public void ClearLogFile()
        {
            try
            {
                if (File.Exists(_logFilePath))
                {
                    File.Delete(_logFilePath);
                }
            }
            catch { }
        }

        public string GetLogFilePath()
        {
            return _logFilePath;
        }
    }
}

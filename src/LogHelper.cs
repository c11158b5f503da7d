using System;
using System.IO;
using log4net.Config;

namespace log4net.Control
{
    /// <summary>
    /// Writes to the log configured by log4net.config in the application's base directory.
    /// </summary>
    public static class LogHelper
    {
        private static readonly ILog log;

        static LogHelper()
        {
            XmlConfigurator.Configure(new FileInfo(AppDomain.CurrentDomain.BaseDirectory + "log4net.config"));
            log = LogManager.GetLogger(typeof(LogHelper));
        }

        public static void WriteLog(string message)
        {
            log.Info(message);
        }
    }
}

/*
 * Wraps a log4net logger behind ILogger so callers can write error, warning, info and debug
 * entries. One constructor copies the LogFilePath app setting into a global LogFileName property,
 * then loads XML configuration; the other reuses a given logger.
 */
using log4net;
using log4net.Config;
using System;
using System.Configuration;

namespace BELLEVO.CRM.ConsentForm.Helper
{
    public class Logger : ILogger
    {
        private ILog _logger;

        public Logger(string name)
        {
            //Set the log file name
            log4net.GlobalContext.Properties["LogFileName"] = ConfigurationManager.AppSettings["LogFilePath"];
            _logger = LogManager.GetLogger(name);
            // Configuration is loaded after LogFileName is set, so the property already exists
            // when appenders are built.
            XmlConfigurator.Configure();
        }

        public Logger(log4net.ILog logger)
        {
            if (logger != null)
            { this._logger = logger; }
            else
            {
                // A null logger falls back to the one named CRMLogFileAppender, without loading
                // configuration.
                _logger = LogManager.GetLogger("CRMLogFileAppender");
            }
        }


        public void LogError(String message, Exception ex)
        {
            string logMessage = string.Empty;

            // Only an exact empty string triggers this; a null message is passed through. For
            // example, ("", exception "Timeout") logs "Timeout".
            if (message == "") //If an empty string is passed, use the exception message.
                logMessage = ex != null ? ex.Message : string.Empty;
            else
                logMessage = message;

            _logger.Error(logMessage, ex);
        }

        public void LogInfo(String message)
        {
            _logger.Info(message);
        }

        public void LogDebug(string message, Exception ex)
        {
            string logMessage = string.Empty;

            if (message == "") //If an empty string is passed, use the exception message.
                logMessage = ex != null ? ex.Message : string.Empty;
            else
                logMessage = message;

            _logger.Debug(logMessage, ex);
        }

        public void LogWarning(String message)
        {
            _logger.Warn(message);
        }

        public void LogException(Exception ex)
        {
            // The entry has an empty message, so the exception carries all the detail.
            _logger.Error(string.Empty, ex);
        }

        public void LogDebug(string message)
        {
            _logger.Debug(message);
        }

        public void LogException(string message, Exception ex)
        {
            _logger.Error(message, ex);
        }

        public bool IsDebugMode()
        {
            // This follows the configured level for this logger.
            return _logger.IsDebugEnabled;
        }

    }
}

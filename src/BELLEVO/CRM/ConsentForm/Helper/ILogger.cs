/*
 * Logging contract with one method per level, overloads that also take an Exception, and
 * IsDebugMode, a yes-or-no query the implementer answers.
 */
using System;

namespace BELLEVO.CRM.ConsentForm.Helper
{
    public interface ILogger
    {
        void LogError(String message, Exception ex);
        void LogInfo(String message);
        void LogDebug(string message, Exception ex);
        void LogWarning(String message);
        void LogException(Exception ex);
        void LogDebug(string message);
        void LogException(string message, Exception ex);
        bool IsDebugMode();
    }
}

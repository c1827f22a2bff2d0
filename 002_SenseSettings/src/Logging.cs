/*
 * Thin wrappers over the CETWLogging singleton. Every method fetches CETWLogging.Instance() on
 * each call and does nothing when it returns null, so a missing logger is skipped silently.
 */
using System;
using SenseSettingsPRT;

namespace SenseSettings
{
    public static class Logging
    {
        public static void LogInfo(string info)
        {
            CETWLogging cetwLogging = CETWLogging.Instance();
            if (cetwLogging != null)
            {
                cetwLogging.LogInfo(info);
            }
        }

        /// <summary>
        /// Analytics logging should be utilized when necessary to log analytics related data, such as
        /// status changed of features and any significant changed in settings (Start/Stop GPS)
        /// </summary>
        /// <param name="info">String containing the analytics message</param>
        public static void LogAnalytics(string info)
        {
            // Writes through cetwLogging.LogInfo, the same call that LogInfo uses.
            CETWLogging cetwLogging = CETWLogging.Instance();
            if (cetwLogging != null)
            {
                cetwLogging.LogInfo(info);
            }
        }

        public static void LogWarning(string warning)
        {
            CETWLogging cetwLogging = CETWLogging.Instance();
            if (cetwLogging != null)
            {
                cetwLogging.LogWarning(warning);
            }
        }

        public static void LogError(string error)
        {
            CETWLogging cetwLogging = CETWLogging.Instance();
            if (cetwLogging != null)
            {
                cetwLogging.LogError(error);
            }
        }

        public static void LogError(string error, Exception exception)
        {
            CETWLogging cetwLogging = CETWLogging.Instance();
            if (cetwLogging != null)
            {
                // A null exception leaves the message unchanged. Otherwise the HResult is always
                // appended, and the exception message only if it has visible text. For example,
                // "Load failed" with HResult 5 and message "Denied" becomes "Load failed HResult:5
                // Message:Denied".
                if (exception != null)
                {
                    error += " HResult:" + exception.HResult.ToString();
                    if (!String.IsNullOrWhiteSpace(exception.Message))
                    {
                        error += " Message:" + exception.Message;
                    }
                }

                cetwLogging.LogError(error);
            }
        }
    }
}

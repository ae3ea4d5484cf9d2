/*
 * Appends timestamped entries to a text file next to the running assembly, each tagged with the
 * runtime type name of the passed value, a severity and the calling method's name. The path is
 * resolved once per closed generic type in the static constructor. That constructor also starts a
 * permissions.bat script from the same folder, passing it the path. The three public methods
 * differ only in the severity they hand to writeToFile, and any write error is swallowed.
 */
using System;
using System.IO;
using System.Reflection;

namespace ScriptApplier.Common
{
    public class ScriptApplierLog<T>
    {
        private enum EventType
        {
            Critical,
            Error,
            Info,
        }

        /// <summary>
        /// Shared by every call for the same T, and set once by the static constructor.
        /// </summary>
        private static string pathLog;

        /// <summary>
        /// Runs once for each distinct T, so the batch script is started again for every new type
        /// argument used.
        /// </summary>
        static ScriptApplierLog()
        {
            pathLog = getLogPath();
        }

        public static void loggerCritital(string method, string msg, T value)
        {
            writeToFile(method, EventType.Critical, msg, value);
        }

        public static void loggerError(string method, string msg, T value)
        {
            writeToFile(method, EventType.Error, msg, value);
        }

        public static void loggerInfo(string method, string msg, T value)
        {
            writeToFile(method, EventType.Info, msg, value);
        }

        private static void writeToFile(string method, EventType eventType, string msg, T value)
        {
            try
            {
                using (StreamWriter outputFile = new StreamWriter(pathLog, true))
                {
                    // The timestamp is day/month/year with a 12-hour clock and AM/PM marker,
                    // followed by type name, severity, method and message. A null value throws at
                    // GetType, and the catch drops the entry.
                    outputFile.WriteLine(string.Format("{0} - {1}: {2} - {3} {4}", DateTime.Now.ToString("dd/MM/yyyy hh:mm:ss tt"), value.GetType().Name, eventType.ToString(), method, msg));
                    outputFile.Close();
                }
            }
            catch (Exception)
            {
                //Ignoramos el mensaje por no ser crítico
            }
        }

        private static string getLogPath()
        {
            string rootPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string logPath = Path.Combine(rootPath, "ScriptApplierLog.txt");
            SetFullAccessPermissionsForEveryone(logPath);

            return logPath;
        }

        /// <summary>
        /// Starts permissions.bat from the log's folder with the quoted log path as its argument,
        /// without waiting for it. A missing script or a start failure is ignored.
        /// </summary>
        private static void SetFullAccessPermissionsForEveryone(string filePath)
        {
            try
            {
                System.Diagnostics.Process.Start(Path.Combine(Path.GetDirectoryName(filePath), "permissions.bat"), '"' + filePath + '"');
            }
            catch (Exception)
            {
                //Ignoramos el error por no ser crítico: el log se escribe sin cambiar los permisos
            }
        }
    }
}

/*
 * Appends timestamped, level-tagged lines to a log file in the local data folder, whose name is
 * built from the current time, and serialises writes through one lock. Each public logging method
 * goes through WriteEntry, which first runs a one-time deletion of old matching files and then
 * appends under the same lock. Exception entries carry the whole inner-exception chain.
 */
using System;
using System.IO;
using System.Text;
using StringTables;

namespace App
{
    public static class Logger
    {
        private const int RetentionDays = 30;

        /// <summary>
        /// Set before the sweep runs, so deletion is tried only once per process even if it throws;
        /// it is touched only inside the syncRoot lock.
        /// </summary>
        private static bool cleanupDone;

        private static readonly object syncRoot = new object();

        public static string BuildLogFilePath()
        {
            return Path.Combine(AppPaths.LocalDataFolder, StringTable.it() + DateTime.Now.ToString(StringTable.gp()) + StringTable.iU());
        }

        public static void LogInfo(string message)
        {
            WriteEntry(StringTable.iu(), message);
        }

        public static void LogMessage(string message)
        {
            WriteEntry(StringTable.iV(), message);
        }

        public static void LogException(string message, Exception exception)
        {
            WriteEntry(StringTable.iv(), message + Environment.NewLine + FormatException(exception));
        }

        public static string FormatException(Exception exception)
        {
            StringBuilder builder = new StringBuilder();
            // Walks the InnerException chain outermost first, writing one type-and-message line
            // per level plus its stack trace, with a separator line only between levels; a null
            // exception yields an empty string.
            while (exception != null)
            {
                builder.AppendLine(exception.GetType().FullName + StringTable.v() + exception.Message);
                if (!string.IsNullOrEmpty(exception.StackTrace))
                {
                    builder.AppendLine(exception.StackTrace);
                }
                exception = exception.InnerException;
                if (exception != null)
                {
                    builder.AppendLine(StringTable.iW());
                }
            }
            return builder.ToString().TrimEnd();
        }

        private static void WriteEntry(string level, string message)
        {
            try
            {
                lock (syncRoot)
                {
                    DeleteOldLogs();
                    // The path is rebuilt on every write, so each entry goes to whichever file the
                    // current time selects; exceptions from the sweep or the append are caught and
                    // discarded.
                    File.AppendAllText(BuildLogFilePath(), DateTime.Now.ToString(StringTable.iw()) + StringTable.iX() + level + StringTable.iX() + message + Environment.NewLine, Encoding.UTF8);
                }
            }
            catch
            {
            }
        }

        private static void DeleteOldLogs()
        {
            if (cleanupDone)
            {
                return;
            }
            cleanupDone = true;
            try
            {
                foreach (string file in Directory.GetFiles(AppPaths.LocalDataFolder, StringTable.ix()))
                {
                    // Uses last write time, so a file written within the past 30 days is kept.
                    if (File.GetLastWriteTime(file) < DateTime.Now.AddDays(-RetentionDays))
                    {
                        File.Delete(file);
                    }
                }
            }
            catch
            {
            }
        }
    }
}

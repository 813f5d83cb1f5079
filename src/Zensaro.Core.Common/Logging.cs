using System;
using System.Configuration;
using System.IO;

namespace Zensaro.Core.Common
{
    public enum Category { Info, Exception }

    public enum Severity { Informational, Error }

    /// <summary>
    /// Writes log entries.
    /// </summary>
    public interface ILogger
    {
        void Write(string message, Category category, Severity severity);
    }

    /// <summary>
    /// Appends each entry as a line to the file that the TextLogFile setting names.
    /// </summary>
    public class TextLogger : ILogger
    {
        /// <summary>
        /// Static, so all TextLogger instances in the process share one lock and lines are not
        /// interleaved.
        /// </summary>
        private static readonly object m_lock = new object();
        private readonly string m_logFile = ConfigurationManager.AppSettings["TextLogFile"];

        public void Write(string message, Category category, Severity severity)
        {
            lock (m_lock)
            {
                // The tests look for "category severity message" after the timestamp, so this
                // order matters.
                File.AppendAllText(m_logFile, string.Format("{0:o} {1} {2} {3}{4}",
                    DateTime.Now, category, severity, message, Environment.NewLine));
            }
        }
    }
}

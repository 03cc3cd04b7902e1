/*
 * Carries driver log lines and raw device bytes to event subscribers; each log line stamps the
 * local time when it is built and formats itself for display.
 */
using System;

namespace TELNOVO.PaymentTransactionEngine
{
    /// <summary>A log line from a driver.</summary>
    public class EventLogArgs : EventArgs
    {
        /// <summary>Grades of log lines; the driver's versions name them their own way.</summary>
        public enum Level
        {
            Critical, ERROR, Warning, High, INFORMATIONAL, INFO = INFORMATIONAL, Info = INFORMATIONAL, Information = INFORMATIONAL,
            /// <summary>
            /// Members after an alias continue from the aliased value: Normal follows INFORMATIONAL
            /// (4), so Normal is 5 and Method is 6.
            /// </summary>
            Normal, Method, Low, Detail, DEBUG, Debug = DEBUG, Verbose, Trace, Test
        }

        public Level LogLevel { get; private set; }
        public string Text { get; private set; }
        public bool IsError { get; private set; }
        public DateTime Time { get; private set; }

        public EventLogArgs(Level level, string text, bool isError)
        {
            LogLevel = level;
            Text = text;
            IsError = isError;
            Time = DateTime.Now;
        }

        public override string ToString()
        {
            // Gives e.g. "09:05:01.250 Warning (error): text"; a level with aliases prints
            // whichever of its names the runtime picks.
            return string.Format("{0:HH:mm:ss.fff} {1}{2}: {3}", Time, LogLevel, IsError ? " (error)" : "", Text);
        }
    }

    /// <summary>Bytes sent to or received from a device, for tracing.</summary>
    public class TraceEventArgs : EventArgs
    {
        public bool Sent { get; private set; }
        public byte[] Data { get; private set; }
        public string Label { get; private set; }

        public TraceEventArgs(bool sent, byte[] data, string label)
        {
            Sent = sent;
            Data = data;
            Label = label;
        }
    }
}

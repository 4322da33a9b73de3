namespace AdGroupMembersWebPart.Classes.Logging
{
    using System;
    using System.Diagnostics;

    /// <summary>
    /// Writes the web part's exceptions to the trace log and the event log. It is called from catch
    /// blocks, so a failure of the logging itself is swallowed.
    /// </summary>
    public static class Logger
    {
        private const string EventSource = "AdGroupMembersWebPart";

        public static void ToLog(Exception ex)
        {
            try
            {
                Trace.TraceError("{0}: {1}{2}{3}", ex.GetType().FullName, ex.Message, Environment.NewLine, ex.StackTrace);
            }
            catch
            {
            }
        }

        public static void ToLogEvent(Exception ex, string entryType)
        {
            try
            {
                if (!EventLog.SourceExists(EventSource))
                {
                    EventLog.CreateEventSource(EventSource, "Application");
                }
                EventLog.WriteEntry(EventSource, ex.GetType().FullName + ": " + ex.Message + Environment.NewLine + ex.StackTrace,
                    (EventLogEntryType)Enum.Parse(typeof(EventLogEntryType), entryType));
            }
            catch
            {
            }
        }
    }
}

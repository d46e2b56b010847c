// Stand-in for the host agent's framework (dradaria.agent.framework.util): only the members that
// the module calls. The real types, and the message catalogue, ship with the agent.
namespace dradaria.agent.framework.util
{
    using System;
    using System.Globalization;
    using log4net;

    public class AgentLog
    {
        private readonly ILog log;

        public AgentLog(ILog log)
        {
            this.log = log;
        }

        public bool IsDebugEnabled { get { return log.IsDebugEnabled; } }
        public bool IsErrorEnabled { get { return log.IsErrorEnabled; } }

        public void Debug(Object message) { log.Debug(message); }
        public void DebugFormat(String format, params Object[] args) { log.DebugFormat(format, args); }
        public void Error(Object message) { log.Error(message); }
    }

    public static class Utility
    {
        public static String FormatTimeString(DateTime time)
        {
            return time.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        public static String GetCurrentTimeString()
        {
            return FormatTimeString(DateTime.Now);
        }
    }

    /// <summary>
    /// The message catalogue is the host's, so no message texts are written here: the id comes back,
    /// joined with the separator and argument where they are given.
    /// </summary>
    public static class NLocalMsg
    {
        public static String Get_Exception_String(String id)
        {
            return id;
        }

        public static String Get_Exception_String(String id, String separator, String argument)
        {
            return id + separator + argument;
        }

        /// <summary>The number picks a form of the host's message; the stand-in has only the id.</summary>
        public static String Get_Exception_String(String id, int form)
        {
            return id;
        }
    }
}

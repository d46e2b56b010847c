// Stand-in for the host agent's framework (dradaria.agent.framework): only the members that the
// module, the example and the tests call. The real types ship with the agent, not with this repo.
namespace dradaria.agent.framework
{
    using System;
    using System.Collections;
    using dradaria.agent.framework.serverproxy;
    using dradaria.agent.framework.util;
    using log4net;

    public abstract class NBaseModule
    {
        protected static readonly AgentLog Logger = new AgentLog(LogManager.GetLogger(typeof(NBaseModule)));

        protected String moduleName;

        public abstract DTOResponse Execute(DTORequest taskParameter);
    }

    public class DTORequest
    {
        private readonly Hashtable taskParameter;

        public DTORequest(Hashtable taskParameter)
        {
            this.taskParameter = taskParameter;
        }

        /// <summary>
        /// The caller's own table, not a copy: the append scan writes its new position into it.
        /// </summary>
        public Hashtable getTaskParameter()
        {
            return taskParameter;
        }
    }

    public class DTOResponse
    {
        public String TaskId { get; private set; }
        public String Timestamp { get; private set; }
        public String Message { get; private set; }
        public T_Data[] Data { get; private set; }

        public DTOResponse(String taskId, String timestamp, String message)
        {
            TaskId = taskId;
            Timestamp = timestamp;
            Message = message;
        }

        public DTOResponse(T_Data[] data)
        {
            Data = data;
        }
    }

    public static class Keys
    {
        public const String TASK_ID = "TASK_ID";
        public const String FILE_SPEC = "FILE_SPEC";
        public const String GENERIC_LOG_PREFIX = "GENERIC_LOG_PREFIX";
        public const String GENERIC_LOG_CHECK_SIGNATURE_ONLY = "GENERIC_LOG_CHECK_SIGNATURE_ONLY";
        public const String REG1 = "REG1";
        public const String REG2 = "REG2";
        public const String REG3 = "REG3";
        public const String REG4 = "REG4";
        public const String REG5 = "REG5";
        public const String REG6 = "REG6";
        public const String LOG_SIGNATURE = "LOG_SIGNATURE";
        public const String LAST_LINE_PROCESSED = "LAST_LINE_PROCESSED";
    }
}

namespace dradaria.agent.framework.exception
{
    using System;

    public class MissingParameterException : Exception
    {
        public MissingParameterException(String message) : base(message) { }
    }

    public class InvalidParameterException : Exception
    {
        public InvalidParameterException(String message) : base(message) { }
    }
}

namespace dradaria.agent.framework.serverproxy
{
    using System;

    public class T_Cooked
    {
        public String ScanDetail;
        public String CookedData;
    }

    public class T_Data
    {
        public int TaskID;
        public String LocalScanTime;
        public T_Cooked[] Cooked;
    }
}

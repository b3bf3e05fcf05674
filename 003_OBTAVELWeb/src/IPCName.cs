namespace OBTAVEL.Web
{
    /// <summary>
    /// Names in the messages to the engine service: the service's IPC name and the status of a
    /// response that succeeded.
    /// </summary>
    public static class IPCName
    {
        public const string PSVEngine = "PSVEngine";
        public const string OK = "OK";
    }

    /// <summary>
    /// The engine's commands that the job-log pages send (DevJobLogs sends the same by their text).
    /// </summary>
    public static class EngineCommand
    {
        public const string IPC_CMD_START_JALOG_COLLECT = "StartJALogCollection";
        public const string IPC_CMD_CHECK_JALOG_COLLECT_STATUS = "CheckJALogCollectStatus";
    }
}

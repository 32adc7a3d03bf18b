namespace RalviDex.AutoUpdateClient
{
    /// <summary>
    /// Log sources by development state; MessageBox writes its debug entries under Debug.
    /// </summary>
    public static class LogEntryDevelopmentStates
    {
        public const string Debug = "Debug";
    }
}

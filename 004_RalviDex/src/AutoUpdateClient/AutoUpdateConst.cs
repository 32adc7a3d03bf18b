namespace Magellan.Client
{
    /// <summary>
    /// Constants of the auto update client.
    /// </summary>
    public static class AutoUpdateConst
    {
        /// <summary>
        /// Default name of a saved error report; {0} is the time stamp (yyyyMMddHHmmss).
        /// </summary>
        public const string ERROR_FILE_NAME_FORMAT = "UpdateError_{0}.txt";
    }
}

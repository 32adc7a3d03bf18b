namespace MelbeTor
{
    /// <summary>
    /// ServName is the service whose state the pipe's CHECK_SERVICE_STATUS reports: the WebClient
    /// service, which the desktop app waits for before it maps the cloud libraries.
    /// </summary>
    public static class Global
    {
        public static string ServName = "WebClient";
    }
}

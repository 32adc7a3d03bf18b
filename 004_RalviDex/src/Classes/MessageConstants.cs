namespace RalviDexHelpers
{
    /// <summary>
    /// Log texts and log sources shared by the drive mapping.
    /// </summary>
    public static class MessageConstants
    {
        public const string LIC_RUNNING_COMMAND = "Running command: ";
        public const string COMMON_ERROR = "DriveMapper";
    }
}

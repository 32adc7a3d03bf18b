namespace AutoUpdateUi
{
    /// <summary>
    /// The log source of the update context menu.
    /// </summary>
    internal static class LocalClassNameHelper
    {
        public const string CLASS_NAME = "UpdateContextMenu";
    }
}

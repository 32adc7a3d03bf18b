/*
 * Holds one OneDrive sync root that RegistryWorker reads from the registry, with UrlNamespace
 * stored lowercased.
 */
namespace DorriLor.Core.Library.Classes
{
    public class OneDriveSyncedOnPC
    {
        public string MountPoint { get; set; }
        public string UrlNamespace { get; set; }
        public string Identifier { get; set; }
    }
}

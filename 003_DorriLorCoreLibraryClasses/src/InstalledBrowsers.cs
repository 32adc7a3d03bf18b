/*
 * Holds one detected browser's name and path, as listed in CoreGlobalVari.InstalledBrowers.
 */
namespace DorriLor.Core.Library.Classes
{
    public class InstalledBrowsers
    {
        public string Name { get; set; }
        public string Path { get; set; }
    }
}

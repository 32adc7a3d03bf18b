/*
 * Describes one mapped share. RegistryWorker saves it as JSON under a value named Share plus
 * ShareID, so ShareID is its key.
 */
namespace DorriLor.Core.Library.Classes
{
    public class ShareMapped
    {
        public string Name { get; set; }
        public string Letter { get; set; }
        public string Path { get; set; }
        public int ShareID { get; set; }
        public string Domain{ get; set; }

        public bool redirectDocuments { get; set; }
        public bool isSubst { get; set; }
        public string SubstPath { get; set; }
    }
}

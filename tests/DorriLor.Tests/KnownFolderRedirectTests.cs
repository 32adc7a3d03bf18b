using System.IO;
using System.Linq;
using DorriLor.Core.Library.Classes;
using Microsoft.Win32;
using Oxalis.Windows.Shell;
using Xunit;

namespace DorriLor.Tests
{
    public class KnownFolderRedirectTests
    {
        private static readonly string[] s_names = { "Personal", "My Pictures", "Desktop", "My Music", "Favorites", "Downloads", "Links", "My Video" };

        private static string PathOf(string name)
        {
            return new KnownFolderManager().GetFolderByName(name).Path;
        }

        public KnownFolderRedirectTests()
        {
            TestRegistry.DeleteKey(Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Explorer\User Shell Folders");
            CoreGlobalVari.MyKnownFolderOriginals.Clear();
            KnownFolderRedirect.GetOriginalPaths();
        }

        [Fact]
        public void RedirectKnownFolders_MovesAllEightUnderTheRootAndResetRedirectsRestoresThem()
        {
            string[] originals = s_names.Select(PathOf).ToArray();
            string root = Path.Combine(Path.GetTempPath(), "dorrilor-redirect");

            KnownFolderRedirect.RedirectKnownFolders(root);

            Assert.Equal(root + @"\Documents", PathOf("Personal"));
            Assert.Equal(root + @"\Documents\Videos", PathOf("My Video"));
            Assert.True(Directory.Exists(Path.Combine(root, "Documents", "Downloads")));

            KnownFolderRedirect.ResetRedirects();

            Assert.Equal(originals, s_names.Select(PathOf).ToArray());
        }

        [Fact]
        public void ResetRedirects_StopsAtTheFirstFolderWithoutAnOriginal()
        {
            string original = PathOf("Personal");
            KnownFolderRedirect.RedirectKnownFolders(Path.Combine(Path.GetTempPath(), "dorrilor-partial"));
            CoreGlobalVari.MyKnownFolderOriginals.RemoveAll(f => f.KnownName == "Desktop");

            KnownFolderRedirect.ResetRedirects();

            Assert.Equal(original, PathOf("Personal"));
            Assert.EndsWith(@"\Documents\Desktop", PathOf("Desktop"));
            Assert.EndsWith(@"\Documents\Videos", PathOf("My Video"));
        }
    }
}

using System;
using System.Diagnostics;
using System.IO;
using RalviDex.Classes;
using Xunit;

namespace DorriLor.Tests
{
    /// <summary>
    /// RalviDex's drive mapping as the app joins it: the scripts the runspace stand-in writes to the
    /// trace. (MainWorkerClass and ApplicationGlobalVari hold WPF types, which Mono cannot load.)
    /// </summary>
    public class RalviDexDriveTests
    {
        private static string RunspaceScript(Func<bool> run)
        {
            StringWriter seen = new StringWriter();
            TextWriterTraceListener listener = new TextWriterTraceListener(seen);
            Trace.Listeners.Add(listener);
            try
            {
                Assert.True(run());
                listener.Flush();
                return seen.ToString();
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }
        }

        [Fact]
        public void MapAndDisconnect_UseTheSameUncPathForALibraryWithASpace()
        {
            const string library = "https://customer.sharepoint.com/sites/docs/Shared%20Documents/";
            const string unc = @"'https:\\customer.sharepoint.com@SSL\\sites\docs\Shared Documents'";

            Assert.Contains("$UncPath = " + unc, RunspaceScript(() => DriveMapper.MapDrivePowerShell("z", library, "Docs")));
            Assert.Contains("$val2 = " + unc, RunspaceScript(() => DriveMapper.DisconnectMapDrivePowerShell("z", library)));
        }
    }
}

// Stand-in for System.Management.Automation, the Windows PowerShell 5 runspace API, which no registry here
// serves. A host program is not rebuilt: this is a plain stand-in with only the members DriveMapper calls.
// A runspace runs nothing; Invoke writes the script it is handed to the trace (category "RunspaceInvoke")
// and gives back no objects.
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Management.Automation.Runspaces;

namespace System.Management.Automation
{
    public class PSObject
    {
    }

    public class RunspaceInvoke
    {
        private readonly Runspace m_runspace;

        public RunspaceInvoke(Runspace runspace)
        {
            m_runspace = runspace ?? throw new ArgumentNullException(nameof(runspace));
        }

        public Collection<PSObject> Invoke(string script)
        {
            if (!m_runspace.IsOpen)
            {
                throw new InvalidOperationException("The runspace is not open.");
            }
            Trace.WriteLine(script, "RunspaceInvoke");
            return new Collection<PSObject>();
        }
    }
}

namespace System.Management.Automation.Runspaces
{
    public class RunspaceConfiguration
    {
        public static RunspaceConfiguration Create()
        {
            return new RunspaceConfiguration();
        }
    }

    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace(RunspaceConfiguration runspaceConfiguration)
        {
            if (runspaceConfiguration == null)
            {
                throw new ArgumentNullException(nameof(runspaceConfiguration));
            }
            return new Runspace();
        }
    }

    public class Runspace : IDisposable
    {
        internal Runspace()
        {
        }

        internal bool IsOpen { get; private set; }

        public void Open()
        {
            IsOpen = true;
        }

        public void Dispose()
        {
            IsOpen = false;
        }
    }
}

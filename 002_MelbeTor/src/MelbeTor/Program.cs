using System.ServiceProcess;

namespace MelbeTor
{
    /// <summary>
    /// Entry point: hands the service to the service control manager (here, to mono-service).
    /// </summary>
    static class Program
    {
        static void Main()
        {
            ServiceBase.Run(new MelbeTor());
        }
    }
}

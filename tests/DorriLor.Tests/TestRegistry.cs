using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DorriLor.Tests
{
    /// <summary>
    /// Registry and process helpers. The test process's own registry lies where tests/run.sh points
    /// Mono (MONO_REGISTRY_PATH and HOME in a temporary folder); each example run as a child gets a
    /// fresh registry of its own, seeded through Mono's registry files.
    /// </summary>
    internal static class TestRegistry
    {
        public const string ClientKey = @"SOFTWARE\ZENMEZO\DorriLor Client";

        public static void DeleteKey(RegistryKey hive, string path)
        {
            hive.DeleteSubKeyTree(path, false);
        }

        public static void SetValues(RegistryKey hive, string path, params object[] nameValuePairs)
        {
            using (RegistryKey key = hive.CreateSubKey(path))
            {
                for (int i = 0; i < nameValuePairs.Length; i += 2)
                {
                    key.SetValue((string)nameValuePairs[i], nameValuePairs[i + 1]);
                }
            }
        }

        public static object GetValue(RegistryKey hive, string path, string name)
        {
            using (RegistryKey key = hive.OpenSubKey(path))
            {
                return key?.GetValue(name);
            }
        }
    }

    /// <summary>
    /// A registry of its own for an example run as a child process.
    /// </summary>
    internal class ChildRegistry
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "dorrilor-child-" + Guid.NewGuid().ToString("N"));

        public string MachineFolder => Path.Combine(Folder, "machine");

        public string Home => Path.Combine(Folder, "home");

        /// <summary>
        /// Seeds string and int values into a key, as Mono keeps them on disk: one folder per key,
        /// lower case, and its values in values.xml.
        /// </summary>
        public void Seed(bool machine, string path, params object[] nameValuePairs)
        {
            string hive = machine ? Path.Combine(MachineFolder, "LocalMachine") : Path.Combine(Home, ".mono", "registry", "CurrentUser");
            string folder = Path.Combine(new[] { hive }.Concat(path.ToLowerInvariant().Split('\\')).ToArray());
            Directory.CreateDirectory(folder);
            XElement values = new XElement("values");
            for (int i = 0; i < nameValuePairs.Length; i += 2)
            {
                values.Add(new XElement("value", new XAttribute("name", nameValuePairs[i]), new XAttribute("type", nameValuePairs[i + 1] is int ? "int" : "string"), nameValuePairs[i + 1]));
            }
            values.Save(Path.Combine(folder, "values.xml"));
        }

        /// <summary>
        /// A program started with this registry, HOME and temporary folder, and MONO_IOMAP=all.
        /// </summary>
        public ProcessStartInfo StartInfo(string program, string arguments)
        {
            ProcessStartInfo start = new ProcessStartInfo(program, arguments) { UseShellExecute = false };
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = MachineFolder;
            start.EnvironmentVariables["HOME"] = Home;
            start.EnvironmentVariables["TMPDIR"] = Directory.CreateDirectory(Path.Combine(Folder, "tmp")).FullName;
            return start;
        }

        /// <summary>
        /// Runs an example beside the tests with this registry, and returns what it printed.
        /// </summary>
        public string Run(string exe, params string[] args)
        {
            ProcessStartInfo start = StartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe) + " " + string.Join(" ", args.Select(a => "\"" + a.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"")));
            start.RedirectStandardOutput = true;
            using (Process process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(60000), exe + " did not exit");
                Assert.True(process.ExitCode == 0, exe + " exited with " + process.ExitCode + ": " + output);
                return output;
            }
        }
    }
}

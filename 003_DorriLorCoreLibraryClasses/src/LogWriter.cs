/*
 * Appends timestamped entries to a text log named after the entry assembly. The log goes in a Logs
 * folder beside the executable, or beside its parent folder when the executable sits in a folder
 * named app. The static helpers build a fresh LogWriter per message and swallow every exception.
 * The debug path writes only while CoreGlobalVari.IsDebug is true. A log file over about 1 MB is
 * deleted before the next append, and a failed write is reported to the Windows Application event
 * log instead.
 */
using System;
using System.IO;
using System.Reflection;
using System.Diagnostics;

namespace DorriLor.Core.Library.Classes
{
    public class LogWriter
    {
        /// <summary>
        /// Set once in the constructor to the entry assembly's name; the log file is this name plus
        /// ".txt".
        /// </summary>
        private string m_logfilename = string.Empty;
        public LogWriter()
        {
            // With no entry assembly this line throws; the static helpers catch it, so the message
            // is lost.
            m_logfilename = Assembly.GetEntryAssembly().GetName().Name;
        }

        /// <summary>
        /// Joins source and message, e.g. src "KnownFolderRedirect" and mess "Error: x" give
        /// "KnownFolderRedirect : Error: x". Any exception, including one from the event-log
        /// fallback, is swallowed.
        /// </summary>
        public static void writemessageToLog(string mess, string src)
        {
            try
            {
                LogWriter log = new LogWriter();
                log.LogWrite(src + " : " + mess);
            }
            catch { }
        }

        /// <summary>
        /// Same formatting as writemessageToLog but goes through LogDebugCheckWrite, so nothing is
        /// written unless CoreGlobalVari.IsDebug is set.
        /// </summary>
        public static void writeDebugMessageToLog(string mess, string src)
        {
            try
            {
                LogWriter log = new LogWriter();
                log.LogDebugCheckWrite(src + " : " + mess);
            }
            catch { }
        }

        public void LogWrite(string logMessage)
        {

            try
            {
                string path = "";
                path = System.IO.Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
                // Example: "C:\Prog\App" ends in "\app" after lowering, so logs go to
                // "C:\Prog\Logs\"; "C:\Prog\bin" gives "C:\Prog\bin\Logs\".
                if (path.ToLower().EndsWith("\\app"))
                {
                    path = System.IO.Directory.GetParent(path).FullName + "\\Logs\\";
                }
                else
                {
                    path = path + "\\Logs\\";
                }

                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }


                //deleting files over 1 mb
                if (File.Exists(path + m_logfilename + ".txt"))
                {
                    FileInfo fi = new FileInfo(path + m_logfilename + ".txt");
                    long fileSize = fi.Length;
                    // Integer division: 1,049,599 bytes gives 1024 KB and is kept, while 1,049,600
                    // bytes gives 1025 KB and the whole file is deleted, not trimmed.
                    long fileSizeKb = fileSize / 1024;

                    if (fileSizeKb > 1024)
                    {
                        File.Delete(path + m_logfilename + ".txt");
                    }
                }

                // AppendText creates the file when it is missing, including right after the
                // deletion above.
                using (StreamWriter w = File.AppendText(path + m_logfilename + ".txt"))
                {
                    Log(logMessage, w);

                }
            }
            catch (Exception ex)
            {
                // Fallback when file logging fails. The event source is registered on first use,
                // then the error is written twice: once with default settings and once as
                // Information with event ID 100. Exceptions here leave the method.
                string sSource = "DorriLor Application";
                string sLog = "Application";
                string sEvent = "Error writing to log: " + ex.Message;

                if (!EventLog.SourceExists(sSource))
                {
                    EventLog.CreateEventSource(sSource, sLog);
                }
                EventLog.WriteEntry(sSource, sEvent);
                EventLog.WriteEntry(sSource, sEvent, EventLogEntryType.Information, 100);
            }

        }

        /// <summary>
        /// Same steps as LogWrite, gated by CoreGlobalVari.IsDebug. Unlike LogWrite, it does not
        /// create the Logs folder, so if the folder does not exist yet, the append fails and the
        /// error goes to the event log.
        /// </summary>
        public void LogDebugCheckWrite(string logMessage)
        {
            if (CoreGlobalVari.IsDebug)
            {
                try
                {
                    string path = "";
                    path = System.IO.Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
                    if (path.ToLower().EndsWith("\\app"))
                    {
                        path = System.IO.Directory.GetParent(path).FullName + "\\Logs\\";
                    }
                    else
                    {
                        path = path + "\\Logs\\";
                    }

                    //deleting files over 1 mb
                    if (File.Exists(path + m_logfilename + ".txt"))
                    {
                        FileInfo fi = new FileInfo(path + m_logfilename + ".txt");
                        long fileSize = fi.Length;
                        long fileSizeKb = fileSize / 1024;

                        if (fileSizeKb > 1024)
                        {
                            File.Delete(path + m_logfilename + ".txt");
                        }
                    }

                    using (StreamWriter w = File.AppendText(path + m_logfilename + ".txt"))
                    {
                        Log(logMessage, w);
                    }
                }
                catch (Exception ex)
                {
                    string sSource = "DorriLor Application";
                    string sLog = "Application";
                    string sEvent = "Error writing to log: " + ex.Message;

                    if (!EventLog.SourceExists(sSource))
                    {
                        EventLog.CreateEventSource(sSource, sLog);
                    }
                    EventLog.WriteEntry(sSource, sEvent);
                    EventLog.WriteEntry(sSource, sEvent, EventLogEntryType.Information, 100);
                }
            }
        }


        /// <summary>
        /// Writes one entry: a line break, then "Log Entry : " with the long time and long date, a
        /// "  :" line, the message prefixed by "  :", and a dashed separator. Write errors are
        /// swallowed so the caller's using block still disposes the writer.
        /// </summary>
        public void Log(string logMessage, TextWriter txtWriter)
        {
            try
            {
                txtWriter.Write("\r\nLog Entry : ");
                txtWriter.WriteLine("{0} {1}", DateTime.Now.ToLongTimeString(),
                    DateTime.Now.ToLongDateString());
                txtWriter.WriteLine("  :");
                txtWriter.WriteLine("  :{0}", logMessage);
                txtWriter.WriteLine("-------------------------------");
                
            }
            catch (Exception)
            {
            }
        }
    }
}

/*
 * Sends one-line text commands to the local service. SendRegSettings passes registration details
 * as JSON and reads nothing back. CheckWebClintStarted, SendApplicationStartedPleaseWatchMe and
 * SendApplicationExitedbyUser write a command and return the single line the service answers.
 * Every method catches all exceptions and logs them, so callers never see a failure, and the
 * string methods then return "". Connect waits at most 3 seconds for the server, then throws
 * TimeoutException into the same catch.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Web.Script.Serialization;
using DorriLor.Core.Library.Classes;

namespace RalviDex.Classes
{
    /// <summary>
    /// Talks to the local background service over the named pipe "FixTimePipe" on this machine (".").
    /// Each call opens a new connection for a single message.
    /// </summary>
    public static class PipeClient
    {
        /// <summary>
        /// The service's reply, if any, is not read, so a failed connect or write shows only in the
        /// log.
        /// </summary>
        public static void SendRegSettings(string _address, string _sageid, string _name, string _isPremium)
        {
            try
            {
                LogWriter.writeDebugMessageToLog("Conncect to tcp started", "SendRegSettings");
                var registrationSettings = new RegistrationSettings
                {
                    address = _address,
                    sageID = _sageid,
                    custName = _name,
                    isPremium = _isPremium
                };
                var js = new JavaScriptSerializer();
                // The service strips the "GET_APP_ADRESS" prefix from this line. The rest is the
                // settings object as JSON.
                string requestMessage = "GET_APP_ADRESS" + js.Serialize(registrationSettings);
                using (var pipeClient = new NamedPipeClientStream(".", "FixTimePipe", PipeDirection.InOut))
                {
                    pipeClient.Connect(3000);
                    if (pipeClient.IsConnected)
                    {
                        // The writer is flushed, not disposed; the using block closes the pipe.
                        StreamWriter sw = new StreamWriter(pipeClient);
                        sw.WriteLine(requestMessage);
                        sw.Flush();
                    }
                    pipeClient.Close();
                }
            }
            catch (Exception e)
            {
                LogWriter.writemessageToLog("Write to WebClinet Error: " + e.Message, "SendRegSettings");
            }
        }

        public static string CheckWebClintStarted()
        {
            string endMessage = "";
            try
            {
                // The line CHECK_SERVICE_STATUS goes out, and the single line the service writes
                // back is returned unchanged.
                string requestMessage = "CHECK_SERVICE_STATUS";
                using (var pipeClient = new NamedPipeClientStream(".", "FixTimePipe", PipeDirection.InOut))
                {
                    pipeClient.Connect(3000);
                    if (pipeClient.IsConnected)
                    {
                        StreamWriter sw = new StreamWriter(pipeClient);
                        StreamReader sr = new StreamReader(pipeClient);
                        sw.WriteLine(requestMessage);
                        sw.Flush();
                        // WaitForPipeDrain blocks until the service has read everything written,
                        // so the reply is read only after the request has arrived.
                        pipeClient.WaitForPipeDrain();
                        // ReadLine returns null if the service closes the pipe without sending a
                        // line, so a caller can get null as well as "" or a reply.
                        endMessage = sr.ReadLine();
                        // Closing the reader also closes the pipe stream under it. The later Close
                        // and the using block's Dispose then have nothing left to do.
                        sr.Close();
                    }
                    pipeClient.Close();
                }
                return endMessage;
            }
            catch (Exception e)
            {
                LogWriter.writemessageToLog("Write2 to WebClinet Error: " + e.Message, "SendRegSettings");
                return endMessage;
            }
        }

        public static string SendApplicationExitedbyUser()
        {
            string endMessage = "";
            try
            {
                //Id sammeln//
                Process currentProcess = Process.GetCurrentProcess();
                // The command and the Windows session id are joined with "^". For example, a
                // process in session 2 sends STOP_BRUGER_SESS^2, which tells the service which
                // user session the exit belongs to.
                string requestMessage = "STOP_BRUGER_SESS^" + currentProcess.SessionId.ToString();
                using (var pipeClient = new NamedPipeClientStream(".", "FixTimePipe", PipeDirection.InOut))
                {
                    pipeClient.Connect(3000);
                    if (pipeClient.IsConnected)
                    {
                        StreamWriter sw = new StreamWriter(pipeClient);
                        StreamReader sr = new StreamReader(pipeClient);
                        sw.WriteLine(requestMessage);
                        sw.Flush();
                        pipeClient.WaitForPipeDrain();
                        endMessage = sr.ReadLine();
                        sr.Close();
                    }
                    pipeClient.Close();
                }
                return endMessage;
            }
            catch (Exception e)
            {
                LogWriter.writemessageToLog("Write to WebClinet Error: " + e.Message, "SendRegSettings");
                return endMessage;
            }
        }

        public static string SendApplicationStartedPleaseWatchMe()
        {
            string endMessage = "";
            try
            {
                //Id sammeln//
                Process currentProcess = Process.GetCurrentProcess();
                // Same format as the stop message, e.g. START_BRUGER_SESS^2 for a process in
                // session 2.
                string requestMessage = "START_BRUGER_SESS^" + currentProcess.SessionId.ToString();
                using (var pipeClient = new NamedPipeClientStream(".", "FixTimePipe", PipeDirection.InOut))
                {
                    pipeClient.Connect(3000);
                    if (pipeClient.IsConnected)
                    {
                        StreamWriter sw = new StreamWriter(pipeClient);
                        StreamReader sr = new StreamReader(pipeClient);
                        sw.WriteLine(requestMessage);
                        sw.Flush();
                        pipeClient.WaitForPipeDrain();
                        endMessage = sr.ReadLine();
                        sr.Close();
                    }
                    pipeClient.Close();
                }
                return endMessage;
            }
            catch (Exception e)
            {
                LogWriter.writemessageToLog("Write to WebClinet Error: " + e.Message, "SendRegSettings");
                return endMessage;
            }
        }

        /// <summary>
        /// The property names become the JSON keys (sageID, address, custName, isPremium), so
        /// renaming one changes what the service receives. isPremium is a string, so it is sent as
        /// a JSON string, not a boolean.
        /// </summary>
        private class RegistrationSettings
        {
            public string sageID { get; set; }
            public string address { get; set; }
            public string custName { get; set; }
            public string isPremium { get; set; }
        }
    }
}

/*
 * Runs a local named pipe server that takes one-line text commands and acts on them for the
 * hosting service. StartListeningPipes opens a pipe instance and begins an asynchronous wait. The
 * callback completes the connection, starts the next listening instance at once, then reads a
 * single line and branches on its prefix. Commands report whether a service is running, hand JSON
 * fields to RegistryWorker, or stop or start the Worker for a session in service.workerlist.
 * Session commands go ahead only when the caller's Windows session matches the requested one.
 */
using DorriLor.Core.Library.Classes;
using System;
using System.Linq;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Web.Script.Serialization;

namespace MelbeTor.Classes
{
    public class PipeClass
    {

        /// <summary>
        /// Hosting service whose workerlist the session commands read and change.
        /// </summary>
        MelbeTor service;
        JavaScriptSerializer serializer = new JavaScriptSerializer();

        /// <summary>
        /// Target shape for the GET_APP_ADRESS payload; the serializer fills the public properties
        /// by name, and isPremium stays text until it is converted when used.
        /// </summary>
        class jsonData
        {
            string _sageID;
            string _address;
            string _custName;
            string _isPremium;



            public string sageID
            {
                get { return _sageID; }
                set { _sageID = value; }
            }

            public string address
            {
                get { return _address; }
                set { _address = value; }
            }

            public string custName
            {
                get { return _custName; }
                set { _custName = value; }
            }

            public string isPremium
            {
                get { return _isPremium; }
                set { _isPremium = value; }
            }
        }

        public PipeClass(MelbeTor MySer)
        {
            service = MySer;
        }

        /// <summary>
        /// Each call creates one new server instance; the pipe name allows up to 50 instances at
        /// once, each serving one client.
        /// </summary>
        public void StartListeningPipes()
        {
            // Built-in users get read/write so processes in ordinary desktop sessions can send
            // commands, while administrators and LocalSystem get full control.
            PipeSecurity ps = new PipeSecurity();
            ps.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                PipeAccessRights.ReadWrite, System.Security.AccessControl.AccessControlType.Allow));
            ps.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
            ps.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));

            // The Asynchronous option is what lets BeginWaitForConnection be used; message mode
            // uses 512-byte in and out buffers.
            NamedPipeServerStream pipeServer =
                new NamedPipeServerStream("FixTimePipe", PipeDirection.InOut, 50,
                        PipeTransmissionMode.Message, PipeOptions.Asynchronous, 512, 512, ps
                        );


            try
            {
                pipeServer.BeginWaitForConnection(new AsyncCallback(BeginWaitForConnectionFun), pipeServer);
            }
            catch (Exception ex)
            {
                LogWriter.writemessageToLog("Fejl i pipeserver" + ex.Message, "PIPE");
                // If the wait cannot be started, the error is logged and a fresh instance is
                // tried.
                StartListeningPipes();
            }

        }

        /// <summary>
        /// Handles exactly one client per pipe instance, and disposing the instance at the end of
        /// the using block closes the connection.
        /// </summary>
        private void BeginWaitForConnectionFun(IAsyncResult result)
        {
            string temp;

            using (NamedPipeServerStream pipeServer = (NamedPipeServerStream)result.AsyncState)
            {
                try
                {

                    pipeServer.EndWaitForConnection(result);
                }
                catch (Exception ex)
                {
                    // A failed connection still starts a new listener before this instance is
                    // given up.
                    LogWriter.writemessageToLog("Fejl i pipeserver Result" + ex.Message, "PIPE");
                    StartListeningPipes();
                    return;
                }
                // The next listener starts before the command runs, so a slow request does not
                // stop other clients from connecting.
                StartListeningPipes();

                try
                {
                    pipeServer.WaitForPipeDrain();

                    StreamReader reader = new StreamReader(pipeServer);
                    StreamWriter writer = new StreamWriter(pipeServer);

                    // A null line means the client closed without sending anything, so nothing
                    // further happens.
                    temp = reader.ReadLine();

                    LogWriter.writeDebugMessageToLog("Modtaget fra pipe " + temp, "PIPE");

                    if (temp == null)
                        return;

                    if (temp.StartsWith("CHECK_SERVICE_STATUS"))
                    {
                        string ServiceName = Global.ServName;
                        LogWriter.writeDebugMessageToLog("Checker status på service: " + Global.ServName, "PIPE");
                        string returnStatus = "NOT_RUNNING";
                        // An unknown service name makes ServiceController throw; the outer catch
                        // logs it and the client gets no reply.
                        using (System.ServiceProcess.ServiceController sc = new System.ServiceProcess.ServiceController(ServiceName))
                        {
                            if (sc.Status == System.ServiceProcess.ServiceControllerStatus.Running)
                                returnStatus = "RUNNING";
                        }

                        // The status command is the only branch that answers; waiting for drain
                        // lets the client read the reply before the streams close.
                        writer.WriteLine(returnStatus);
                        writer.Flush();
                        pipeServer.WaitForPipeDrain();
                        writer.Close();
                        reader.Close();
                    }
                    else if (temp.StartsWith("GET_APP_ADRESS"))
                    {
                        // The text left after the prefix must be one JSON object, such as
                        // {"sageID":"1","address":"a","custName":"c","isPremium":"true"}.
                        temp = temp.Replace("GET_APP_ADRESS", "");
                        jsonData tempObj = serializer.Deserialize<jsonData>(temp);
                        LogWriter.writeDebugMessageToLog("Modtaget tempObj " + tempObj.custName, "PIPE");
                        // Convert.ToBoolean accepts "true" or "false" in any case, returns false
                        // for a missing value and throws on other text, which the outer catch
                        // logs.
                        RegistryWorker.SetLocalMachineMagellanAddressReg(tempObj.sageID, tempObj.address, Convert.ToBoolean(tempObj.isPremium), tempObj.custName);

                        reader.Close();
                    }
                    else if (temp.StartsWith("STOP_BRUGER_SESS"))
                    {
                        // For example "STOP_BRUGER_SESS^3^" becomes "3" and then 3; text that is
                        // not a number makes Convert.ToInt32 throw.
                        temp = temp.Replace("STOP_BRUGER_SESS", "");
                        temp = temp.Replace("^", "");
                        LogWriter.writeDebugMessageToLog("Modtaget ^ stop " + temp, "PIPE");
                        int SessionID = Convert.ToInt32(temp);
                        // A caller from another session is dropped silently, with no reply and no
                        // log.
                        if (!IsCallerInSession(pipeServer, SessionID))
                            return;

                        // Only the first worker with that session ID is stopped.
                        if (service.workerlist.Where(x => x.SessionID == SessionID).Count() > 0)
                        {
                            service.workerlist.Where(x => x.SessionID == SessionID).FirstOrDefault().StopWork();
                        }
                    }
                    else if (temp.StartsWith("START_BRUGER_SESS"))
                    {
                        temp = temp.Replace("START_BRUGER_SESS", "");
                        temp = temp.Replace("^", "");
                        LogWriter.writeDebugMessageToLog("Modtaget ^ start " + temp, "PIPE");
                        int SessionID = Convert.ToInt32(temp);
                        if (!IsCallerInSession(pipeServer, SessionID))
                            return;

                        // An existing worker is restarted only when its MonitorDesktopApp is null,
                        // after a one-second pause; with no worker for the session, a new Worker
                        // is added after the same pause.
                        if (service.workerlist.Where(x => x.SessionID == SessionID).Count() > 0)
                        {
                            Worker worker_startVent = service.workerlist.Where(x => x.SessionID == SessionID).FirstOrDefault();
                            if (worker_startVent.MonitorDesktopApp == null)
                            {
                                System.Threading.Thread.Sleep(1000);
                                worker_startVent.StartDesktopAppFunc();
                            }
                        }
                        else
                        {
                            System.Threading.Thread.Sleep(1000);
                            service.workerlist.Add(new Worker(SessionID));
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogWriter.writemessageToLog("Fejl i pipeserver besked" + ex.Message, "PIPE");
                }
            }
        }

        // A session command is taken only from a client that runs in that session.
        private static bool IsCallerInSession(NamedPipeServerStream pipeServer, int sessionId)
        {
            // Compares the session that the connected client runs in with the requested one; if
            // the lookup fails, the result is false.
            uint clientSessionId;
            return GetNamedPipeClientSessionId(pipeServer.SafePipeHandle.DangerousGetHandle(), out clientSessionId)
                && clientSessionId == sessionId;
        }

        /// <summary>
        /// Win32 call that reports the session ID of the client connected to a pipe handle.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetNamedPipeClientSessionId(IntPtr Pipe, out uint ClientSessionId);
    }
}

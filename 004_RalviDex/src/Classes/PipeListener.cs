/*
 * Serves a named pipe for each user, where every connection carries one JSON line and a
 * "requestcookies" request is answered with the cookie list held in
 * CoreGlobalVari.MagellanCookies. StartListeningPipes creates a pipe instance and waits for a
 * client asynchronously. ReadMessage runs when a client connects; it first starts the next
 * instance so listening continues, then reads, replies and disposes the connected instance. Each
 * instance therefore serves exactly one message.
 */
using DorriLor.Core.Library.Classes;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Web.Script.Serialization;

namespace RalviDex.Classes
{
    public class PipeListener
    {
        private JavaScriptSerializer js = new JavaScriptSerializer();

        public PipeListener()
        {

        }

        public void StartListeningPipes()
        {
            // The name ends with the Windows user name, and up to 10 instances may exist at once.
            // Creating the pipe sits outside the try, so its exceptions reach the caller.
            var pipe = new NamedPipeServerStream("DorriLorPipe" + Environment.UserName, PipeDirection.InOut, 10,
                PipeTransmissionMode.Message, PipeOptions.Asynchronous, 0, 0, CreatePipeSecurity());
            try
            {
                // Start async wait for the connection
                pipe.BeginWaitForConnection(ReadMessage, pipe);
            }
            catch (Exception ex)
            {
                LogWriter.writemessageToLog(ex.Message, "Error at Pipelistener");

            }
        }

        /// <summary>
        /// Grants full control to the current user's SID and denies the network SID, so clients
        /// logged on over the network are refused.
        /// </summary>
        private static PipeSecurity CreatePipeSecurity()
        {
            var security = new PipeSecurity();
            using (var identity = WindowsIdentity.GetCurrent())
            {
                security.AddAccessRule(new PipeAccessRule(identity.User, PipeAccessRights.FullControl, AccessControlType.Allow));
            }
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null),
                PipeAccessRights.FullControl, AccessControlType.Deny));
            return security;
        }

        private void ReadMessage(IAsyncResult ar)
        {

         NamedPipeServerStream pipe = (NamedPipeServerStream)ar.AsyncState;

            try
            {
                try
                {
                   pipe.EndWaitForConnection(ar);
                
                }
                catch(Exception ex)
                {
                    // Not connected: nothing to read on this pipe, but the next client is still listened for.
                    LogWriter.writemessageToLog(ex.Message, "Error at Pipelistener");
                    StartListeningPipes();
                    return;
                }
                


                // Queues the next instance before handling this client, so another client can
                // connect in the meantime.
                StartListeningPipes();

                pipe.WaitForPipeDrain();

          

                StreamReader sr = new StreamReader(pipe);
                // Only the first line is read, so the client must end its JSON with a newline, for
                // example {"text":"requestcookies"}.
                string jsonstring = sr.ReadLine();
                PipeStreamObject item = js.Deserialize<PipeStreamObject>(jsonstring);
                LogWriter.writeDebugMessageToLog("message received: " + item.text, "PipeListenerRecieveMessage");
                // start validating message request
                if (item.text == "requestcookies")
                {
                    StreamWriter sw = new StreamWriter(pipe);
                    sw.AutoFlush = true;
                    // The reply is one JSON line of the form {"cookies":[...]}, flushed at once by
                    // AutoFlush. Any other text, including one starting with wopiaction, gets no
                    // reply.
                    ReturnCookiecontainer reply = new ReturnCookiecontainer();
                    reply.cookies = CoreGlobalVari.MagellanCookies;
                    sw.WriteLine(js.Serialize(reply));
                    sw.Close();
                }
                else if (item.text.StartsWith("wopiaction"))
                {
               

                }

                sr.Close();
            }
            catch (Exception ex)
            {
                // A client that sends no line, or no text, must not end the application.
                LogWriter.writemessageToLog(ex.Message, "Error at Pipelistener");
            }
            finally
            {
                pipe?.Dispose();
            }
        }
    /// <summary>
    /// in and output classes
    /// </summary>

        class PipeStreamObject
        {
            private String _text;

            public string text { get => _text; set => _text = value; }
        }

        class ReturnCookiecontainer
        {
            private List<System.Net.Cookie> _cookies;

            public List<System.Net.Cookie> cookies { get => _cookies; set => _cookies = value; }
        }


    }
}

using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using RalviDex.Classes;
using Xunit;

namespace DorriLor.Tests
{
    /// <summary>
    /// RalviDex's PipeClient against a listener on the service's pipe, each line checked the way
    /// MelbeTor's PipeClass parses it. The listener is a plain byte-mode pipe: PipeClass's message
    /// mode and PipeSecurity don't exist under Mono. The service's reply is not checked: under Mono
    /// the client's WaitForPipeDrain throws once the line is sent, so each call ends in its catch.
    /// </summary>
    public class PipeClientTests
    {
        /// <summary>PipeClass's jsonData, under its property names.</summary>
        private class JsonData
        {
            public string sageID { get; set; }
            public string address { get; set; }
            public string custName { get; set; }
            public string isPremium { get; set; }
        }

        /// <summary>
        /// Listens once on "FixTimePipe", reads the client's line and closes the pipe, as PipeClass
        /// does; gives the line once the call has returned.
        /// </summary>
        private static string Listen(Func<string> call)
        {
            string line;
            Task<string> client;
            using (NamedPipeServerStream server = new NamedPipeServerStream("FixTimePipe", PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
            {
                client = Task.Run(call);
                Assert.True(server.WaitForConnectionAsync().Wait(5000), "the client did not connect");
                line = new StreamReader(server).ReadLine();
            }
            Assert.True(client.Wait(5000), "the client still waits after the pipe closed");
            return line;
        }

        [Fact]
        public void SendRegSettings_SendsGetAppAdressWithTheFieldsOfJsonData()
        {
            string line = Listen(() => { PipeClient.SendRegSettings("https://customer.example/", "HARB01", "Harbour Ltd", "True"); return null; });

            Assert.StartsWith("GET_APP_ADRESS", line);
            JsonData data = new JavaScriptSerializer().Deserialize<JsonData>(line.Replace("GET_APP_ADRESS", ""));
            Assert.Equal("HARB01", data.sageID);
            Assert.Equal("https://customer.example/", data.address);
            Assert.Equal("Harbour Ltd", data.custName);
            Assert.True(Convert.ToBoolean(data.isPremium));
        }

        [Fact]
        public void CheckWebClintStarted_AsksTheServiceStatus()
        {
            string line = Listen(PipeClient.CheckWebClintStarted);

            Assert.Equal("CHECK_SERVICE_STATUS", line);
        }

        [Theory]
        [InlineData("START_BRUGER_SESS")]
        [InlineData("STOP_BRUGER_SESS")]
        public void SessionMessages_SendThisProcessSessionIdAfterTheCaret(string command)
        {
            Func<string> call = command == "START_BRUGER_SESS" ? (Func<string>)PipeClient.SendApplicationStartedPleaseWatchMe : PipeClient.SendApplicationExitedbyUser;

            string line = Listen(call);

            Assert.StartsWith(command + "^", line);
            Assert.Equal(Process.GetCurrentProcess().SessionId, Convert.ToInt32(line.Replace(command, "").Replace("^", "")));
        }
    }
}

/*
 * Plays the editor's side of the gateway's calls in process. Each request is recorded as text in a
 * blocking collection and answered with Answer, and the test takes the requests in order through
 * Expect. GetDeviceType and GetProjectState always return TM221 and Dirty, whatever Answer holds,
 * and the tests' assertions rely on these fixed values.
 */
namespace JaldeMex.Automation.SoMachineBasic.Communication.SoMachineLauncherService.Tests
{
    using System;
    using System.Collections.Concurrent;
    using System.IO;
    using SoMachineWcfContracts;
    using SoMachineWcfContracts.Models;
    using Xunit;

    /// <summary>
    /// The editor's side of the gateway's requests: answers with Answer and records each request;
    /// the test plays the editor's reports through SmbServiceDuplex.
    /// </summary>
    public class FakeEditor : ISmbServiceDuplexCallback
    {
        /// <summary>
        /// Blocking, so Expect can wait for a request the gateway makes on another thread. Each
        /// request is taken once, in the order it was added.
        /// </summary>
        private readonly BlockingCollection<string> _requests = new BlockingCollection<string>();

        public FakeEditor()
        {
            this.Answer = ResponseCode.OperationAccepted;
        }

        public ResponseCode Answer { get; set; }

        public ResponseCode SaveProject()
        {
            return this.Request("SaveProject");
        }

        public ResponseCode SaveProjectAs(FileInfo file)
        {
            return this.Request("SaveProjectAs " + file.FullName);
        }

        public ResponseCode CloseProject()
        {
            return this.Request("CloseProject");
        }

        public ResponseCode ChangeDeviceType(string newDeviceType)
        {
            return this.Request("ChangeDeviceType " + newDeviceType);
        }

        public bool ShowDevice()
        {
            // Only OperationAccepted counts as shown; any other Answer, such as OperationFailed,
            // gives false.
            return this.Request("ShowDevice") == ResponseCode.OperationAccepted;
        }

        public string GetDeviceType()
        {
            this.Request("GetDeviceType");
            return "TM221";
        }

        public ProjectState GetProjectState()
        {
            this.Request("GetProjectState");
            return ProjectState.Dirty;
        }

        /// <summary>
        /// Waits for the next request and checks it.
        /// </summary>
        public void Expect(string request)
        {
            string received;
            // Waits up to 30 s for the next request, then fails with the text that was expected.
            Assert.True(this._requests.TryTake(out received, 30000), "No request " + request);
            Assert.Equal(request, received);
        }

        private ResponseCode Request(string request)
        {
            this._requests.Add(request);
            return this.Answer;
        }
    }
}

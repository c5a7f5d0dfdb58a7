// Part of the editor stand-in: the open project, answering the gateway's requests.
namespace Editor
{
    using System;
    using System.IO;
    using System.ServiceModel;
    using System.Threading;
    using JaldeMex.Automation.SoMachineBasic.Communication.SoMachineWcfContracts;
    using JaldeMex.Automation.SoMachineBasic.Communication.SoMachineWcfContracts.Models;

    /// <summary>
    /// The project opened in the editor. Each request is answered at once; its report goes to the
    /// gateway afterwards from another thread, since the gateway waits for the answer.
    /// </summary>
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    public class EditorProject : ISmbServiceDuplexCallback
    {
        private readonly Guid _smbId;
        private string _path;
        private bool _isDirty;

        public EditorProject(Guid smbId, string path, string deviceType, bool isDirty)
        {
            this._smbId = smbId;
            this._path = path;
            this.DeviceType = deviceType;
            this._isDirty = isDirty;
            this.Closed = new ManualResetEvent(false);
        }

        public ISmbServiceDuplex Gateway { get; set; }

        public string DeviceType { get; private set; }

        /// <summary>
        /// Gets the event set once the project is closed.
        /// </summary>
        public ManualResetEvent Closed { get; private set; }

        public ResponseCode SaveProject()
        {
            return this.SaveTo(this._path);
        }

        public ResponseCode SaveProjectAs(FileInfo file)
        {
            return this.SaveTo(file.FullName);
        }

        public ResponseCode CloseProject()
        {
            this.Report(() =>
            {
                this.Gateway.NotifyClientClosed(this._smbId);
                this.Closed.Set();
            });
            return ResponseCode.OperationAccepted;
        }

        public ResponseCode ChangeDeviceType(string newDeviceType)
        {
            this.DeviceType = newDeviceType;
            this._isDirty = true;
            this.Report(() => this.Gateway.NotifyProjectDirty(this._smbId));
            return ResponseCode.OperationAccepted;
        }

        public bool ShowDevice()
        {
            return true;
        }

        public string GetDeviceType()
        {
            return this.DeviceType;
        }

        public ProjectState GetProjectState()
        {
            return this._isDirty ? ProjectState.Dirty : ProjectState.Saved;
        }

        private ResponseCode SaveTo(string path)
        {
            File.WriteAllText(path, this.DeviceType);
            this._path = path;
            this._isDirty = false;
            this.Report(() => this.Gateway.NotifyProjectSaved(this._smbId, ResponseCode.Success, path));
            return ResponseCode.OperationAccepted;
        }

        private void Report(Action report)
        {
            ThreadPool.QueueUserWorkItem(state => report());
        }
    }
}

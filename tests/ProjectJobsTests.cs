/*
 * Checks each job the launcher can ask of an editor. The call through TestGateway returns
 * OperationPending at once and the FakeEditor records the gateway's request. The test then plays
 * the editor's report through SmbServiceDuplex, and the FakeLauncher receives the final result,
 * picked out by correlation id. xUnit builds a new instance for each test, so every test gets its
 * own launcher and editor: they are connected in the constructor and the editors are removed in
 * Dispose.
 */
namespace JaldeMex.Automation.SoMachineBasic.Communication.SoMachineLauncherService.Tests
{
    using System;
    using System.Linq;
    using SoMachineWcfContracts.Models;
    using Xunit;

    /// <summary>
    /// The jobs that go through the editor's two-way callback, in process: the test's editor
    /// answers the gateway's requests and sends the editor's reports through SmbServiceDuplex.
    /// </summary>
    public class ProjectJobsTests : IDisposable
    {
        private readonly FakeLauncher _launcher = new FakeLauncher();
        private readonly FakeEditor _editor = new FakeEditor();
        /// <summary>
        /// The service an editor calls to report. The tests read the effect of its reports through
        /// LauncherSingleton, which all the tests share.
        /// </summary>
        private readonly SmbServiceDuplex _smbService = new SmbServiceDuplex();
        private readonly Guid _soMachineId;
        private readonly Guid _smbId;

        public ProjectJobsTests()
        {
            // ConnectLauncher returns the launcher's id, and the editor is then opened under that
            // launcher, so the jobs below find both.
            this._soMachineId = TestGateway.ConnectLauncher(this._launcher);
            this._smbId = TestGateway.OpenEditor(this._soMachineId, this._editor);
        }

        public void Dispose()
        {
            // Removes the editors left under this launcher, so the shared LauncherSingleton holds
            // none of them for later tests.
            TestGateway.RemoveEditors(this._soMachineId);
        }

        [Fact]
        public void SaveProjectIsReportedWhenTheEditorHasSaved()
        {
            var correlationId = Guid.NewGuid();
            // Pending means the job was accepted: the real result comes later as a notification,
            // after the editor's report below.
            Assert.Equal(ResponseCode.OperationPending, TestGateway.Call(service => service.SaveProject(this._smbId, correlationId)).ResponseCode);
            this._editor.Expect("SaveProject");
            // The editor's report that the save is done. The result read next follows it, and
            // after it the project is no longer dirty.
            this._smbService.NotifyProjectSaved(this._smbId, ResponseCode.Success, "/tmp/saved.proj");

            // Next skips notifications of other types or other correlation ids. This launcher's
            // Heartbeat is unset, so none is sent while it waits.
            var result = this._launcher.Next<SaveProjectResult>(r => r.CorrelationId == correlationId);
            Assert.Equal(ResponseCode.Success, result.ResponseCode);
            Assert.Equal(SavingStatus.Saved, result.SmbSavingStatus);
            // The report cleared the dirty flag the gateway keeps for this editor.
            Assert.False(LauncherSingleton.Instance.GetSoMachineBasicApplications()[this._smbId].IsDirty);
        }

        [Fact]
        public void SaveProjectAsMovesTheProjectToTheNewPath()
        {
            var correlationId = Guid.NewGuid();
            var newPath = TestGateway.NewProjectPath();
            // The new path travels with the request, and FakeEditor records it as part of the
            // request text.
            Assert.Equal(ResponseCode.OperationPending, TestGateway.Call(service => service.SaveProjectAs(this._smbId, correlationId, newPath)).ResponseCode);
            this._editor.Expect("SaveProjectAs " + newPath);
            this._smbService.NotifyProjectSaved(this._smbId, ResponseCode.Success, newPath);

            var result = this._launcher.Next<SaveProjectAsResult>(r => r.CorrelationId == correlationId);
            Assert.Equal(ResponseCode.Success, result.ResponseCode);
            Assert.Equal(newPath, result.ProjectFileFullPath);
            // The gateway's record of the editor now holds the path from the report, not the one
            // it was opened with.
            Assert.Equal(newPath, LauncherSingleton.Instance.GetSoMachineBasicApplications()[this._smbId].ProjectFilePath);
        }

        [Fact]
        public void SaveWithoutTheEditorsCallbackFails()
        {
            // What the sweep leaves of an editor that still runs but stopped its heart beat.
            LauncherSingleton.Instance.SmbClientsServiceDuplexCallbacks.TryRemove(this._smbId, out _);

            // With the callback removed, neither save can reach the editor. Both results come back
            // OperationFailed, each matched by its own correlation id, and FakeEditor records no
            // request.
            var saveId = Guid.NewGuid();
            TestGateway.Call(service => service.SaveProject(this._smbId, saveId));
            Assert.Equal(ResponseCode.OperationFailed, this._launcher.Next<SaveProjectResult>(r => r.CorrelationId == saveId).ResponseCode);

            var saveAsId = Guid.NewGuid();
            TestGateway.Call(service => service.SaveProjectAs(this._smbId, saveAsId, TestGateway.NewProjectPath()));
            Assert.Equal(ResponseCode.OperationFailed, this._launcher.Next<SaveProjectAsResult>(r => r.CorrelationId == saveAsId).ResponseCode);
        }

        [Fact]
        public void SaveProjectsWaitsForEveryEditor()
        {
            var secondEditor = new FakeEditor();
            // A second editor under the same launcher, so the launcher-wide jobs have two editors
            // to wait on.
            var secondSmbId = TestGateway.OpenEditor(this._soMachineId, secondEditor);

            // Both editors get SaveProject. The test reports both saves before waiting for the
            // single SaveProjectsResult.
            TestGateway.Call(service => service.SaveProjects(this._soMachineId, Guid.NewGuid()));
            this._editor.Expect("SaveProject");
            secondEditor.Expect("SaveProject");
            this._smbService.NotifyProjectSaved(this._smbId, ResponseCode.Success, "/tmp/first.proj");
            this._smbService.NotifyProjectSaved(secondSmbId, ResponseCode.Success, "/tmp/second.proj");

            var result = this._launcher.Next<SaveProjectsResult>();
            Assert.Equal(ResponseCode.Success, result.ResponseCode);
            // One status per editor, both Saved; since the values are equal, the dictionary's
            // order does not matter.
            Assert.Equal(new[] { SavingStatus.Saved, SavingStatus.Saved }, result.SmbSavingStatus.Values.ToArray());
        }

        [Fact]
        public void CloseProjectIsReportedWhenTheEditorHasClosed()
        {
            var correlationId = Guid.NewGuid();
            // As with save, the close is only accepted here, and the result follows the editor's
            // report.
            Assert.Equal(ResponseCode.OperationPending, TestGateway.Call(service => service.CloseProject(this._smbId, correlationId)).ResponseCode);
            this._editor.Expect("CloseProject");
            // The editor's report that it has closed. After it, the gateway no longer knows this
            // editor id.
            this._smbService.NotifyClientClosed(this._smbId);

            var result = this._launcher.Next<CloseProjectResult>(r => r.CorrelationId == correlationId);
            Assert.Equal(ResponseCode.Success, result.ResponseCode);
            Assert.Equal(ClosingStatus.Closed, result.SmbClosingStatus);
            Assert.False(LauncherSingleton.Instance.SoMachineBasicExists(this._smbId));
        }

        [Fact]
        public void CloseAllProjectsWaitsForEveryEditor()
        {
            var secondEditor = new FakeEditor();
            var secondSmbId = TestGateway.OpenEditor(this._soMachineId, secondEditor);

            // Every editor under the launcher gets CloseProject. The result is read only after
            // both closes have been reported.
            TestGateway.Call(service => service.CloseAllProjects(this._soMachineId, Guid.NewGuid()));
            this._editor.Expect("CloseProject");
            secondEditor.Expect("CloseProject");
            this._smbService.NotifyClientClosed(this._smbId);
            this._smbService.NotifyClientClosed(secondSmbId);

            var result = this._launcher.Next<CloseProjectsResult>();
            Assert.Equal(ResponseCode.Success, result.ResponseCode);
            // Both editors are Closed, with one status for each editor id.
            Assert.Equal(new[] { ClosingStatus.Closed, ClosingStatus.Closed }, result.SmbClosingStatus.Values.ToArray());
        }

        [Fact]
        public void ChangeDeviceTypeMakesTheProjectDirty()
        {
            var correlationId = Guid.NewGuid();
            // Unlike save, the result here arrives without any report: the editor's answer,
            // OperationAccepted, is passed on together with the new device type.
            Assert.Equal(ResponseCode.OperationPending, TestGateway.Call(service => service.ChangeDeviceType(this._smbId, correlationId, "M241")).ResponseCode);
            this._editor.Expect("ChangeDeviceType M241");
            var result = this._launcher.Next<ChangeDeviceTypeResult>(r => r.CorrelationId == correlationId);
            Assert.Equal(ResponseCode.OperationAccepted, result.ResponseCode);
            Assert.Equal("M241", result.NewDeviceType);

            // The project becomes dirty only through the editor's separate report, which also
            // reaches the launcher as a ProjectDirtyNotification.
            this._smbService.NotifyProjectDirty(this._smbId);
            Assert.Equal(this._smbId, this._launcher.Next<ProjectDirtyNotification>().SoMachineBasicGuid);
            Assert.True(LauncherSingleton.Instance.GetSoMachineBasicApplications()[this._smbId].IsDirty);
        }

        [Fact]
        public void ShowDeviceIsAnsweredByTheEditor()
        {
            var correlationId = Guid.NewGuid();
            // ShowDevice yields a bool. With FakeEditor's default Answer it is true, and the
            // launcher's result reads OperationAccepted.
            Assert.Equal(ResponseCode.OperationPending, TestGateway.Call(service => service.ShowDevice(this._smbId, correlationId)).ResponseCode);
            this._editor.Expect("ShowDevice");
            Assert.Equal(ResponseCode.OperationAccepted, this._launcher.Next<ShowDeviceResult>(r => r.CorrelationId == correlationId).ResponseCode);
        }

        [Fact]
        public void GetDeviceTypeIsAnsweredByTheEditor()
        {
            var correlationId = Guid.NewGuid();
            // The value comes straight from the editor's answer; no report is needed before the
            // result.
            Assert.Equal(ResponseCode.OperationPending, TestGateway.Call(service => service.GetDeviceType(this._smbId, correlationId)).ResponseCode);
            var result = this._launcher.Next<GetDeviceTypeResult>(r => r.CorrelationId == correlationId);
            Assert.Equal(ResponseCode.OperationAccepted, result.ResponseCode);
            // TM221 is the fixed value FakeEditor returns.
            Assert.Equal("TM221", result.DeviceType);
        }

        [Fact]
        public void GetProjectStateIsAnsweredByTheEditor()
        {
            var correlationId = Guid.NewGuid();
            Assert.Equal(ResponseCode.OperationPending, TestGateway.Call(service => service.GetProjectState(this._smbId, correlationId)).ResponseCode);
            var result = this._launcher.Next<GetProjectStateResult>(r => r.CorrelationId == correlationId);
            Assert.Equal(ResponseCode.OperationAccepted, result.ResponseCode);
            // Dirty is the fixed state FakeEditor returns, whatever the project's real flag.
            Assert.Equal(ProjectState.Dirty, result.ProjectState);
        }

        [Fact]
        public void ProjectClosedInTheEditorIsNotified()
        {
            // No request comes first: an editor that closes on its own is still reported to its
            // launcher and removed from the gateway.
            this._smbService.NotifyClientClosed(this._smbId);

            Assert.Equal(this._smbId, this._launcher.Next<ProjectClosedNotification>().SoMachineBasicGuid);
            Assert.False(LauncherSingleton.Instance.SoMachineBasicExists(this._smbId));
        }
    }
}

/*
 * Checks how the gateway refuses or fails a launcher's requests. The cases are unknown ids, a
 * project already open, a repeated correlation id, an editor that cannot be started, a version out
 * of range and a save that one editor of several refuses. Each test connects its own FakeLauncher,
 * and Dispose removes the editors left under it.
 */
namespace JaldeMex.Automation.SoMachineBasic.Communication.SoMachineLauncherService.Tests
{
    using System;
    using System.Threading;
    using SoMachineWcfContracts.Models;
    using Xunit;

    /// <summary>
    /// The rules and error paths that the launcher's requests rest on.
    /// </summary>
    public class RulesTests : IDisposable
    {
        private readonly FakeLauncher _launcher = new FakeLauncher();
        private readonly Guid _soMachineId;

        public RulesTests()
        {
            this._soMachineId = TestGateway.ConnectLauncher(this._launcher);
        }

        public void Dispose()
        {
            TestGateway.RemoveEditors(this._soMachineId);
        }

        [Fact]
        public void UnknownLauncherOrEditorIsRefused()
        {
            var unknown = Guid.NewGuid();
            var service = TestGateway.Service;
            // These calls go straight to TestGateway.Service rather than through Call, and the
            // refusal comes back in the returned response itself.
            Assert.Equal(ResponseCode.SoMachineOneNotFound, service.OpenProject(unknown, Guid.NewGuid(), TestGateway.NewProjectPath()).ResponseCode);
            Assert.Equal(ResponseCode.SoMachineOneNotFound, service.CreateProject(unknown, Guid.NewGuid(), TestGateway.NewProjectPath(), "M241").ResponseCode);
            Assert.Equal(ResponseCode.SoMachineOneNotFound, service.SaveProjects(unknown, Guid.NewGuid()).ResponseCode);
            Assert.Equal(ResponseCode.SoMachineOneNotFound, service.CloseAllProjects(unknown, Guid.NewGuid()).ResponseCode);

            // Every job aimed at an editor id is refused with MachineExpertBasicNotFound, while
            // the launcher-wide jobs above give SoMachineOneNotFound.
            var editorRequests = new Func<Guid, OperationResponse>[]
            {
                correlationId => service.SaveProject(unknown, correlationId),
                correlationId => service.SaveProjectAs(unknown, correlationId, TestGateway.NewProjectPath()),
                correlationId => service.CloseProject(unknown, correlationId),
                correlationId => service.ChangeDeviceType(unknown, correlationId, "M241"),
                correlationId => service.ShowDevice(unknown, correlationId),
                correlationId => service.GetDeviceType(unknown, correlationId),
                correlationId => service.GetProjectState(unknown, correlationId)
            };
            // Each request gets a fresh correlation id, so no answer can come from a stored
            // result.
            Assert.All(editorRequests, request => Assert.Equal(ResponseCode.MachineExpertBasicNotFound, request(Guid.NewGuid()).ResponseCode));
        }

        [Fact]
        public void ProjectAlreadyOpenedIsRefused()
        {
            var smbId = TestGateway.OpenEditor(this._soMachineId, new FakeEditor());
            // The path the gateway recorded when the editor opened.
            var path = LauncherSingleton.Instance.GetSoMachineBasicApplications()[smbId].ProjectFilePath;

            // Opening the same path and creating a project on it are both refused in the immediate
            // response.
            Assert.Equal(ResponseCode.ProjectAlreadyOpened, TestGateway.Service.OpenProject(this._soMachineId, Guid.NewGuid(), path).ResponseCode);
            Assert.Equal(ResponseCode.ProjectAlreadyOpened, TestGateway.Service.CreateProject(this._soMachineId, Guid.NewGuid(), path, "M241").ResponseCode);
        }

        [Fact]
        public void RepeatedCorrelationIdReturnsTheStoredResult()
        {
            var correlationId = Guid.NewGuid();
            var path = TestGateway.NewProjectPath();
            // This first call is refused, since its launcher id is unknown.
            var first = TestGateway.Service.OpenProject(Guid.NewGuid(), correlationId, path);

            // The same correlation id returns the very same response object, even from a known
            // launcher, and no project is opened for the path.
            Assert.Same(first, TestGateway.Call(service => service.OpenProject(this._soMachineId, correlationId, path)));
            Assert.False(LauncherSingleton.Instance.IsProjectAlreadyOpened(path));
        }

        [Fact]
        public void EditorThatCannotBeStartedIsReported()
        {
            try
            {
                // With no instance allowed, the start is refused with its own code.
                GatewaySettings.MaxSmbInstancesAllowed = 0;
                Assert.Equal(ResponseCode.MaximumNumberOfSoMachineBasicLaunchReached, this.OpenProject());

                // With the limit at -1, the test expects the start to get as far as looking for
                // the editor's program, which is missing here.
                GatewaySettings.MaxSmbInstancesAllowed = -1;
                var editorPath = GatewaySettings.SoMachineBasicExeFullPath;
                GatewaySettings.SoMachineBasicExeFullPath = "missing/Editor.exe";
                Assert.Equal(ResponseCode.SoMachineBasicNotFound, this.OpenProject());

                GatewaySettings.SoMachineBasicExeFullPath = editorPath;
                // A missing RunAsHelper gives the same code as a missing editor.
                GatewaySettings.RunAsHelperFullPath = "missing/RunAsHelper.exe";
                Assert.Equal(ResponseCode.SoMachineBasicNotFound, this.OpenProject());
            }
            finally
            {
                // Reads the settings again from the configuration.
                new LauncherService();
            }
        }

        [Fact]
        public void VersionIsCheckedAndAnEditorThatFailsToStartIsReported()
        {
            // 1.1 accepts 1.0.0.0 and 1.1.0.0 up to 1.2.0.0, which the range leaves out.
            LauncherSingleton.Instance.SoMachineOneVersion = "1.1";
            // The editor's version lies outside what launcher version 1.1 accepts, so the open is
            // refused; 9.9 is refused the same way.
            Assert.Equal(ResponseCode.NotCompatibleSoMachineBasic, this.OpenProject());
            LauncherSingleton.Instance.SoMachineOneVersion = "9.9";
            Assert.Equal(ResponseCode.NotCompatibleSoMachineBasic, this.OpenProject());

            // 2.0 accepts 1.1.0.0 up to 1.3.0.0: the editor starts, finds no project file and
            // exits with -5, which arrives as 251 on Unix.
            LauncherSingleton.Instance.SoMachineOneVersion = "2.0";
            // The editor's exit code reaches the launcher as OperationFailed.
            Assert.Equal(ResponseCode.OperationFailed, this.OpenProject());
        }

        [Fact]
        public void SaveProjectsWithAnEditorFailingIsNotExecutedForAll()
        {
            var savingEditor = new FakeEditor();
            // This editor answers SaveProject with OperationFailed, and the test plays no save
            // report for it.
            var failingEditor = new FakeEditor { Answer = ResponseCode.OperationFailed };
            var savingSmbId = TestGateway.OpenEditor(this._soMachineId, savingEditor);
            var failingSmbId = TestGateway.OpenEditor(this._soMachineId, failingEditor);

            TestGateway.Call(service => service.SaveProjects(this._soMachineId, Guid.NewGuid()));
            savingEditor.Expect("SaveProject");
            failingEditor.Expect("SaveProject");
            // Only the editor that accepted the save reports that it has saved.
            new SmbServiceDuplex().NotifyProjectSaved(savingSmbId, ResponseCode.Success, "/tmp/saved.proj");

            var result = this._launcher.Next<SaveProjectsResult>();
            // A single failure makes the overall code SavingNotExecutedForAll, while each editor
            // keeps its own status: Saved for one, NotSavedError for the one that refused.
            Assert.Equal(ResponseCode.SavingNotExecutedForAll, result.ResponseCode);
            Assert.Equal(SavingStatus.Saved, result.SmbSavingStatus[savingSmbId]);
            Assert.Equal(SavingStatus.NotSavedError, result.SmbSavingStatus[failingSmbId]);
        }

        /// <summary>
        /// Opens a project that does not exist and returns the code of the launcher's result.
        /// </summary>
        private ResponseCode OpenProject()
        {
            var correlationId = Guid.NewGuid();
            var path = TestGateway.NewProjectPath();
            // Reads the launcher's OpenProjectResult, then waits up to 5 s until the path no
            // longer counts as opened, so a failed start is shown to leave no entry behind.
            Assert.Equal(ResponseCode.OperationPending, TestGateway.Call(service => service.OpenProject(this._soMachineId, correlationId, path)).ResponseCode);
            var result = this._launcher.Next<OpenProjectResult>(r => r.CorrelationId == correlationId);
            Assert.True(SpinWait.SpinUntil(() => !LauncherSingleton.Instance.IsProjectAlreadyOpened(path), 5000));
            return result.ResponseCode;
        }
    }
}

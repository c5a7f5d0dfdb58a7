/*
 * Runs the gateway's launcher, service and debugger endpoints over net.tcp from test-side clients
 * and checks connect, liveness, disconnect, and opening or creating a project end to end. Each
 * test's constructor makes sure the hosts are open, then builds one channel per endpoint; the
 * duplex channel carries its calls back into _launcher, whose Next<T> hands each result to the
 * test. Dispose aborts all three channels after every test.
 */
namespace JaldeMex.Automation.SoMachineBasic.Communication.SoMachineLauncherService.Tests
{
    using System;
    using System.IO;
    using System.ServiceModel;
    using System.Threading;
    using SoMachineWcfContracts;
    using SoMachineWcfContracts.Models;
    using Xunit;

    /// <summary>
    /// The jobs that Mono's WCF carries, through the hosts as the start opens them, with the
    /// stand-in editor.
    /// </summary>
    public class WcfJobsTests : IDisposable
    {
        /// <summary>
        /// One binding object, with no transport security, serves all three channel factories.
        /// </summary>
        private static readonly NetTcpBinding Binding = new NetTcpBinding(SecurityMode.None);

        private readonly FakeLauncher _launcher = new FakeLauncher();
        private readonly ILauncherServiceDuplex _duplex;
        private readonly ILauncherService _service;
        private readonly ILauncherDebuggerDuplex _debugger;

        public WcfJobsTests()
        {
            // The hosts open lazily on the first call and only once per run; later calls just
            // assert that the host list is not empty.
            TestGateway.OpenHosts();
            // _launcher is the callback target, so results the gateway pushes back arrive there
            // rather than as return values.
            this._duplex = new DuplexChannelFactory<ILauncherServiceDuplex>(new InstanceContext(this._launcher), Binding, "net.tcp://localhost:9102/LauncherServiceDuplex").CreateChannel();
            this._service = new ChannelFactory<ILauncherService>(Binding, "net.tcp://localhost:9101/LauncherService").CreateChannel();
            this._debugger = new DuplexChannelFactory<ILauncherDebuggerDuplex>(new InstanceContext(new FakeDebugger()), Binding, "net.tcp://localhost:9104/LauncherDebuggerDuplex").CreateChannel();
        }

        /// <summary>
        /// Mono's listener waits on a connection until its client has spoken: every channel is
        /// closed, so that the next test's connections are served.
        /// </summary>
        public void Dispose()
        {
            // Abort tears a channel down at once, without the graceful close exchange.
            foreach (var channel in new object[] { this._duplex, this._service, this._debugger })
            {
                ((ICommunicationObject)channel).Abort();
            }
        }

        [Fact]
        public void LauncherConnectsBeatsAndDisconnects()
        {
            // This test process is passed as the launcher's process id.
            var soMachineId = this._duplex.Connect(TestGateway.ProcessId, "1.0", "en");

            Assert.NotEqual(Guid.Empty, soMachineId);
            Assert.True(this._duplex.IsAlive(soMachineId));
            Assert.Contains(soMachineId, this._debugger.GetLauncherApplications());
            Assert.True(this._duplex.Disconnect(soMachineId));
            Assert.False(this._duplex.IsAlive(soMachineId));
        }

        [Fact]
        public void OpenProjectStartsTheEditorAndDisconnectKillsIt()
        {
            var path = TestGateway.NewProjectPath();
            // The file's text is what the result's DeviceType is expected to be.
            File.WriteAllText(path, "TM241");
            var soMachineId = this._duplex.Connect(TestGateway.ProcessId, "1.0", "en");
            // Over WCF the heartbeat is an IsAlive call on the duplex channel, whereas
            // TestGateway's in-process registration resets the alive counter directly.
            this._launcher.Heartbeat = () => this._duplex.IsAlive(soMachineId);

            // OpenProject only answers OperationPending; the real outcome comes later as a
            // callback, which Next<OpenProjectResult> waits for.
            Assert.Equal(ResponseCode.OperationPending, this._service.OpenProject(soMachineId, Guid.NewGuid(), path).ResponseCode);
            var result = this._launcher.Next<OpenProjectResult>();
            Assert.Equal(ResponseCode.Success, result.ResponseCode);
            Assert.Equal("TM241", result.DeviceType);
            Assert.True(TestGateway.IsRunning(result.SoMachineBasicProcessId));
            Assert.Equal(path, this._debugger.GetSmbLauncherAssociations()[result.SoMachineBasicGuid].ProjectFilePath);

            Assert.True(this._duplex.Disconnect(soMachineId));
            // The editor's exit is polled for up to 10000 ms, because it need not have happened by
            // the time Disconnect returns.
            Assert.True(SpinWait.SpinUntil(() => !TestGateway.IsRunning(result.SoMachineBasicProcessId), 10000));
        }

        [Fact]
        public void CreateProjectStartsTheEditorWithADirtyProject()
        {
            // No file is written here; the device type comes from CreateProject's argument
            // instead.
            var path = TestGateway.NewProjectPath();
            var soMachineId = this._duplex.Connect(TestGateway.ProcessId, "1.0", "en");
            this._launcher.Heartbeat = () => this._duplex.IsAlive(soMachineId);

            Assert.Equal(ResponseCode.OperationPending, this._service.CreateProject(soMachineId, Guid.NewGuid(), path, "M241").ResponseCode);
            var result = this._launcher.Next<CreateProjectResult>();
            Assert.Equal(ResponseCode.Success, result.ResponseCode);
            Assert.Equal("M241", result.DeviceType);
            var app = this._debugger.GetSmbLauncherAssociations()[result.SoMachineBasicGuid];
            Assert.True(app.IsDirty);
            Assert.Equal(result.SoMachineBasicProcessId, app.ProcessId);

            Assert.True(this._duplex.Disconnect(soMachineId));
            Assert.True(SpinWait.SpinUntil(() => !TestGateway.IsRunning(result.SoMachineBasicProcessId), 10000));
        }
    }
}

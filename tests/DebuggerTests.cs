/*
 * Checks, in one test, what a registered debugger sees through the gateway. A FakeDebugger is
 * added to LauncherSingleton and is told of a launcher connecting, of a ShowDevice result and of
 * the launcher's removal; it is then unregistered. Resetting its alive counter succeeds while it
 * is registered and fails once it has been removed.
 */
namespace JaldeMex.Automation.SoMachineBasic.Communication.SoMachineLauncherService.Tests
{
    using System;
    using SoMachineWcfContracts.Models;
    using Xunit;

    /// <summary>
    /// The debugger's jobs, in process, with the test's debugger registered the way
    /// LauncherDebuggerDuplex registers its callback channel.
    /// </summary>
    public class DebuggerTests
    {
        [Fact]
        public void DebuggerBeatsSeesTheGatewayAndDisconnects()
        {
            var debugger = new FakeDebugger();
            LauncherSingleton.Instance.AddDebuggerClient(debugger);
            Assert.True(LauncherSingleton.Instance.ResetDebuggerAliveCounter(debugger));

            var soMachineId = TestGateway.ConnectLauncher(new FakeLauncher());
            // The connect notice is raised by hand after ConnectLauncher. Expect then polls for
            // the text FakeDebugger builds for it, "connected " followed by the id.
            LauncherSingleton.Instance.NotifyDebuggerNewLauncherConnected(soMachineId);
            debugger.Expect("connected " + soMachineId);
            var smbId = TestGateway.OpenEditor(soMachineId, new FakeEditor());
            var service = new LauncherDebuggerDuplex();
            // A new LauncherDebuggerDuplex is enough for these queries: the test expects it to
            // list the launcher and the editor-to-launcher association held in LauncherSingleton.
            Assert.Contains(soMachineId, service.GetLauncherApplications());
            Assert.Equal(soMachineId, service.GetSmbLauncherAssociations()[smbId].SoMachineId);

            var correlationId = Guid.NewGuid();
            TestGateway.Call(launcherService => launcherService.ShowDevice(smbId, correlationId));
            // The debugger gets a copy of the launcher's result. FakeDebugger turns it into its
            // type name and correlation id, here "ShowDeviceResult <id>".
            debugger.Expect(typeof(ShowDeviceResult).Name + " " + correlationId);

            // The editors are removed before their launcher. The launcher's removal is what the
            // debugger is expected to hear as "disconnected".
            TestGateway.RemoveEditors(soMachineId);
            LauncherSingleton.Instance.RemoveSoMachineClient(soMachineId);
            debugger.Expect("disconnected " + soMachineId);

            Assert.True(LauncherSingleton.Instance.RemoveDebuggerClient(debugger));
            Assert.False(LauncherSingleton.Instance.ResetDebuggerAliveCounter(debugger));
        }
    }
}

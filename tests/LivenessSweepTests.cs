namespace JaldeMex.Automation.SoMachineBasic.Communication.SoMachineLauncherService.Tests
{
    using System;
    using System.Diagnostics;
    using System.Threading;
    using SoMachineWcfContracts.Models;
    using Xunit;

    public class LivenessSweepTests
    {
        [Fact]
        public void SweepDropsSilentAndDeadClientsAndReportsDeadEditorsClosed()
        {
            // A launcher whose process has ended is removed at the next tick, and its editors killed.
            var deadLauncherId = Guid.NewGuid();
            LauncherSingleton.Instance.AddSoMachineProcess(deadLauncherId, EndedProcessId());
            LauncherSingleton.Instance.AddSoMachineClient(deadLauncherId, new FakeLauncher());
            var orphanEditor = Process.Start("sleep", "60");
            TestGateway.OpenEditor(deadLauncherId, new FakeEditor(), orphanEditor.Id);

            // An editor whose process has ended is reported closed to its launcher.
            var launcher = new FakeLauncher();
            var soMachineId = TestGateway.ConnectLauncher(launcher);
            var deadSmbId = TestGateway.OpenEditor(soMachineId, new FakeEditor(), EndedProcessId());

            Assert.Equal(deadSmbId, launcher.Next<ProjectClosedNotification>().SoMachineBasicGuid);
            Assert.True(SpinWait.SpinUntil(() => !LauncherSingleton.Instance.SoMachineBasicExists(deadSmbId), 5000));
            Assert.True(orphanEditor.WaitForExit(10000));
            Assert.True(SpinWait.SpinUntil(() => !LauncherSingleton.Instance.SoMachineOneExists(deadLauncherId), 5000));

            // A launcher that stops its heart beat is dropped after five ticks; while its process
            // runs, it stays known.
            Assert.True(SpinWait.SpinUntil(() => !LauncherSingleton.Instance.GetLaunchersIds().Contains(soMachineId), 20000));
            Assert.True(LauncherSingleton.Instance.SoMachineOneExists(soMachineId));
        }

        private static int EndedProcessId()
        {
            using (var process = Process.Start("true"))
            {
                process.WaitForExit();
                return process.Id;
            }
        }
    }
}

using Xunit;

// The gateway keeps its state in statics (LauncherSingleton, GatewaySettings): one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JaldeMex.Automation.SoMachineBasic.Communication.SoMachineLauncherService.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.ServiceModel;
    using System.Threading.Tasks;
    using SoMachineWcfContracts.Models;

    /// <summary>
    /// The gateway as the tests use it: its service classes, its hosts, and launchers and editors
    /// registered the way its services register them.
    /// </summary>
    internal static class TestGateway
    {
        private static readonly Lazy<List<ServiceHost>> Hosts = new Lazy<List<ServiceHost>>(Program.OpenHosts);

        static TestGateway()
        {
            // The shipped configuration finds the stand-ins from the repository's root, where the
            // README starts the gateway.
            var root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "Gateway.sln")))
            {
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            }

            Directory.SetCurrentDirectory(root);

            Service = new LauncherService();
        }

        public static LauncherService Service { get; private set; }

        /// <summary>
        /// Calls the service as WCF does, from a pool thread: an operation queue started from a
        /// test's thread would register with xunit's synchronization context, which waits for it
        /// at the end of the test, and a queue never ends.
        /// </summary>
        public static OperationResponse Call(Func<LauncherService, OperationResponse> operation)
        {
            return Task.Run(() => operation(Service)).Result;
        }

        public static int ProcessId
        {
            get { return Process.GetCurrentProcess().Id; }
        }

        public static bool IsRunning(int processId)
        {
            return Process.GetProcesses().Any(process => process.Id == processId);
        }

        public static void OpenHosts()
        {
            Assert.NotEmpty(Hosts.Value);
        }

        public static string NewProjectPath()
        {
            return Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".proj");
        }

        /// <summary>
        /// Registers a launcher as LauncherServiceDuplex.Connect does, with this process as its
        /// process.
        /// </summary>
        public static Guid ConnectLauncher(FakeLauncher launcher, string version = "1.0")
        {
            var soMachineId = Guid.NewGuid();
            LauncherSingleton.Instance.SoMachineOneVersion = version;
            LauncherSingleton.Instance.AddSoMachineProcess(soMachineId, ProcessId);
            LauncherSingleton.Instance.AddSoMachineClient(soMachineId, launcher);
            launcher.Heartbeat = () => LauncherSingleton.Instance.ResetSoMachineOneAliveCounter(soMachineId);
            return soMachineId;
        }

        /// <summary>
        /// Registers an editor with an open project as OpenProject, SmbServiceDuplex.Connect and
        /// the editor's open report do; its process is the given one.
        /// </summary>
        public static Guid OpenEditor(Guid soMachineId, FakeEditor editor, int processId = 0)
        {
            var smbId = Guid.NewGuid();
            var path = NewProjectPath();
            LauncherSingleton.Instance.AddSmbApp(smbId, soMachineId, path);
            LauncherSingleton.Instance.SetSmbProcessId(smbId, processId == 0 ? ProcessId : processId);
            LauncherSingleton.Instance.AddSmbClient(smbId, editor);
            new SmbServiceDuplex().NotifyOpenProjectResult(smbId, Guid.NewGuid(), ResponseCode.Success, path, "TM221");
            return smbId;
        }

        /// <summary>
        /// Drops the launcher's editors, whose process is this one, without killing them.
        /// </summary>
        public static void RemoveEditors(Guid soMachineId)
        {
            foreach (var smbId in LauncherSingleton.Instance.GetSmbAppsIds(soMachineId))
            {
                LauncherSingleton.Instance.RemoveSmbClient(smbId);
            }
        }
    }
}

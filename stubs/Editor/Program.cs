// Stand-in for the editor that the gateway starts, one process per project. The project file
// holds the device type and nothing else.
namespace Editor
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.ServiceModel;
    using JaldeMex.Automation.SoMachineBasic.Communication.SoMachineWcfContracts;
    using JaldeMex.Automation.SoMachineBasic.Communication.SoMachineWcfContracts.Models;

    /// <summary>
    /// Editor /guid= /file="..." /corId= /smbId= [/device= /new] [/uilanguage="..."]: opens or
    /// creates the project, reports it to the gateway and serves the gateway's requests until
    /// the project is closed.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Exit code of a start that failed
        /// </summary>
        private const int StartupFailedWithoutBeep = -5;

        public static int Main(string[] args)
        {
            var options = args.Where(arg => arg.StartsWith("/"))
                .Select(arg => arg.Substring(1).Split(new[] { '=' }, 2))
                .ToDictionary(pair => pair[0], pair => pair.Length > 1 ? pair[1].Trim('"') : string.Empty);
            var smbId = Guid.Parse(options["smbId"]);
            var correlationId = Guid.Parse(options["corId"]);
            var path = options["file"];
            var isNew = options.ContainsKey("new");
            if (!isNew && !File.Exists(path))
            {
                return StartupFailedWithoutBeep;
            }

            var project = new EditorProject(smbId, path, isNew ? options["device"] : File.ReadAllText(path).Trim(), isNew);
            var factory = new DuplexChannelFactory<ISmbServiceDuplex>(new InstanceContext(project), "SmbServiceDuplex");
            var gateway = factory.CreateChannel();
            project.Gateway = gateway;
            gateway.Connect(smbId, Process.GetCurrentProcess().Id);
            if (isNew)
            {
                gateway.NotifyCreateProjectResult(smbId, correlationId, ResponseCode.Success, path, project.DeviceType);
            }
            else
            {
                gateway.NotifyOpenProjectResult(smbId, correlationId, ResponseCode.Success, path, project.DeviceType);
            }

            while (!project.Closed.WaitOne(1000))
            {
                gateway.IsAlive(smbId);
            }

            return 0;
        }
    }
}

/*
 * Lets a debugger client register with the gateway over a duplex WCF channel and query the
 * connected launchers and their SoMachineBasic applications.
 */
namespace JaldeMex.Automation.SoMachineBasic.Communication.SoMachineWcfContracts
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.ServiceModel;
    using Models;

    /// <summary>
    /// Channel of the debugger clients that watch the gateway
    /// </summary>
    [ServiceContract(CallbackContract = typeof(ILauncherDebuggerDuplexCallback))]
    public interface ILauncherDebuggerDuplex
    {
        [OperationContract]
        void Connect();

        [OperationContract]
        bool Disconnect();

        [OperationContract]
        bool IsAlive();

        [OperationContract]
        List<Guid> GetLauncherApplications();

        /// <summary>
        /// Each value records the launcher that started that SoMachineBasic application, its
        /// project path, process id, device type and dirty flag.
        /// </summary>
        [OperationContract]
        ConcurrentDictionary<Guid, SoMachineBasicApp> GetSmbLauncherAssociations();
    }
}

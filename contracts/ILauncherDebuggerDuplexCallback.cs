/*
 * One-way callbacks by which the gateway pushes launcher connection changes and operation
 * responses to a debugger client, without waiting for the client to process them.
 */
namespace JaldeMex.Automation.SoMachineBasic.Communication.SoMachineWcfContracts
{
    using System;
    using System.ServiceModel;
    using Models;

    /// <summary>
    /// Notifications that the gateway sends to a debugger client
    /// </summary>
    public interface ILauncherDebuggerDuplexCallback
    {
        [OperationContract(IsOneWay = true)]
        void SetNewLauncherApplicationConnected(Guid soMachineId);

        [OperationContract(IsOneWay = true)]
        void SetLauncherApplicationDisconnected(Guid soMachineId);

        [OperationContract(IsOneWay = true)]
        void SendNotification(OperationResponse response);
    }
}

namespace JaldeMex.Automation.SoMachineBasic.Communication.SoMachineWcfContracts
{
    using System.ServiceModel;
    using Models;

    /// <summary>
    /// Notifications that the gateway sends to a SoMachineOne launcher
    /// </summary>
    public interface ILauncherServiceDuplexCallback
    {
        [OperationContract(IsOneWay = true)]
        void SendNotification(OperationResponse response);
    }
}

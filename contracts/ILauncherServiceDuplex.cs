namespace JaldeMex.Automation.SoMachineBasic.Communication.SoMachineWcfContracts
{
    using System;
    using System.ServiceModel;

    /// <summary>
    /// Registration, heart beat and notification channel of a SoMachineOne launcher
    /// </summary>
    [ServiceContract(CallbackContract = typeof(ILauncherServiceDuplexCallback))]
    public interface ILauncherServiceDuplex
    {
        [OperationContract]
        Guid Connect(int processId, string version, string uiLanguage);

        [OperationContract]
        bool Disconnect(Guid soMachineId);

        [OperationContract]
        bool IsAlive(Guid soMachineId);
    }
}

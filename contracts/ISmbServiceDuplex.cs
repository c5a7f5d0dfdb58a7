/*
 * Duplex WCF contract a SoMachineBasic application uses to register under its own id and process
 * id and to send heart beats. It also reports saves, modifications, closing, and open or create
 * results to the gateway, which sends it requests through ISmbServiceDuplexCallback.
 */
namespace JaldeMex.Automation.SoMachineBasic.Communication.SoMachineWcfContracts
{
    using System;
    using System.ServiceModel;
    using Models;

    /// <summary>
    /// Registration, heart beat and reports of a SoMachineBasic application
    /// </summary>
    [ServiceContract(CallbackContract = typeof(ISmbServiceDuplexCallback))]
    public interface ISmbServiceDuplex
    {
        [OperationContract]
        bool Connect(Guid smbId, int pid);

        [OperationContract]
        bool Disconnect(Guid smbId);

        [OperationContract]
        bool IsAlive(Guid smbId);

        [OperationContract]
        void NotifyProjectSaved(Guid smbId, ResponseCode responseCode, string projectFilePath);

        [OperationContract]
        void NotifyProjectDirty(Guid smbId);

        [OperationContract]
        void NotifyClientClosed(Guid smbId);

        /// <summary>
        /// The correlation id lets the gateway match this result to the launcher's OpenProject
        /// request.
        /// </summary>
        [OperationContract]
        void NotifyOpenProjectResult(Guid smbId, Guid correlationId, ResponseCode responseCode, string projectFileFullPath, string deviceType);

        [OperationContract]
        void NotifyCreateProjectResult(Guid smbId, Guid correlationId, ResponseCode responseCode, string projectFileFullPath, string deviceName);
    }
}

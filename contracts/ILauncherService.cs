/*
 * Request/reply WCF contract a SoMachineOne launcher calls to open, create, save, close and query
 * SoMachineBasic projects. Each call carries the caller's correlation id, and every
 * OperationResponse is built with one, so the launcher can match the immediate response and any
 * later result sent through ILauncherServiceDuplexCallback to its request. Calls on one editor
 * take its smbId, while calls on the whole launcher take the soMachineId.
 */
namespace JaldeMex.Automation.SoMachineBasic.Communication.SoMachineWcfContracts
{
    using System;
    using System.ServiceModel;
    using Models;

    /// <summary>
    /// Operations that a SoMachineOne launcher asks the gateway for. Each returns at once, mostly
    /// with OperationPending; the final result comes through ILauncherServiceDuplexCallback.
    /// </summary>
    [ServiceContract]
    public interface ILauncherService
    {
        [OperationContract]
        OperationResponse OpenProject(Guid soMachineId, Guid correlationId, string projectFullPath);

        [OperationContract]
        OperationResponse CreateProject(Guid soMachineId, Guid correlationId, string projectFullPath, string deviceType);

        /// <summary>
        /// Acts on all SoMachineBasic applications of the launcher, unlike SaveProject, which takes
        /// the id of one application.
        /// </summary>
        [OperationContract]
        OperationResponse SaveProjects(Guid soMachineId, Guid correlationId);

        [OperationContract]
        OperationResponse SaveProject(Guid smbId, Guid correlationId);

        [OperationContract]
        OperationResponse SaveProjectAs(Guid smbId, Guid correlationId, string newProjectFullPath);

        [OperationContract]
        OperationResponse CloseAllProjects(Guid soMachineId, Guid correlationId);

        [OperationContract]
        OperationResponse CloseProject(Guid smbId, Guid correlationId);

        [OperationContract]
        OperationResponse ChangeDeviceType(Guid smbId, Guid correlationId, string newDeviceType);

        [OperationContract]
        OperationResponse ShowDevice(Guid smbId, Guid correlationId);

        [OperationContract]
        OperationResponse GetDeviceType(Guid smbId, Guid correlationId);

        [OperationContract]
        OperationResponse GetProjectState(Guid smbId, Guid correlationId);
    }
}

/*
 * Requests the gateway sends to a SoMachineBasic application. None is one-way, so each call waits
 * until the application returns its code, flag, device type or project state.
 */
namespace JaldeMex.Automation.SoMachineBasic.Communication.SoMachineWcfContracts
{
    using System.IO;
    using System.ServiceModel;
    using Models;

    /// <summary>
    /// Requests that the gateway sends to a SoMachineBasic application
    /// </summary>
    public interface ISmbServiceDuplexCallback
    {
        [OperationContract]
        ResponseCode SaveProject();

        [OperationContract]
        ResponseCode SaveProjectAs(FileInfo file);

        [OperationContract]
        ResponseCode CloseProject();

        [OperationContract]
        ResponseCode ChangeDeviceType(string newDeviceType);

        [OperationContract]
        bool ShowDevice();

        /// <summary>
        /// Returns the device type as text, the same form ChangeDeviceType takes.
        /// </summary>
        [OperationContract]
        string GetDeviceType();

        [OperationContract]
        ProjectState GetProjectState();
    }
}

namespace JaldeMex.Automation.SoMachineBasic.Communication.SoMachineLauncherService
{
    using System;
    using System.ServiceModel;
    using System.ServiceProcess;
    using Common.CommonCore.Log;
    using SoMachineWcfContracts;
    using SoMachineWcfContracts.Models;
    using ILogger = JaldeMex.Automation.SoMachineBasic.Common.CommonCore.Log.ILogger;

    /// <summary>
    /// SmbService class.
    /// </summary>
    public class SmbServiceDuplex : ServiceBase, ISmbServiceDuplex
    {
        private readonly ILogger _logger = LoggerManager.Get("Gateway");

        /// <summary>
        /// Connect SoMachineOne to server
        /// </summary>
        /// <param name="smbId">ID of SoMachine Basic</param>
        /// <param name="pid">Process id.</param>
        /// <returns><c>true</c> if SoMachine Basic succeed connect to the server; otherwise <c>false</c>.</returns>
        public bool Connect(Guid smbId, int pid)
        {
            this._logger.LogInfo(@"SmbServiceDuplex.Connect SMB application {0} to server. Client PID = {1}", smbId, pid);

            // Only SMB ids already known to the singleton may connect; this method never creates
            // them.
            if (LauncherSingleton.Instance.SoMachineBasicExists(smbId))
            {
                // OperationContext.Current is read without a null check, unlike in
                // LauncherServiceDuplex.Connect.
                var callback = OperationContext.Current.GetCallbackChannel<ISmbServiceDuplexCallback>();
                // The process id is stored before the callback client is added, so the id already
                // has a process id when its callback is added.
                LauncherSingleton.Instance.SetSmbProcessId(smbId, pid);
                LauncherSingleton.Instance.AddSmbClient(smbId, callback);

                return true;
            }

            return false;
        }

        /// <summary>
        /// Disconnect SoMachine Basic client
        /// </summary>
        /// <param name="smbId">ID of SoMachine Basic</param>
        /// <returns><c>true</c> if succeed to disconnect; otherwise, <c>false</c></returns>
        public bool Disconnect(Guid smbId)
        {
            var result = false;

            if (LauncherSingleton.Instance.SoMachineBasicExists(smbId))
            {
                LauncherSingleton.Instance.RemoveSmbClient(smbId);
                result = true;
            }

            return result;
        }

        /// <summary>
        /// SoMachine heart beat
        /// </summary>
        /// <param name="smbId">Id of smb</param>
        /// <returns><c>true</c> if server detected heart beat; otherwise, <c>false</c>.</returns>
        public bool IsAlive(Guid smbId)
        {
            Console.WriteLine(string.Format("Received heart beat from SMB '{0}'", smbId));

            return LauncherSingleton.Instance.ResetSmbAliveCounter(smbId);
        }

        #region SaveProject

        /// <summary>
        /// Notify project file saved
        /// </summary>
        /// <param name="smbId">The SoMachine Basic Id</param>
        /// <param name="responseCode">The response code.</param>
        /// <param name="projectFilePath">SoMachine one project file path.</param>
        public void NotifyProjectSaved(Guid smbId, ResponseCode responseCode, string projectFilePath)
        {
            if (LauncherSingleton.Instance.SoMachineBasicExists(smbId))
            {
                // A save notification clears the dirty flag even when the response code is a
                // failure.
                LauncherSingleton.Instance.SetSmbIsDirty(smbId, false);
                var somachineOneId = LauncherSingleton.Instance.GetSoMachineOneFromSoMachineBasic(smbId);
                // An SMB not linked to a SoMachineOne instance still has its state updated, but
                // the result is not passed on.
                if (!somachineOneId.Equals(Guid.Empty))
                {
                    LauncherSingleton.Instance.UpdateSavingStatus(somachineOneId, smbId, responseCode, projectFilePath);
                }
            }
        }
        #endregion

        #region Project Dirty
        /// <summary>
        /// Notifies the project dirty.
        /// </summary>
        /// <param name="smbId">The smb id.</param>
        public void NotifyProjectDirty(Guid smbId)
        {
            if (LauncherSingleton.Instance.SoMachineBasicExists(smbId))
            {
                // The dirty flag is set locally before it is passed on, so the local state is
                // updated even when no linked SoMachineOne exists.
                LauncherSingleton.Instance.SetSmbIsDirty(smbId, true);
                var somachineOneId = LauncherSingleton.Instance.GetSoMachineOneFromSoMachineBasic(smbId);
                if (!somachineOneId.Equals(Guid.Empty))
                {
                    LauncherSingleton.Instance.SetProjectDirty(somachineOneId, smbId);
                }
            }
        }
        #endregion

        #region Closing Status
        /// <summary>
        /// Notifies the client closed.
        /// </summary>
        /// <param name="smbId">The smb id.</param>
        public void NotifyClientClosed(Guid smbId)
        {
            if (LauncherSingleton.Instance.SoMachineBasicExists(smbId))
            {
                var somachineOneId = LauncherSingleton.Instance.GetSoMachineOneFromSoMachineBasic(smbId);
                if (!somachineOneId.Equals(Guid.Empty))
                {
                    // A client-closed notice always reports Closed to the linked SoMachineOne.
                    LauncherSingleton.Instance.UpdateClosingStatus(somachineOneId, smbId, ClosingStatus.Closed);
                }
            }

            // The client is removed even when the SMB id is unknown, so the removal does not
            // depend on the existence check above.
            LauncherSingleton.Instance.RemoveSmbClient(smbId);
        }
        #endregion

        #region OpenProject
        /// <summary>
        /// Notifies the open project result.
        /// </summary>
        /// <param name="smbId">The SoMachine Basic Id.</param>
        /// <param name="correlationId">The correlation id.</param>
        /// <param name="responseCode">The response code.</param>
        /// <param name="projectFileFullPath">The project file full path.</param>
        /// <param name="deviceType">The name of the device type.</param>
        public void NotifyOpenProjectResult(Guid smbId, Guid correlationId, ResponseCode responseCode, string projectFileFullPath, string deviceType)
        {
            if (LauncherSingleton.Instance.SoMachineBasicExists(smbId))
            {
                // The SMB process id is sent with the open result so the SoMachineOne side
                // receives it with the result.
                int processId = LauncherSingleton.Instance.GetSmbProcessId(smbId);
                var somachineOneId = LauncherSingleton.Instance.GetSoMachineOneFromSoMachineBasic(smbId);
                if (!somachineOneId.Equals(Guid.Empty))
                {
                    // The correlation id links this result to the queued open request.
                    LauncherSingleton.Instance.UpdateOpenProjectResult(somachineOneId, smbId, correlationId, responseCode, projectFileFullPath, deviceType, processId);
                }
            }
        }
        #endregion

        #region CreateProject
        /// <summary>
        /// Notifies the create project result.
        /// </summary>
        /// <param name="smbId">The SoMachine Basic Id.</param>
        /// <param name="correlationId">The correlation id.</param>
        /// <param name="responseCode">The response code.</param>
        /// <param name="projectFileFullPath">The project file full path.</param>
        /// <param name="deviceName">The name of the device.</param>
        public void NotifyCreateProjectResult(Guid smbId, Guid correlationId, ResponseCode responseCode, string projectFileFullPath, string deviceName)
        {
            if (LauncherSingleton.Instance.SoMachineBasicExists(smbId))
            {
                // As with open, the SMB process id is sent along with the create result.
                int processId = LauncherSingleton.Instance.GetSmbProcessId(smbId);
                var somachineOneId = LauncherSingleton.Instance.GetSoMachineOneFromSoMachineBasic(smbId);
                if (!somachineOneId.Equals(Guid.Empty))
                {
                    // The correlation id links this result to the queued create request.
                    LauncherSingleton.Instance.UpdateCreateProjectResult(somachineOneId, smbId, correlationId, responseCode, projectFileFullPath, deviceName, processId);
                }
            }
        }
        #endregion
    }
}

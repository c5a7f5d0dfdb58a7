/*
 * Accepts WCF requests to open, create, save, close and query MachineExpertBasic projects for a
 * SoMachineOne client, answering at once and handing the real work to a per-application queue held
 * by LauncherSingleton. Each public contract method first returns any result already stored for
 * its correlation id, then validates the SoMachineOne or SMB id, queues a private ...Operation
 * delegate and returns a pending or error response. The queued delegates either start a new
 * MachineExpertBasic process through RunAsHelper, after instance-limit, file and version checks,
 * or call the running instance through its duplex callback. They write their outcome back into the
 * singleton's result store under the same correlation id. Helper exit codes come back through
 * static event handlers, and the service behaviour makes one instance serve every call, so shared
 * state lives in LauncherSingleton and GatewaySettings.
 */
namespace JaldeMex.Automation.SoMachineBasic.Communication.SoMachineLauncherService
{
    using System;
    using System.Collections.Specialized;
    using System.ComponentModel;
    using System.Configuration;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.ServiceModel;
    using System.ServiceProcess;
    using JaldeMex.Automation.SoMachineBasic.Common.CommonCore.Log;
    using JaldeMex.Automation.SoMachineBasic.Common.CommonHelper;
    using JaldeMex.Automation.SoMachineBasic.Communication.SoMachineWcfContracts;
    using JaldeMex.Automation.SoMachineBasic.Communication.SoMachineWcfContracts.Models;
    using JaldeMex.Automation.SoMachineBasic.Services.ProcessExecutionExtension;

    /// <summary>
    /// Service class implementing ILauncherService contract
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class LauncherService : ServiceBase, ILauncherService
    {
        /// <summary>
        /// Logger obtained once under the "Gateway" name and used by the instance methods; the
        /// static handlers and helpers further down don't use it, and CheckVersion logs through
        /// this.LogWarn instead.
        /// </summary>
        private readonly ILogger _logger = LoggerManager.Get("Gateway");

        /// <summary>
        /// Constructor of LauncherService
        /// </summary>
        public LauncherService()
        {
            // Reads the instance limit from app settings into the shared GatewaySettings. A
            // numeric value such as "3" becomes the limit. A non-numeric value such as "abc"
            // becomes -1, which StartSoMachineBasic treats as no limit. A missing or empty setting
            // leaves the current GatewaySettings value untouched.
            var maxInstanceCount = ConfigurationManager.AppSettings["MaxMachineExpertBasicInstancesAllowed"];
            if (!string.IsNullOrEmpty(maxInstanceCount))
            {
                int instanceCount;
                if (int.TryParse(maxInstanceCount, out instanceCount))
                {
                    GatewaySettings.MaxSmbInstancesAllowed = instanceCount;
                }
                else
                {
                    GatewaySettings.MaxSmbInstancesAllowed = -1;
                }
            }

            // The executable is looked for first in the current working directory. Only when
            // MainApplicationExe is absent there does the configured MainApplicationPath take
            // over, and that fallback is not checked here; StartSoMachineBasic checks the file
            // before each launch. Path.Combine throws if the MainApplicationExe setting is
            // missing, so construction then fails.
            GatewaySettings.SoMachineBasicPath = Directory.GetCurrentDirectory();
            GatewaySettings.SoMachineBasicExeFullPath = Path.Combine(GatewaySettings.SoMachineBasicPath, ConfigurationManager.AppSettings["MainApplicationExe"]);
            if (!File.Exists(GatewaySettings.SoMachineBasicExeFullPath))
            {
                GatewaySettings.SoMachineBasicPath = ConfigurationManager.AppSettings["MainApplicationPath"];
                GatewaySettings.SoMachineBasicExeFullPath = Path.Combine(GatewaySettings.SoMachineBasicPath, ConfigurationManager.AppSettings["MainApplicationExe"]);
            }

            // RunAsHelper is resolved against whichever folder was chosen above, so both
            // executables must sit in the same directory. StartSoMachineBasic checks this path
            // before every launch.
            GatewaySettings.RunAsHelperFullPath = Path.Combine(GatewaySettings.SoMachineBasicPath, ConfigurationManager.AppSettings["RunAsHelperExe"]);
        }

        /// <summary>
        /// Open project operation
        /// </summary>
        /// <param name="soMachineId">SoMachineOne Guid</param>
        /// <param name="correlationId">Correlation Guid</param>
        /// <param name="projectFullPath">Project to be opened full path</param>
        /// <returns>Operation response</returns>
        public OperationResponse OpenProject(Guid soMachineId, Guid correlationId, string projectFullPath)
        {
            // Every contract method shares this shape: deduplicate by correlation id, validate,
            // queue, store and return a response. The catch block maps transport failures into
            // faults.
            try
            {
                // A caller that repeats a request with the same correlationId gets the stored
                // result back, whether pending, failed or completed, and no second launch is
                // queued.
                var existingResult = LauncherSingleton.Instance.GetOperationResult(correlationId);
                if (existingResult != null)
                {
                    return existingResult;
                }

                // The result carries the request data, so a stored error response tells the caller
                // which project and SoMachineOne it concerned. SoMachineBasicGuid is only set
                // later, by OpenProjectOperation.
                var result = new OpenProjectResult(correlationId) { ProjectFileFullPath = projectFullPath, SoMachineOneGuid = soMachineId };

                // The SoMachineOne id must already be known to the singleton. An unknown id is
                // answered and stored as SoMachineOneNotFound before any SMB id is created.
                if (!LauncherSingleton.Instance.SoMachineOneExists(soMachineId))
                {
                    result.ResponseCode = ResponseCode.SoMachineOneNotFound;
                    LauncherSingleton.Instance.AddOrReplaceResult(correlationId, result);
                    return result;
                }

                // A path that is already open is refused, and the refusal is stored under the
                // correlation id, so a retry gets the same answer without a second check.
                if (LauncherSingleton.Instance.IsProjectAlreadyOpened(projectFullPath))
                {
                    result.ResponseCode = ResponseCode.ProjectAlreadyOpened;
                    LauncherSingleton.Instance.AddOrReplaceResult(correlationId, result);
                    return result;
                }

                // A fresh SMB id is minted here, before any process exists. It travels through the
                // launch arguments and the exit-process event args, so the started instance and
                // its exit report can be matched to this request.
                var smbId = Guid.NewGuid();
                // Registering the app with its SoMachineOne and path before queueing means the id
                // is already known to the singleton when the queued delegate runs.
                LauncherSingleton.Instance.AddSmbApp(smbId, soMachineId, projectFullPath);
                // The lambda captures the request values. The queue later runs
                // OpenProjectOperation, which either records a refused launch or returns null and
                // leaves failures to be reported after the launch.
                LauncherSingleton.Instance.PutOperationInQueue(smbId, soMachineId, correlationId, () => OpenProjectOperation(soMachineId, correlationId, projectFullPath, smbId));
                result.ResponseCode = ResponseCode.OperationPending;
                LauncherSingleton.Instance.AddOrReplaceResult(correlationId, result);
                return result;
            }
            catch (Exception e)
            {
                // TimeoutException and transport-level CommunicationExceptions are turned into a
                // plain FaultException carrying the message, so the client receives that message
                // in a fault. FaultException is excluded because it already derives from
                // CommunicationException; it reaches the bare throw below unchanged.
                if (e is System.TimeoutException || (e is CommunicationException && !(e is FaultException)))
                {
                    _logger.LogError("Handled exception '{0}'.", e);
                    throw new FaultException(e.Message);
                }

                // Any other exception is logged and rethrown with its stack intact, and WCF then
                // reports it to the client according to its own fault settings.
                _logger.LogError(string.Format("Unexpected exception '{0}'.", e));
                throw;
            }
        }

        /// <summary>
        /// Create project operation
        /// </summary>
        /// <param name="soMachineId">SoMachineOne Guid</param>
        /// <param name="correlationId">Correlation Guid</param>
        /// <param name="projectFullPath">Project to be opened full path</param>
        /// <param name="deviceType">Device type</param>
        /// <returns>Operation response</returns>
        public OperationResponse CreateProject(Guid soMachineId, Guid correlationId, string projectFullPath, string deviceType)
        {
            try
            {
                var existingResult = LauncherSingleton.Instance.GetOperationResult(correlationId);
                if (existingResult != null)
                {
                    return existingResult;
                }

                // DeviceType is stored with the request, so both the immediate response and a
                // later replay for this correlationId report the device that was asked for.
                var result = new CreateProjectResult(correlationId) { SoMachineOneGuid = soMachineId, ProjectFileFullPath = projectFullPath, DeviceType = deviceType };

                if (!LauncherSingleton.Instance.SoMachineOneExists(soMachineId))
                {
                    result.ResponseCode = ResponseCode.SoMachineOneNotFound;
                    LauncherSingleton.Instance.AddOrReplaceResult(correlationId, result);
                    return result;
                }

                // The check is on the path alone, not on whether the file exists yet, so creating
                // a project at a path some instance already has open is refused like a second
                // open.
                if (LauncherSingleton.Instance.IsProjectAlreadyOpened(projectFullPath))
                {
                    result.ResponseCode = ResponseCode.ProjectAlreadyOpened;
                    LauncherSingleton.Instance.AddOrReplaceResult(correlationId, result);
                    return result;
                }

                var smbId = Guid.NewGuid();
                LauncherSingleton.Instance.AddSmbApp(smbId, soMachineId, projectFullPath);
                // CreateProjectOperation adds the device type and the /new switch to the launch
                // command line; otherwise the queued flow matches OpenProject.
                LauncherSingleton.Instance.PutOperationInQueue(smbId, soMachineId, correlationId, () => CreateProjectOperation(soMachineId, correlationId, projectFullPath, deviceType, smbId));
                result.ResponseCode = ResponseCode.OperationPending;
                LauncherSingleton.Instance.AddOrReplaceResult(correlationId, result);
                return result;
            }
            catch (Exception e)
            {
                if (e is System.TimeoutException || (e is CommunicationException && !(e is FaultException)))
                {
                    _logger.LogError("Handled exception '{0}'.", e);
                    throw new FaultException(e.Message);
                }

                _logger.LogError(string.Format("Unexpected exception '{0}'.", e));
                throw;
            }
        }

        /// <summary>
        /// Save all projects operation
        /// </summary>
        /// <param name="soMachineId">SoMachineOne Guid</param>
        /// <param name="correlationId">Correlation Guid</param>
        /// <returns>Operation response</returns>
        public OperationResponse SaveProjects(Guid soMachineId, Guid correlationId)
        {
            try
            {
                var existingResult = LauncherSingleton.Instance.GetOperationResult(correlationId);
                if (existingResult != null)
                {
                    return existingResult;
                }

                // This result object only serves the not-found reply. On the normal path it is
                // replaced by the one InitSavingAllStatus builds.
                var result = new SaveProjectsResult(correlationId) { SoMachineOneGuid = soMachineId };

                if (!LauncherSingleton.Instance.SoMachineOneExists(soMachineId))
                {
                    result.ResponseCode = ResponseCode.SoMachineOneNotFound;
                    LauncherSingleton.Instance.AddOrReplaceResult(correlationId, result);
                    return result;
                }

                // Guid.Empty is passed as the SMB id because the save covers all applications of
                // this SoMachineOne. Initialising the saving status before queueing keeps it ahead
                // of any UpdateSavingStatus call made by the queued per-application saves.
                result = LauncherSingleton.Instance.InitSavingAllStatus(soMachineId, Guid.Empty, correlationId);
                // Each application of this SoMachineOne gets its own queued save, all under the
                // same correlationId. If there are none, nothing is queued and the initialised
                // result is stored and returned as is.
                var smbApps = LauncherSingleton.Instance.GetSmbAppsIds(soMachineId);
                foreach (Guid smbApp in smbApps)
                {
                    // Since C# 5 the foreach variable is a fresh variable per iteration, so each
                    // lambda saves its own application rather than the last one.
                    LauncherSingleton.Instance.PutOperationInQueue(smbApp, soMachineId, correlationId, () => SaveOneProjectOperation(soMachineId, smbApp));
                }

                LauncherSingleton.Instance.AddOrReplaceResult(correlationId, result);
                return result;
            }
            catch (Exception e)
            {
                if (e is System.TimeoutException || (e is CommunicationException && !(e is FaultException)))
                {
                    _logger.LogError("Handled exception '{0}'.", e);
                    throw new FaultException(e.Message);
                }

                _logger.LogError(string.Format("Unexpected exception '{0}'.", e));
                throw;
            }
        }

        /// <summary>
        /// Save project operation
        /// </summary>
        /// <param name="smbId">SoMachineBasic Guid</param>
        /// <param name="correlationId">Correlation Guid</param>
        /// <returns>Operation response</returns>
        public OperationResponse SaveProject(Guid smbId, Guid correlationId)
        {
            try
            {
                var existingResult = LauncherSingleton.Instance.GetOperationResult(correlationId);
                if (existingResult != null)
                {
                    return existingResult;
                }

                // Operations addressed to one application validate the SMB id first and then need
                // its SoMachineOne, because the status initialisation and the queue both take that
                // pair.
                var result = new SaveProjectResult(correlationId) { SoMachineBasicGuid = smbId };
                if (!LauncherSingleton.Instance.SoMachineBasicExists(smbId))
                {
                    result.ResponseCode = ResponseCode.MachineExpertBasicNotFound;
                    LauncherSingleton.Instance.AddOrReplaceResult(correlationId, result);
                    return result;
                }

                // Guid.Empty from the lookup means the application is known but not tied to any
                // SoMachineOne, and that case is reported as SoMachineOneNotFound.
                var soMachineOneId = LauncherSingleton.Instance.GetSoMachineOneFromSoMachineBasic(smbId);
                if (soMachineOneId.Equals(Guid.Empty))
                {
                    result.ResponseCode = ResponseCode.SoMachineOneNotFound;
                    LauncherSingleton.Instance.AddOrReplaceResult(correlationId, result);
                    return result;
                }

                result.SoMachineOneGuid = soMachineOneId;
                // The status is initialised before the save is queued, so it comes before any
                // UpdateSavingStatus from SaveProjectOperation.
                LauncherSingleton.Instance.InitSavingOneStatus(soMachineOneId, smbId, correlationId);
                LauncherSingleton.Instance.PutOperationInQueue(smbId, soMachineOneId, correlationId, () => SaveProjectOperation(smbId, correlationId));
                result.ResponseCode = ResponseCode.OperationPending;
                // The pending reply goes back to the caller directly. The queued operation stores
                // a result under correlationId only when the save fails or is refused.
                return result;
            }
            catch (Exception e)
            {
                if (e is System.TimeoutException || (e is CommunicationException && !(e is FaultException)))
                {
                    _logger.LogError("Handled exception '{0}'.", e);
                    throw new FaultException(e.Message);
                }

                _logger.LogError(string.Format("Unexpected exception '{0}'.", e));
                throw;
            }
        }

        /// <summary>
        /// Save project as operation
        /// </summary>
        /// <param name="smbId">SoMachineBasic Guid</param>
        /// <param name="correlationId">Correlation Guid</param>
        /// <param name="newProjectFullPath">New project file path</param>
        /// <returns>Operation response</returns>
        public OperationResponse SaveProjectAs(Guid smbId, Guid correlationId, string newProjectFullPath)
        {
            try
            {
                var existingResult = LauncherSingleton.Instance.GetOperationResult(correlationId);
                if (existingResult != null)
                {
                    return existingResult;
                }

                // The new path travels with the result, so the reply names the target file and not
                // the file currently open.
                var result = new SaveProjectAsResult(correlationId) { SoMachineBasicGuid = smbId, ProjectFileFullPath = newProjectFullPath };
                if (!LauncherSingleton.Instance.SoMachineBasicExists(smbId))
                {
                    result.ResponseCode = ResponseCode.MachineExpertBasicNotFound;
                    LauncherSingleton.Instance.AddOrReplaceResult(correlationId, result);
                    return result;
                }

                var soMachineOneId = LauncherSingleton.Instance.GetSoMachineOneFromSoMachineBasic(smbId);
                if (soMachineOneId.Equals(Guid.Empty))
                {
                    result.ResponseCode = ResponseCode.SoMachineOneNotFound;
                    LauncherSingleton.Instance.AddOrReplaceResult(correlationId, result);
                    return result;
                }

                result.SoMachineOneGuid = soMachineOneId;
                // Unlike the plain save, the new path is also handed to the status initialisation.
                LauncherSingleton.Instance.InitSavingOneAsStatus(soMachineOneId, smbId, correlationId, newProjectFullPath);
                LauncherSingleton.Instance.PutOperationInQueue(smbId, soMachineOneId, correlationId, () => SaveProjectAsOperation(smbId, correlationId, newProjectFullPath));
                result.ResponseCode = ResponseCode.OperationPending;
                // As with SaveProject, the pending reply is returned directly.
                // SaveProjectAsOperation stores a result only on failure or refusal.
                return result;
            }
            catch (Exception e)
            {
                if (e is System.TimeoutException || (e is CommunicationException && !(e is FaultException)))
                {
                    _logger.LogError("Handled exception '{0}'.", e);
                    throw new FaultException(e.Message);
                }

                _logger.LogError(string.Format("Unexpected exception '{0}'.", e));
                throw;
            }
        }

        /// <summary>
        /// Close all projects operation
        /// </summary>
        /// <param name="soMachineId">SoMachineOne Guid</param>
        /// <param name="correlationId">Correlation Guid</param>
        /// <returns>Operation response</returns>
        public OperationResponse CloseAllProjects(Guid soMachineId, Guid correlationId)
        {
            try
            {
                var existingResult = LauncherSingleton.Instance.GetOperationResult(correlationId);
                if (existingResult != null)
                {
                    return existingResult;
                }

                var result = new CloseProjectsResult(correlationId) { SoMachineOneGuid = soMachineId };

                if (!LauncherSingleton.Instance.SoMachineOneExists(soMachineId))
                {
                    result.ResponseCode = ResponseCode.SoMachineOneNotFound;
                    LauncherSingleton.Instance.AddOrReplaceResult(correlationId, result);
                    return result;
                }

                // Mirrors SaveProjects: Guid.Empty as the SMB id marks a close of all
                // applications, and the closing status is set up before the per-application closes
                // are queued.
                result = LauncherSingleton.Instance.InitClosingAllStatus(soMachineId, Guid.Empty, correlationId);
                var smbApps = LauncherSingleton.Instance.GetSmbAppsIds(soMachineId);
                foreach (Guid smbApp in smbApps)
                {
                    // Each queued CloseOneProjectOperation reports only failures, through
                    // UpdateClosingStatus keyed by this SoMachineOne and the application.
                    LauncherSingleton.Instance.PutOperationInQueue(smbApp, soMachineId, correlationId, () => CloseOneProjectOperation(soMachineId, smbApp));
                }

                LauncherSingleton.Instance.AddOrReplaceResult(correlationId, result);
                return result;
            }
            catch (Exception e)
            {
                if (e is System.TimeoutException || (e is CommunicationException && !(e is FaultException)))
                {
                    _logger.LogError("Handled exception '{0}'.", e);
                    throw new FaultException(e.Message);
                }

                _logger.LogError(string.Format("Unexpected exception '{0}'.", e));
                throw;
            }
        }

        /// <summary>
        /// Close project operation
        /// </summary>
        /// <param name="smbId">SoMachineBasic Guid</param>
        /// <param name="correlationId">Correlation Guid</param>
        /// <returns>Operation response</returns>
        public OperationResponse CloseProject(Guid smbId, Guid correlationId)
        {
            try
            {
                var existingResult = LauncherSingleton.Instance.GetOperationResult(correlationId);
                if (existingResult != null)
                {
                    return existingResult;
                }

                var result = new CloseProjectResult(correlationId) { SoMachineBasicGuid = smbId };
                if (!LauncherSingleton.Instance.SoMachineBasicExists(smbId))
                {
                    result.ResponseCode = ResponseCode.MachineExpertBasicNotFound;
                    LauncherSingleton.Instance.AddOrReplaceResult(correlationId, result);
                    return result;
                }

                var soMachineOneId = LauncherSingleton.Instance.GetSoMachineOneFromSoMachineBasic(smbId);
                if (soMachineOneId.Equals(Guid.Empty))
                {
                    result.ResponseCode = ResponseCode.SoMachineOneNotFound;
                    LauncherSingleton.Instance.AddOrReplaceResult(correlationId, result);
                    return result;
                }

                result.SoMachineOneGuid = soMachineOneId;
                // The closing status is initialised before queueing, as with saves.
                // CloseProjectOperation later updates it only on failure.
                LauncherSingleton.Instance.InitClosingOneStatus(soMachineOneId, smbId, correlationId);
                LauncherSingleton.Instance.PutOperationInQueue(smbId, soMachineOneId, correlationId, () => CloseProjectOperation(smbId, correlationId));
                result.ResponseCode = ResponseCode.OperationPending;
                // Unlike the single save, the pending reply is also stored. A repeat of this
                // correlationId gets it back until, on a transport failure, the queued close
                // replaces it.
                LauncherSingleton.Instance.AddOrReplaceResult(correlationId, result);
                return result;
            }
            catch (Exception e)
            {
                if (e is System.TimeoutException || (e is CommunicationException && !(e is FaultException)))
                {
                    _logger.LogError("Handled exception '{0}'.", e);
                    throw new FaultException(e.Message);
                }

                _logger.LogError(string.Format("Unexpected exception '{0}'.", e));
                throw;
            }
        }

        /// <summary>
        /// Change device type operation
        /// </summary>
        /// <param name="smbId">SoMachineBasic Guid</param>
        /// <param name="correlationId">Correlation Guid</param>
        /// <param name="newDeviceType">New device type</param>
        /// <returns>Operation response</returns>
        public OperationResponse ChangeDeviceType(Guid smbId, Guid correlationId, string newDeviceType)
        {
            try
            {
                var existingResult = LauncherSingleton.Instance.GetOperationResult(correlationId);
                if (existingResult != null)
                {
                    return existingResult;
                }

                // Device and state operations need no status initialisation. Their queued
                // operations store their own result on every path that returns, replacing this
                // pending one.
                var result = new ChangeDeviceTypeResult(correlationId) { SoMachineBasicGuid = smbId, NewDeviceType = newDeviceType };
                if (!LauncherSingleton.Instance.SoMachineBasicExists(smbId))
                {
                    result.ResponseCode = ResponseCode.MachineExpertBasicNotFound;
                    LauncherSingleton.Instance.AddOrReplaceResult(correlationId, result);
                    return result;
                }

                var soMachineOneId = LauncherSingleton.Instance.GetSoMachineOneFromSoMachineBasic(smbId);
                if (soMachineOneId.Equals(Guid.Empty))
                {
                    result.ResponseCode = ResponseCode.SoMachineOneNotFound;
                    LauncherSingleton.Instance.AddOrReplaceResult(correlationId, result);
                    return result;
                }

                LauncherSingleton.Instance.PutOperationInQueue(smbId, soMachineOneId, correlationId, () => ChangeDeviceTypeOperation(smbId, correlationId, newDeviceType));
                result.SoMachineOneGuid = soMachineOneId;
                result.ResponseCode = ResponseCode.OperationPending;
                LauncherSingleton.Instance.AddOrReplaceResult(correlationId, result);
                return result;
            }
            catch (Exception e)
            {
                if (e is System.TimeoutException || (e is CommunicationException && !(e is FaultException)))
                {
                    _logger.LogError("Handled exception '{0}'.", e);
                    throw new FaultException(e.Message);
                }

                _logger.LogError(string.Format("Unexpected exception '{0}'.", e));
                throw;
            }
        }

        /// <summary>
        /// Show device operation
        /// </summary>
        /// <param name="smbId">SoMachineBasic Guid</param>
        /// <param name="correlationId">Correlation Guid</param>
        /// <returns>Operation response</returns>
        public OperationResponse ShowDevice(Guid smbId, Guid correlationId)
        {
            try
            {
                var existingResult = LauncherSingleton.Instance.GetOperationResult(correlationId);
                if (existingResult != null)
                {
                    return existingResult;
                }

                // ShowDevice follows the same validate-and-queue flow as ChangeDeviceType. Its
                // queued operation turns the callback's boolean into OperationAccepted or
                // OperationFailed.
                var result = new ShowDeviceResult(correlationId) { SoMachineBasicGuid = smbId };
                if (!LauncherSingleton.Instance.SoMachineBasicExists(smbId))
                {
                    result.ResponseCode = ResponseCode.MachineExpertBasicNotFound;
                    LauncherSingleton.Instance.AddOrReplaceResult(correlationId, result);
                    return result;
                }

                var soMachineOneId = LauncherSingleton.Instance.GetSoMachineOneFromSoMachineBasic(smbId);
                if (soMachineOneId.Equals(Guid.Empty))
                {
                    result.ResponseCode = ResponseCode.SoMachineOneNotFound;
                    LauncherSingleton.Instance.AddOrReplaceResult(correlationId, result);
                    return result;
                }

                LauncherSingleton.Instance.PutOperationInQueue(smbId, soMachineOneId, correlationId, () => ShowDeviceOperation(smbId, correlationId));
                result.SoMachineOneGuid = soMachineOneId;
                result.ResponseCode = ResponseCode.OperationPending;
                LauncherSingleton.Instance.AddOrReplaceResult(correlationId, result);
                return result;
            }
            catch (Exception e)
            {
                if (e is System.TimeoutException || (e is CommunicationException && !(e is FaultException)))
                {
                    _logger.LogError("Handled exception '{0}'.", e);
                    throw new FaultException(e.Message);
                }

                _logger.LogError(string.Format("Unexpected exception '{0}'.", e));
                throw;
            }
        }

        /// <summary>
        /// Get device type operation
        /// </summary>
        /// <param name="smbId">SoMachineBasic Guid</param>
        /// <param name="correlationId">Correlation Guid</param>
        /// <returns>Operation response</returns>
        public OperationResponse GetDeviceType(Guid smbId, Guid correlationId)
        {
            try
            {
                var existingResult = LauncherSingleton.Instance.GetOperationResult(correlationId);
                if (existingResult != null)
                {
                    return existingResult;
                }

                // The device type itself is filled in only by GetDeviceTypeOperation; this pending
                // result carries none.
                var result = new GetDeviceTypeResult(correlationId) { SoMachineBasicGuid = smbId };
                if (!LauncherSingleton.Instance.SoMachineBasicExists(smbId))
                {
                    result.ResponseCode = ResponseCode.MachineExpertBasicNotFound;
                    LauncherSingleton.Instance.AddOrReplaceResult(correlationId, result);
                    return result;
                }

                var soMachineOneId = LauncherSingleton.Instance.GetSoMachineOneFromSoMachineBasic(smbId);
                if (soMachineOneId.Equals(Guid.Empty))
                {
                    result.ResponseCode = ResponseCode.SoMachineOneNotFound;
                    LauncherSingleton.Instance.AddOrReplaceResult(correlationId, result);
                    return result;
                }

                LauncherSingleton.Instance.PutOperationInQueue(smbId, soMachineOneId, correlationId, () => GetDeviceTypeOperation(smbId, correlationId));
                result.SoMachineOneGuid = soMachineOneId;
                result.ResponseCode = ResponseCode.OperationPending;
                LauncherSingleton.Instance.AddOrReplaceResult(correlationId, result);
                return result;
            }
            catch (Exception e)
            {
                if (e is System.TimeoutException || (e is CommunicationException && !(e is FaultException)))
                {
                    _logger.LogError("Handled exception '{0}'.", e);
                    throw new FaultException(e.Message);
                }

                _logger.LogError(string.Format("Unexpected exception '{0}'.", e));
                throw;
            }
        }

        /// <summary>
        /// Get project state operation
        /// </summary>
        /// <param name="smbId">SoMachineBasic Guid</param>
        /// <param name="correlationId">Correlation Guid</param>
        /// <returns>Operation response</returns>
        public OperationResponse GetProjectState(Guid smbId, Guid correlationId)
        {
            try
            {
                var existingResult = LauncherSingleton.Instance.GetOperationResult(correlationId);
                if (existingResult != null)
                {
                    return existingResult;
                }

                // ProjectState stays unset in the pending reply. GetProjectStateOperation stores
                // the replacement, with the state read from the running instance.
                var result = new GetProjectStateResult(correlationId) { SoMachineBasicGuid = smbId };
                if (!LauncherSingleton.Instance.SoMachineBasicExists(smbId))
                {
                    result.ResponseCode = ResponseCode.MachineExpertBasicNotFound;
                    LauncherSingleton.Instance.AddOrReplaceResult(correlationId, result);
                    return result;
                }

                var soMachineOneId = LauncherSingleton.Instance.GetSoMachineOneFromSoMachineBasic(smbId);
                if (soMachineOneId.Equals(Guid.Empty))
                {
                    result.ResponseCode = ResponseCode.SoMachineOneNotFound;
                    LauncherSingleton.Instance.AddOrReplaceResult(correlationId, result);
                    return result;
                }

                LauncherSingleton.Instance.PutOperationInQueue(smbId, soMachineOneId, correlationId, () => GetProjectStateOperation(smbId, correlationId));
                result.SoMachineOneGuid = soMachineOneId;
                result.ResponseCode = ResponseCode.OperationPending;
                LauncherSingleton.Instance.AddOrReplaceResult(correlationId, result);
                return result;
            }
            catch (Exception e)
            {
                if (e is System.TimeoutException || (e is CommunicationException && !(e is FaultException)))
                {
                    _logger.LogError("Handled exception '{0}'.", e);
                    throw new FaultException(e.Message);
                }

                _logger.LogError(string.Format("Unexpected exception '{0}'.", e));
                throw;
            }
        }

        /// <summary>
        /// Open project operation (executed after LauncherService contract call)
        /// </summary>
        /// <param name="soMachineId">SoMachineOne GUID</param>
        /// <param name="correlationId">Correlation GUID</param>
        /// <param name="projectFullPath">Absolute path of project</param>
        /// <param name="smbId">SoMachineBasic GUID</param>
        /// <returns>Operation response</returns>
        private OperationResponse OpenProjectOperation(Guid soMachineId, Guid correlationId, string projectFullPath, Guid smbId)
        {
            // Runs from the queue: builds the MachineExpertBasic command line, launches through
            // StartSoMachineBasic and turns a refused launch into a stored result.
            var result = new OpenProjectResult(correlationId) { SoMachineBasicGuid = smbId, SoMachineOneGuid = soMachineId, ProjectFileFullPath = projectFullPath };
            var arguments = "/guid=" + soMachineId;
            arguments += " " + "/file=" + "\"" + projectFullPath + "\"";
            arguments += " " + "/corId=" + correlationId;
            arguments += " " + "/smbId=" + smbId;
            // The UI language switch is added, also quoted, only when the singleton holds a
            // non-empty language.
            if (!string.IsNullOrEmpty(LauncherSingleton.Instance.UiLanguage))
            {
                arguments += " " + "/uilanguage=" + "\"" + LauncherSingleton.Instance.UiLanguage + "\"";
            }

            // Passing false selects the open-project exit handler inside StartSoMachineBasic.
            var startResult = StartSoMachineBasic(soMachineId, arguments, smbId, projectFullPath, false, correlationId);
            // StartSoMachineBasic returns either OperationPending or one of the three codes
            // listed. A missing RunAsHelper also comes back as SoMachineBasicNotFound.
            switch (startResult)
            {
                case ResponseCode.SoMachineBasicNotFound:
                case ResponseCode.NotCompatibleSoMachineBasic:
                case ResponseCode.MaximumNumberOfSoMachineBasicLaunchReached:
                    result.ResponseCode = startResult;
                    // On these paths StartSoMachineBasic returned before subscribing any exit
                    // handler, so this stored refusal is the only report, and a repeat call
                    // returns it.
                    LauncherSingleton.Instance.UpdateOpenProjectResult(soMachineId, smbId, correlationId, result.ResponseCode, projectFullPath, string.Empty, 0);
                    return result;
                default:
                    // Only OperationPending reaches here, and nothing is stored. A non-zero exit
                    // of RunAsHelper is reported later by SetOpenProjectResult, while a zero exit
                    // records nothing in this class.
                    return null;
            }
        }

        /// <summary>
        /// Create project operation (executed after LauncherService contract call)
        /// </summary>
        /// <param name="soMachineId">SoMachineOne GUID</param>
        /// <param name="correlationId">Correlation GUID</param>
        /// <param name="projectFullPath">Absolute path of project</param>
        /// <param name="deviceType">Device type used to create project</param>
        /// <param name="smbId">SoMachineBasic GUID</param>
        /// <returns>Operation response</returns>
        private OperationResponse CreateProjectOperation(Guid soMachineId, Guid correlationId, string projectFullPath, string deviceType, Guid smbId)
        {
            var result = new CreateProjectResult(correlationId) { SoMachineBasicGuid = smbId, SoMachineOneGuid = soMachineId, ProjectFileFullPath = projectFullPath, DeviceType = deviceType };
            var arguments = "/guid=" + soMachineId;
            // The device type and the /new switch set creation apart: the new instance gets
            // /device=<type> and /new in addition to the open-project switches.
            arguments += " " + "/device=" + deviceType;
            arguments += " " + "/file=" + '"' + projectFullPath + '"';
            arguments += " " + "/corId=" + correlationId;
            arguments += " " + "/smbId=" + smbId;
            arguments += " " + "/new";
            if (!string.IsNullOrEmpty(LauncherSingleton.Instance.UiLanguage))
            {
                arguments += " " + "/uilanguage=" + "\"" + LauncherSingleton.Instance.UiLanguage + "\"";
            }
            
            // Passing true subscribes SetCreateProjectResult instead of the open handler, so a
            // failed helper exit is recorded as a create result.
            var startResult = StartSoMachineBasic(soMachineId, arguments, smbId, projectFullPath, true, correlationId);
            switch (startResult)
            {
                case ResponseCode.SoMachineBasicNotFound:
                case ResponseCode.NotCompatibleSoMachineBasic:
                case ResponseCode.MaximumNumberOfSoMachineBasicLaunchReached:
                    result.ResponseCode = startResult;
                    // The device type is passed to the update, so the stored refusal still names
                    // it.
                    LauncherSingleton.Instance.UpdateCreateProjectResult(soMachineId, smbId, correlationId, result.ResponseCode, projectFullPath, deviceType, 0);
                    return result;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Save project operation (executed after LauncherService contract call)
        /// </summary>
        /// <param name="smbId">SoMachineBasic GUID</param>
        /// <param name="correlationId">Correlation GUID</param>
        /// <returns>Operation response</returns>
        private OperationResponse SaveProjectOperation(Guid smbId, Guid correlationId)
        {
            _logger.LogInfo("Save project opened in SMB {0}", smbId);
            // Queued single save: asks the running instance to save over its duplex callback, and
            // stores a result only when that cannot be done.
            var result = new SaveProjectResult(correlationId) { SoMachineBasicGuid = smbId };

            // If SoMachineOne guid has already been mapped for this SoMachineBasic application
            var soMachineOneId = LauncherSingleton.Instance.GetSoMachineOneFromSoMachineBasic(smbId);
            if (!soMachineOneId.Equals(Guid.Empty))
            {
                result.SoMachineOneGuid = soMachineOneId;
            }

            // Calling SMB service
            ISmbServiceDuplexCallback callback;
            try
            {
                // No callback under this SMB id means the instance cannot be reached. The save is
                // then marked failed, with Guid.Empty in the SoMachineOne position, and the failed
                // result is stored.
                var callbackFound = LauncherSingleton.Instance.SmbClientsServiceDuplexCallbacks.TryGetValue(smbId, out callback);
                if (!callbackFound)
                {
                    _logger.LogWarn("Cannot find SMB callback {0}", smbId);
                    LauncherSingleton.Instance.UpdateSavingStatus(Guid.Empty, smbId, ResponseCode.OperationFailed);
                    result.ResponseCode = ResponseCode.OperationFailed;
                    LauncherSingleton.Instance.AddOrReplaceResult(correlationId, result);
                    return result;
                }

                // SaveProject on the callback is a synchronous call into the MachineExpertBasic
                // process, and only OperationAccepted means the save was taken on.
                result.ResponseCode = callback.SaveProject();
                if (result.ResponseCode != ResponseCode.OperationAccepted)
                {
                    // Any other code is stored as the response, with the saving status on the
                    // result set to Cancelled.
                    result.SmbSavingStatus = SavingStatus.Cancelled;
                    LauncherSingleton.Instance.AddOrReplaceResult(correlationId, result);
                    return result;
                }

                // An accepted save returns null and stores nothing here.
                return null;
            }
            catch (CommunicationException e)
            {
                // A transport failure is handled like a missing callback, and the stored result is
                // also marked Cancelled.
                _logger.LogWarn("Exception while sending save project operation to SMB {0}: {1}", smbId, e);
                LauncherSingleton.Instance.UpdateSavingStatus(Guid.Empty, smbId, ResponseCode.OperationFailed);
                result.ResponseCode = ResponseCode.OperationFailed;
                result.SmbSavingStatus = SavingStatus.Cancelled;
                LauncherSingleton.Instance.AddOrReplaceResult(correlationId, result);
                return result;
            }
        }

        /// <summary>
        /// Save project operation (executed after LauncherService contract call)
        /// </summary>
        /// <param name="soMachineId">SoMachineOne GUID</param>
        /// <param name="smbId">SoMachineBasic GUID</param>
        /// <returns>Operation response</returns>
        private OperationResponse SaveOneProjectOperation(Guid soMachineId, Guid smbId)
        {
            // Per-application part of SaveProjects. It reports failures only through
            // UpdateSavingStatus keyed by this SoMachineOne and SMB id, never stores a result
            // under a correlation id, and returns null on every path.
            _logger.LogInfo("Save project opened in SMB {0}", smbId);

            // Calling SMB service
            try
            {
                ISmbServiceDuplexCallback callback;
                var callbackFound = LauncherSingleton.Instance.SmbClientsServiceDuplexCallbacks.TryGetValue(smbId, out callback);
                if (!callbackFound)
                {
                    // A missing callback counts as a failed save for this application only; the
                    // saves queued for the other applications are separate delegates and still
                    // run.
                    LauncherSingleton.Instance.UpdateSavingStatus(soMachineId, smbId, ResponseCode.OperationFailed);
                    return null;
                }

                var responseCode = callback.SaveProject();
                // Unlike the missing-callback and transport cases, a refusal keeps the instance's
                // own response code in the saving status.
                if (responseCode != ResponseCode.OperationAccepted)
                {
                    _logger.LogWarn("Cannot save SMB {0} because {1}", smbId, responseCode);
                    LauncherSingleton.Instance.UpdateSavingStatus(soMachineId, smbId, responseCode);
                }

                return null;
            }
            catch (CommunicationException e)
            {
                _logger.LogWarn("Exception while sending save project operation to SMB {0}: {1}", smbId, e);
                LauncherSingleton.Instance.UpdateSavingStatus(soMachineId, smbId, ResponseCode.OperationFailed);
                return null;
            }
        }

        /// <summary>
        /// Save as project operation (executed after LauncherService contract call)
        /// </summary>
        /// <param name="smbId">SoMachineBasic GUID</param>
        /// <param name="correlationId">Correlation GUID</param>
        /// <param name="newProjectFileFullPath">New project file path</param>
        /// <returns>Operation response</returns>
        private OperationResponse SaveProjectAsOperation(Guid smbId, Guid correlationId, string newProjectFileFullPath)
        {
            // Queued save-as: hands the new path to the running instance as a FileInfo, and stores
            // a result only when the callback is missing, refuses or fails in transport.
            _logger.LogInfo("Save project in SMB {0} as {1}", smbId, newProjectFileFullPath);
            var result = new SaveProjectAsResult(correlationId) { SoMachineBasicGuid = smbId, ProjectFileFullPath = newProjectFileFullPath };

            // If SoMachineOne guid has already been mapped for this SoMachineBasic application
            var soMachineOneId = LauncherSingleton.Instance.GetSoMachineOneFromSoMachineBasic(smbId);
            if (!soMachineOneId.Equals(Guid.Empty))
            {
                result.SoMachineOneGuid = soMachineOneId;
            }

            // Calling SMB service
            try
            {
                ISmbServiceDuplexCallback callback;
                var callbackFound = LauncherSingleton.Instance.SmbClientsServiceDuplexCallbacks.TryGetValue(smbId, out callback);
                if (!callbackFound)
                {
                    LauncherSingleton.Instance.UpdateSavingStatus(Guid.Empty, smbId, ResponseCode.OperationFailed);
                    result.ResponseCode = ResponseCode.OperationFailed;
                    LauncherSingleton.Instance.AddOrReplaceResult(correlationId, result);
                    return result;
                }

                // FileInfo's constructor throws ArgumentException for an empty or invalid path.
                // That is not a CommunicationException, so it leaves this method uncaught.
                var file = new FileInfo(newProjectFileFullPath);
                result.ResponseCode = callback.SaveProjectAs(file);
                // Any code other than OperationAccepted is stored with the saving status
                // Cancelled, as in the plain save.
                if (result.ResponseCode != ResponseCode.OperationAccepted)
                {
                    result.SmbSavingStatus = SavingStatus.Cancelled;
                    LauncherSingleton.Instance.AddOrReplaceResult(correlationId, result);
                    return result;
                }
            }
            catch (CommunicationException e)
            {
                _logger.LogWarn("Exception while sending save as project operation to SMB {0}: {1}", smbId, e);
                LauncherSingleton.Instance.UpdateSavingStatus(Guid.Empty, smbId, ResponseCode.OperationFailed);
                result.ResponseCode = ResponseCode.OperationFailed;
                result.SmbSavingStatus = SavingStatus.Cancelled;
                LauncherSingleton.Instance.AddOrReplaceResult(correlationId, result);
                return result;
            }

            // Reached only after an accepted save-as; nothing is stored here.
            return null;
        }

        /// <summary>
        /// Close project operation (executed after LauncherService contract call)
        /// </summary>
        /// <param name="smbId">SoMachineBasic GUID</param>
        /// <param name="correlationId">Correlation GUID</param>
        /// <returns>Operation response</returns>
        private OperationResponse CloseProjectOperation(Guid smbId, Guid correlationId)
        {
            // Queued single close: calls CloseProject on the instance's callback and records only
            // failures.
            _logger.LogInfo("Close project {0} ", smbId);

            // Calling SMB service
            ResponseCode response;
            try
            {
                ISmbServiceDuplexCallback callback;
                var callbackFound = LauncherSingleton.Instance.SmbClientsServiceDuplexCallbacks.TryGetValue(smbId, out callback);
                if (!callbackFound)
                {
                    _logger.LogError("Cannot close project because SMB callback has not been found");
                    // A missing callback joins the refused-close path by setting response to
                    // OperationFailed.
                    response = ResponseCode.OperationFailed;
                }
                else
                {
                    response = callback.CloseProject();
                }
            }
            catch (CommunicationException e)
            {
                _logger.LogWarn("Exception while sending close project operation to SMB {0}: {1}", smbId, e);
                // On a transport failure the closing status is updated with Guid.Empty as the
                // SoMachineOne id and a failed result is stored. This is the only path here that
                // writes to the result store.
                LauncherSingleton.Instance.UpdateClosingStatus(Guid.Empty, smbId, ClosingStatus.OperationFailed);
                var result = new CloseProjectResult(correlationId) { SoMachineBasicGuid = smbId, ResponseCode = ResponseCode.OperationFailed, SmbClosingStatus = ClosingStatus.OperationFailed };
                LauncherSingleton.Instance.AddOrReplaceResult(correlationId, result);
                return result;
            }

            // Only a non-accepted response reaches the status update below, so the value used
            // there is always ClosingStatus.OperationFailed.
            var closingstatus = response == ResponseCode.OperationAccepted ? ClosingStatus.Right : ClosingStatus.OperationFailed;
            if (response != ResponseCode.OperationAccepted)
            {
                // The SoMachineOne mapping is looked up again at this point. If the application is
                // no longer tied to one, the failure is not recorded.
                var soMachineOneId = LauncherSingleton.Instance.GetSoMachineOneFromSoMachineBasic(smbId);
                if (!soMachineOneId.Equals(Guid.Empty))
                {
                    LauncherSingleton.Instance.UpdateClosingStatus(soMachineOneId, smbId, closingstatus);
                }
            }

            // Null on every path that doesn't throw; a successful close is not recorded by this
            // method.
            return null;
        }

        /// <summary>
        /// Close project operation (executed after LauncherService contract call)
        /// </summary>
        /// <param name="soMachineId">SoMachineOne GUID</param>
        /// <param name="smbId">SoMachineBasic GUID</param>
        /// <returns>Operation response</returns>
        private OperationResponse CloseOneProjectOperation(Guid soMachineId, Guid smbId)
        {
            // Per-application part of CloseAllProjects. A missing callback, a refusal and a
            // transport error each set ClosingStatus.OperationFailed for this pair, and the method
            // returns null in every case that doesn't throw.
            _logger.LogInfo("Close project {0} ", smbId);

            // Calling SMB service
            try
            {
                ISmbServiceDuplexCallback callback;
                var callbackFound = LauncherSingleton.Instance.SmbClientsServiceDuplexCallbacks.TryGetValue(smbId, out callback);
                if (!callbackFound)
                {
                    LauncherSingleton.Instance.UpdateClosingStatus(soMachineId, smbId, ClosingStatus.OperationFailed);
                }
                else
                {
                    var responseCode = callback.CloseProject();
                    // Refusal codes are not kept: any answer other than OperationAccepted becomes
                    // the same OperationFailed closing status.
                    if (responseCode != ResponseCode.OperationAccepted)
                    {
                        LauncherSingleton.Instance.UpdateClosingStatus(soMachineId, smbId, ClosingStatus.OperationFailed);
                    }
                }
            }
            catch (CommunicationException e)
            {
                _logger.LogWarn("Exception while sending close project operation to SMB {0}: {1}", smbId, e);
                LauncherSingleton.Instance.UpdateClosingStatus(soMachineId, smbId, ClosingStatus.OperationFailed);
            }

            return null;
        }

        /// <summary>
        /// Get device type operation (executed after LauncherService contract call)
        /// </summary>
        /// <param name="smbId">SoMachineBasic GUID</param>
        /// <param name="correlationId">Correlation GUID</param>
        /// <returns>Operation response</returns>
        private OperationResponse GetDeviceTypeOperation(Guid smbId, Guid correlationId)
        {
            // Queued query: reads the device type synchronously from the running instance and
            // stores the answer on every path that returns, replacing the pending result.
            _logger.LogInfo("Get device type for project opened in SMB {0}", smbId);
            var result = new GetDeviceTypeResult(correlationId) { SoMachineBasicGuid = smbId };

            // If SoMachineOne guid has already been mapped for this SoMachineBasic application
            var soMachineOneId = LauncherSingleton.Instance.GetSoMachineOneFromSoMachineBasic(smbId);
            if (!soMachineOneId.Equals(Guid.Empty))
            {
                result.SoMachineOneGuid = soMachineOneId;
            }

            // Calling SMB service
            try
            {
                ISmbServiceDuplexCallback callback;
                var callbackFound = LauncherSingleton.Instance.SmbClientsServiceDuplexCallbacks.TryGetValue(smbId, out callback);
                if (!callbackFound)
                {
                    // Without a callback the result is OperationFailed, with DeviceType left
                    // unset.
                    result.ResponseCode = ResponseCode.OperationFailed;
                }
                else
                {
                    result.DeviceType = callback.GetDeviceType();
                    // Reaching here means the call returned, so the response is OperationAccepted
                    // whatever device type string came back, including null or empty.
                    result.ResponseCode = ResponseCode.OperationAccepted;
                }

                LauncherSingleton.Instance.AddOrReplaceResult(correlationId, result);
                return result;
            }
            catch (CommunicationException e)
            {
                _logger.LogWarn("Exception while getting device type for SMB {0}: {1}", smbId, e);
                result.ResponseCode = ResponseCode.OperationFailed;
                LauncherSingleton.Instance.AddOrReplaceResult(correlationId, result);
                return result;
            }
        }

        /// <summary>
        /// Show device operation (executed after LauncherService contract call)
        /// </summary>
        /// <param name="smbId">SoMachineBasic GUID</param>
        /// <param name="correlationId">Correlation GUID</param>
        /// <returns>Operation response</returns>
        private OperationResponse ShowDeviceOperation(Guid smbId, Guid correlationId)
        {
            // Queued request asking the running instance to show its device. The boolean reply
            // maps true to OperationAccepted and false to OperationFailed, and the result is
            // stored on every path that returns.
            _logger.LogInfo("Show device for project opened in SMB {0}", smbId);
            var result = new ShowDeviceResult(correlationId) { SoMachineBasicGuid = smbId };

            // If SoMachineOne guid has already been mapped for this SoMachineBasic application
            var soMachineOneId = LauncherSingleton.Instance.GetSoMachineOneFromSoMachineBasic(smbId);
            if (!soMachineOneId.Equals(Guid.Empty))
            {
                result.SoMachineOneGuid = soMachineOneId;
            }

            // Calling SMB service
            try
            {
                ISmbServiceDuplexCallback callback;
                var callbackFound = LauncherSingleton.Instance.SmbClientsServiceDuplexCallbacks.TryGetValue(smbId, out callback);
                if (!callbackFound)
                {
                    result.ResponseCode = ResponseCode.OperationFailed;
                }
                else
                {
                    var success = callback.ShowDevice();
                    result.ResponseCode = success ? ResponseCode.OperationAccepted : ResponseCode.OperationFailed;
                }
                
                LauncherSingleton.Instance.AddOrReplaceResult(correlationId, result);
                return result;
            }
            catch (CommunicationException e)
            {
                _logger.LogWarn("Exception while showing device for SMB {0}: {1}", smbId, e);
                result.ResponseCode = ResponseCode.OperationFailed;
                LauncherSingleton.Instance.AddOrReplaceResult(correlationId, result);
                return result;
            }
        }

        /// <summary>
        /// Change device type operation (executed after LauncherService contract call)
        /// </summary>
        /// <param name="smbId">SoMachineBasic GUID</param>
        /// <param name="correlationId">Correlation GUID</param>
        /// <param name="newDeviceType">New device type</param>
        /// <returns>Operation response</returns>
        private OperationResponse ChangeDeviceTypeOperation(Guid smbId, Guid correlationId, string newDeviceType)
        {
            // Queued device change: the instance's own response code is stored as is, so a refusal
            // reaches the caller with the code the instance chose.
            _logger.LogInfo("Change device type to {1} for project opened in SMB {0}", smbId, newDeviceType);
            var result = new ChangeDeviceTypeResult(correlationId) { SoMachineBasicGuid = smbId, NewDeviceType = newDeviceType };

            // If SoMachineOne guid has already been mapped for this SoMachineBasic application
            var soMachineOneId = LauncherSingleton.Instance.GetSoMachineOneFromSoMachineBasic(smbId);
            if (!soMachineOneId.Equals(Guid.Empty))
            {
                result.SoMachineOneGuid = soMachineOneId;
            }

            // Calling SMB service
            try
            {
                ISmbServiceDuplexCallback callback;
                var callbackFound = LauncherSingleton.Instance.SmbClientsServiceDuplexCallbacks.TryGetValue(smbId, out callback);
                if (!callbackFound)
                {
                    result.ResponseCode = ResponseCode.OperationFailed;
                }
                else
                {
                    result.ResponseCode = callback.ChangeDeviceType(newDeviceType);
                }

                LauncherSingleton.Instance.AddOrReplaceResult(correlationId, result);
                return result;
            }
            catch (CommunicationException e)
            {
                _logger.LogWarn("Exception while changing device type for SMB {0}: {1}", smbId, e);
                result.ResponseCode = ResponseCode.OperationFailed;
                LauncherSingleton.Instance.AddOrReplaceResult(correlationId, result);
                return result;
            }
        }

        /// <summary>
        /// Get project state operation (executed after LauncherService contract call)
        /// </summary>
        /// <param name="smbId">SoMachineBasic GUID</param>
        /// <param name="correlationId">Correlation GUID</param>
        /// <returns>Operation response</returns>
        private OperationResponse GetProjectStateOperation(Guid smbId, Guid correlationId)
        {
            // Queued state query: when the call returns, the state and OperationAccepted are
            // stored together.
            _logger.LogInfo("Get project state for project opened in SMB {0}", smbId);
            var result = new GetProjectStateResult(correlationId) { SoMachineBasicGuid = smbId };

            // If SoMachineOne guid has already been mapped for this SoMachineBasic application
            var soMachineOneId = LauncherSingleton.Instance.GetSoMachineOneFromSoMachineBasic(smbId);
            if (!soMachineOneId.Equals(Guid.Empty))
            {
                result.SoMachineOneGuid = soMachineOneId;
            }

            // Calling SMB service
            
            try
            {
                ISmbServiceDuplexCallback callback;
                var callbackFound = LauncherSingleton.Instance.SmbClientsServiceDuplexCallbacks.TryGetValue(smbId, out callback);
                if (!callbackFound)
                {
                    result.ResponseCode = ResponseCode.OperationFailed;
                }
                else
                {
                    // The state is read before OperationAccepted is set, so a transport failure
                    // during the call goes to the catch with no partial state stored.
                    var state = callback.GetProjectState();
                    result.ResponseCode = ResponseCode.OperationAccepted;
                    result.ProjectState = state;
                }

                LauncherSingleton.Instance.AddOrReplaceResult(correlationId, result);
                return result;
            }
            catch (CommunicationException e)
            {
                _logger.LogWarn("Exception while getting project state for SMB {0}: {1}", smbId, e);
                // The transport-failure result is rebuilt from scratch, so it carries the SMB id
                // but not the SoMachineOne id set above.
                result = new GetProjectStateResult(correlationId) { SoMachineBasicGuid = smbId, ResponseCode = ResponseCode.OperationFailed };
                LauncherSingleton.Instance.AddOrReplaceResult(correlationId, result);
                return result;
            }
        }

        /// <summary>
        /// Start MachineExpertBasic
        /// </summary>
        /// <param name="soMachineId">SoMachineOne GUID</param>
        /// <param name="arguments">Arguments used to configure the MachineExpertBasic application to be launched</param>
        /// <param name="smbId">SoMachineBasic GUID</param>
        /// <param name="fileFullPath">Project file path</param>
        /// <param name="isNewProject">Should be true if a new project is created</param>
        /// <param name="correlationId">Correlation GUID</param>
        /// <returns>ReponseCode.OperationPending or failure code</returns>
        private ResponseCode StartSoMachineBasic(Guid soMachineId, string arguments, Guid smbId, string fileFullPath, bool isNewProject, Guid correlationId)
        {
            // Runs the launch checks in a fixed order (instance limit, executable, version
            // compatibility, RunAsHelper) and stops at the first failure with its response code.
            // Only after all of them pass does it subscribe the exit handler and start the
            // process, returning OperationPending.
            _logger.LogInfo("Start MachineExpertBasic from external application {0} with arguments {1}", soMachineId, arguments);
            // -1 turns the limit off. The test is strictly greater-than: with a limit of 2, a
            // count of 2 still launches and a count of 3 is refused.
            if (GatewaySettings.MaxSmbInstancesAllowed != -1)
            {
                var countSoMachineBasic = LauncherSingleton.Instance.GetSoMachineBasicApplications().Count();
                if (countSoMachineBasic > GatewaySettings.MaxSmbInstancesAllowed)
                {
                    _logger.LogWarn("MachineExpertBasic application cannot be started because maximum number of MachineExpertBasic launched ({0}) is reached: {1} MachineExpertBasic are already opened", GatewaySettings.MaxSmbInstancesAllowed, countSoMachineBasic);
                    return ResponseCode.MaximumNumberOfSoMachineBasicLaunchReached;
                }
            }

            // Check MachineExpertBasic existence
            if (!File.Exists(GatewaySettings.SoMachineBasicExeFullPath))
            {
                _logger.LogWarn("MachineExpertBasic application has not been found at {0}", GatewaySettings.SoMachineBasicExeFullPath);
                return ResponseCode.SoMachineBasicNotFound;
            }

            // Check version compatibility
            var checkVersionResult = CheckVersion(LauncherSingleton.Instance.SoMachineOneVersion);
            if (!checkVersionResult)
            {
                _logger.LogWarn("MachineExpertBasic installed version is not supported with the SoMachineOne version {0}", LauncherSingleton.Instance.SoMachineOneVersion);
                return ResponseCode.NotCompatibleSoMachineBasic;
            }

            // Start MachineExpertBasic executable
            var applicationLauncher = new ApplicationLauncher();

            // Retrieves session id from SoMachineOne emitter process
            var sessionId = 0;
            // -1 means the singleton has no process for this SoMachineOne, and the launch then
            // uses session 0. Otherwise the new instance gets the Windows session of that process.
            // Process.GetProcessById throws ArgumentException if that process has exited, and
            // nothing here catches it.
            var processId = LauncherSingleton.Instance.GetSoMachineProcessId(soMachineId);
            if (processId != -1)
            {
                // The using block disposes the Process object as soon as the session id is read.
                using (var process = Process.GetProcessById(processId))
                {
                    sessionId = process.SessionId;
                }
                _logger.LogInfo("Launcher process id {0}, session id {1}", processId, sessionId);
            }

            // Before starting MachineExpertBasic, this check allows detecting a potentially missing RunAsHelper.exe
            if (!File.Exists(GatewaySettings.RunAsHelperFullPath))
            {
                // A missing helper is reported with the same SoMachineBasicNotFound code as a
                // missing executable, so callers see one code for both.
                _logger.LogWarn("RunAsHelper has not been found in current directory {0}", GatewaySettings.RunAsHelperFullPath);
                return ResponseCode.SoMachineBasicNotFound;
            }

            // Handling the opposite case, MachineExpertBasic successfully launched, but exception thrown in LauncherService.
            if (isNewProject)
            {
                // Subscribing before StartApplication attaches the handler before the helper can
                // exit. The handler chosen decides whether an exit code is recorded as an open
                // result or a create result.
                applicationLauncher.RunasHelperExit += SetCreateProjectResult;
            }
            else
            {
                applicationLauncher.RunasHelperExit += SetOpenProjectResult;
            }

            // The event args carry every id the static handlers need, so SetOpenProjectResult and
            // SetCreateProjectResult can update the right entry without instance state.
            ExitProcessEventArgs notificationArguments = new ExitProcessEventArgs { SmbId = smbId, SoMachineId = soMachineId, ProjectFullPath = fileFullPath, CorrelationId = correlationId };
            // Passes the session id, the helper path, the MachineExpertBasic executable, the
            // folder chosen in the constructor, the command line and the notification data, in
            // that order.
            applicationLauncher.StartApplication(
                sessionId,
                GatewaySettings.RunAsHelperFullPath,
                GatewaySettings.SoMachineBasicExeFullPath,
                GatewaySettings.SoMachineBasicPath,
                arguments,
                notificationArguments);

            // OperationPending means only that the start was requested. A failing helper exit is
            // reported later through the subscribed handler.
            return ResponseCode.OperationPending;
        }

        /// <summary>
        /// Check if the SoMachineBasic version and the SoMachineOne version are compatible
        /// </summary>
        /// <param name="soMachineOneVersion">SoMachineOne version</param>
        /// <returns>True if version are compatible</returns>
        private bool CheckVersion(string soMachineOneVersion)
        {
            // Reads the FileVersion string of the configured executable and the supportedVersions
            // section: a NameValueCollection keyed by SoMachineOne version, whose value is a
            // comma-separated list of exact versions and low-high ranges.
            var fileVersionInfo = FileVersionInfo.GetVersionInfo(GatewaySettings.SoMachineBasicExeFullPath);
            var smbVersion = fileVersionInfo.FileVersion;

            // Get supported versions from configurations file
            var supportedVersionsSection = ConfigurationManager.GetSection("supportedVersions") as NameValueCollection;
            // A missing section counts as incompatible, so no launch succeeds until the section is
            // configured.
            if (supportedVersionsSection == null)
            {
                this.LogWarn("The \"supportedVersions\" section of the configuration file does not exist");
                return false;
            }

            // The lookup uses the exact key string. A SoMachineOne version with no entry, or with
            // an empty entry, falls through to the warning and false.
            string value = supportedVersionsSection[soMachineOneVersion];
            if (!string.IsNullOrEmpty(value))
            {
                bool resultVersion = false;
                var supportedVersions = value.Split(',');

                foreach (var v in supportedVersions)
                {
                    var checkVersion = v.Split('-');

                    if (checkVersion.Count() == 1)
                    {
                        resultVersion = checkVersion[0].Equals(smbVersion);
                    }
                    else if (checkVersion.Count() == 2)
                    {
                        // Range bounds and the file version go through System.Version, which
                        // throws on malformed strings; CheckVersion does not catch that.
                        resultVersion = IsIncludedIn(checkVersion[0], checkVersion[1], smbVersion);
                    }

                    // The first matching entry ends the search. Entries with more than one hyphen
                    // match neither branch, and resultVersion is still false whenever the loop
                    // continues, so such entries count as no match.
                    if (resultVersion)
                    {
                        break;
                    }
                }

                return resultVersion;
            }

            this.LogWarn("The \"supportedVersions\" section in the configuration file does not contain the SoMachineOne version {0}", soMachineOneVersion);
            return false;
        }

        /// <summary>
        /// Check if a version is included between two others
        /// </summary>
        /// <param name="bottomBorder">Bottom border</param>
        /// <param name="upperBorder">Upper border</param>
        /// <param name="version">Version to check</param>
        /// <returns>True if version is included</returns>
        private static bool IsIncludedIn(string bottomBorder, string upperBorder, string version)
        {
            return CompareVersions(bottomBorder, version) <= 0 && CompareVersions(version, upperBorder) < 0;
        }

        /// <summary>
        /// Compare two versions
        /// </summary>
        /// <param name="version1">First version</param>
        /// <param name="version2">Second version</param>
        /// <returns>Comparaison result</returns>
        private static int CompareVersions(string version1, string version2)
        {
            var versionV1 = new Version(version1);
            var versionV2 = new Version(version2);
            return versionV1.CompareTo(versionV2);
        }

        /// <summary>
        /// Exit process event handler for LauncherService notification
        /// </summary>
        /// <param name="sender">Object sending the event</param>
        /// <param name="e">Exit process event arguments</param>
        private static void SetOpenProjectResult(object sender, ExitProcessEventArgs e)
        {
            // Static RunasHelperExit handler for open launches. Exit code zero returns without
            // recording anything, -5 becomes MachineExpertBasicFailToStart, and any other code
            // (for example 1) becomes OperationFailed. The outcome is written under the
            // correlation id taken from the event args.
            ResponseCode exitCode;
            switch (e.ExitCode)
            {
                // STARTUP_FAILED_WITHOUT_BEEP
                case -5:
                    exitCode = ResponseCode.MachineExpertBasicFailToStart;
                    break;
                case 0:
                    return;
                default:
                    exitCode = ResponseCode.OperationFailed;
                    break;
            }

            LauncherSingleton.Instance.UpdateOpenProjectResult(e.SoMachineId, e.SmbId, e.CorrelationId, exitCode, e.ProjectFullPath, string.Empty, 0);
        }

        /// <summary>
        /// Exit process event handler for LauncherService notification
        /// </summary>
        /// <param name="sender">Object sending the event</param>
        /// <param name="e">Exit process event arguments</param>
        private static void SetCreateProjectResult(object sender, ExitProcessEventArgs e)
        {
            // Same exit-code mapping as SetOpenProjectResult, but the outcome is written through
            // UpdateCreateProjectResult, so it lands in the create-project entry for this
            // correlation id.
            ResponseCode exitCode;
            switch (e.ExitCode)
            {
                // STARTUP_FAILED_WITHOUT_BEEP
                case -5:
                    exitCode = ResponseCode.MachineExpertBasicFailToStart;
                    break;
                case 0:
                    return;
                default:
                    exitCode = ResponseCode.OperationFailed;
                    break;
            }
            
            LauncherSingleton.Instance.UpdateCreateProjectResult(e.SoMachineId, e.SmbId, e.CorrelationId, exitCode, e.ProjectFullPath, string.Empty, 0);
        }

        /// <summary>
        /// Send a KILL to one process
        /// </summary>
        /// <param name="processId">Process id</param>
        /// <returns>End normally or not</returns>
        private static bool KillProcess(int processId)
        {
            // Kills the process by id and waits up to 10000 ms (10 seconds) for it to exit; false
            // means it was still running after the wait. GetProcessById throws ArgumentException
            // when no process has that id, and Kill can throw Win32Exception or
            // InvalidOperationException; all of these are left to the caller.
            using (var process = Process.GetProcessById(processId))
            {
                process.Kill();
                return process.WaitForExit(10000);
            }
        }

        /// <summary>
        /// Stop the sperivsed process
        /// </summary>
        /// <param name="smbId">SoMachineBasic unique identifier</param>
        /// <returns>True if closing process is OK</returns>
        internal static bool KillSoMachineBasicClients(Guid smbId)
        {
            // Stops the MachineExpertBasic process behind an SMB id and drops its client entry. An
            // unknown SMB id returns false without touching any process.
            var success = false;
            if (LauncherSingleton.Instance.SoMachineBasicExists(smbId))
            {
                var processId = LauncherSingleton.Instance.GetSmbProcessId(smbId);
                try
                {
                    // The client entry is removed only after the process is confirmed gone, so a
                    // process still alive after the 10-second wait stays registered and the method
                    // returns false.
                    success = KillProcess(processId);
                    if (success)
                        LauncherSingleton.Instance.RemoveSmbClient(smbId);
                }
                catch (Exception e)
                {
                    // Win32Exception, ArgumentException and InvalidOperationException all derive
                    // from SystemException, so failures such as a stale process id or denied
                    // access end as false. Any exception not derived from SystemException is
                    // rethrown.
                    if (!(e is Win32Exception) && !(e is SystemException))
                    {
                        throw;
                    }

                    success = false; // Process found but is not a SoMachineBasic one
                }
            }

            return success;
        }
    }
}

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Timers;

using JaldeMex.Automation.SoMachineBasic.Common.CommonCore.Log;
using JaldeMex.Automation.SoMachineBasic.Communication.SoMachineWcfContracts;
using JaldeMex.Automation.SoMachineBasic.Communication.SoMachineWcfContracts.Models;

using Timer = System.Timers.Timer;

namespace JaldeMex.Automation.SoMachineBasic.Communication.SoMachineLauncherService
{
    /// <summary>
    /// Holds all launcher, SMB and debugger client state for the service. It is keyed by client
    /// guid, and a timer sweep drops clients that stop resetting their counters or whose process
    /// has exited.
    /// </summary>
    internal class LauncherSingleton
    {
        #region Constructors

        private LauncherSingleton()
        {
            int gatewayLauncherTimer;
            // The interval is in milliseconds. A missing or non-numeric setting falls back to
            // 2000. Zero or a negative value makes the Timer constructor throw ArgumentException.
            if (int.TryParse(ConfigurationManager.AppSettings["GatewayDuplexConnectionTimeout"], out gatewayLauncherTimer))
            {
                _areClientsAliveTimer = new Timer(gatewayLauncherTimer);
            }
            else
            {
                _areClientsAliveTimer = new Timer(2000);
            }

            _areClientsAliveTimer.Elapsed += AreClientsAliveTimerElapsed;
            // Elapsed runs on thread pool threads and repeats every interval. A sweep that takes
            // longer than the interval can overlap the next one, which is why the sweep relies on
            // concurrent collections and key snapshots.
            _areClientsAliveTimer.Enabled = true;
        }

        #endregion

        #region Attributes

        /// <summary>
        /// Initial value of the retry counter of a launcher (SoMachineOne) client
        /// </summary>
        private const int LauncherApplicationRetryCounter = 5;

        /// <summary>
        /// Initial value of the retry counter of a SMB client
        /// </summary>
        private const int SmbClientApplicationRetryCounter = 5;

        private readonly Common.CommonCore.Log.ILogger _logger = LoggerManager.Get("Gateway");

        /// <summary>
        /// Singleton instance
        /// </summary>
        private static LauncherSingleton _instance;

        /// <summary>
        /// Guards the creation of the singleton instance
        /// </summary>
        private static readonly object InstanceLock = new object();

        /// <summary>
        /// The timer actions are executed in a thread pool thread. 
        /// Because of this, the Elapsed event can occur even if the Stop method has 
        /// been called earlier. As a result, when reducing the Interval property, 
        /// the event must be called after the recalculation of the interval. 
        /// To prevent this, disable the timer (set the Enabled property to false).
        /// </summary>
        private static Timer _areClientsAliveTimer;

        /// <summary>
        /// Instances of SMB that are running along SoMachineOne instances
        /// </summary>
        private static readonly ConcurrentDictionary<Guid, SoMachineBasicApp> SoMachineBasicApplications
            = new ConcurrentDictionary<Guid, SoMachineBasicApp>();

        /// <summary>
        /// SMB service duplex callbacks
        /// </summary>
        private readonly ConcurrentDictionary<Guid, ISmbServiceDuplexCallback> _smbClientsServiceDuplexCallbacks
            = new ConcurrentDictionary<Guid, ISmbServiceDuplexCallback>();

        /// <summary>
        /// Retry counter for check the activity of a SMB service duplex callback
        /// </summary>
        private readonly ConcurrentDictionary<Guid, int> _smbClientsInstancesRetry
            = new ConcurrentDictionary<Guid, int>();

        /// <summary>
        /// Management of queued operations
        /// </summary>
        private readonly ConcurrentDictionary<Guid, OperationManager> _operationManagers
            = new ConcurrentDictionary<Guid, OperationManager>();

        /// <summary>
        /// Save project results ordered by SMB guid
        /// </summary>
        private readonly ConcurrentDictionary<Guid, SaveProjectResult> _smbSaveProjectResults
            = new ConcurrentDictionary<Guid, SaveProjectResult>();

        /// <summary>
        /// Close project results ordered by SMB guid
        /// </summary>
        private readonly ConcurrentDictionary<Guid, CloseProjectResult> _smbCloseProjectResults
            = new ConcurrentDictionary<Guid, CloseProjectResult>();

        /// <summary>
        /// SoMachineOne process ids ordered by SoMachineOne guid
        /// </summary>
        private readonly ConcurrentDictionary<Guid, int> _launcherProcessIds
            = new ConcurrentDictionary<Guid, int>();

        /// <summary>
        /// Launcher (SoMachineOne) service duplex callbacks
        /// </summary>
        private readonly ConcurrentDictionary<Guid, ILauncherServiceDuplexCallback> _launcherServiceDuplexCallbacks
            = new ConcurrentDictionary<Guid, ILauncherServiceDuplexCallback>();

        /// <summary>
        /// Retry counter for checking the activity of a SoMachineOne service duplex callback
        /// </summary>
        private readonly ConcurrentDictionary<Guid, int> _launcherInstancesRetry
            = new ConcurrentDictionary<Guid, int>();

        /// <summary>
        /// Save projects results ordered by SoMachineOne guid
        /// </summary>
        private readonly ConcurrentDictionary<Guid, SaveProjectsResult> _soMachineSaveProjectsResults
            = new ConcurrentDictionary<Guid, SaveProjectsResult>();

        /// <summary>
        /// Close projects results ordered by SoMachineOne guid
        /// </summary>
        private readonly ConcurrentDictionary<Guid, CloseProjectsResult> _soMachineCloseProjectsResults
            = new ConcurrentDictionary<Guid, CloseProjectsResult>();

        /// <summary>
        /// Launcher (SoMachineOne) debugger service duplex callbacks
        /// </summary>
        private readonly ConcurrentDictionary<ILauncherDebuggerDuplexCallback, int> _launcherDebugServiceDuplexCallbacks
            = new ConcurrentDictionary<ILauncherDebuggerDuplexCallback, int>();

        /// <summary>
        /// Operation results ordered by CorredationId
        /// </summary>
        private readonly ConcurrentDictionary<Guid, OperationResponse> _operationResults
            = new ConcurrentDictionary<Guid, OperationResponse>();

        #endregion

        #region Properties

        /// <summary>
        /// Singleton instance property
        /// </summary>
        internal static LauncherSingleton Instance
        {
            get
            {
                // Created on first access, which also starts the liveness timer. The lock keeps two
                // first accesses from creating two instances.
                lock (InstanceLock)
                {
                    return _instance ?? (_instance = new LauncherSingleton());
                }
            }
        }

        /// <summary>
        /// Exposes the live dictionary, not a copy.
        /// </summary>
        internal ConcurrentDictionary<Guid, ISmbServiceDuplexCallback> SmbClientsServiceDuplexCallbacks
        {
            get { return _smbClientsServiceDuplexCallbacks; }
        }

        internal string UiLanguage { get; set; }

        internal string SoMachineOneVersion { get; set; }

        #endregion

        #region Time Counters and Callbacks

        /// <summary>
        /// Event to decrement retry counter
        /// </summary>
        /// <param name="sender">The timer</param>
        /// <param name="e">EventArgs</param>
        private void AreClientsAliveTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // Take a snapshot of the keys so clients can connect or disconnect during the sweep.
            // Each tick lowers a counter by one, and a reset puts it back to 5. With the default
            // 2000 ms interval, a launcher that stops resetting goes 5, 4, 3, 2, 1, 0 over five
            // ticks (about 10 s) and is removed in the tick where it reaches 0.
            List<Guid> keys = _launcherInstancesRetry.Keys.ToList();
            foreach (Guid key in keys)
            {
                // Skip entries removed since the snapshot, as for SMBs below.
                if (_launcherInstancesRetry.ContainsKey(key))
                {
                    // decrement gateway retry counter
                    DecrementLauncherRetryCounter(key);
                }

                // Detect if Launcher is connected
                if (SoMachineOneExists(key))
                {
                    // A launcher whose process has exited is set to 0 so it is removed in this
                    // same tick instead of waiting out its remaining ticks. Only launchers with a
                    // recorded process id are checked here.
                    bool launcherRunning = IsSoMachineOneProcessRunning(key);

                    // check if SoMachineOne still running
                    if (!launcherRunning)
                    {
                        // Reset Launcher counter only for running Launchers without action -> This is for Launcher interruption
                        _launcherInstancesRetry.AddOrUpdate(key, 0, (id, oldValue) => 0);
                    }
                }
            }

            List<KeyValuePair<Guid, int>> disconnectedLaunchers =
                _launcherInstancesRetry.Where(counter => counter.Value < 1).ToList();
            foreach (var disconnectedLauncher in disconnectedLaunchers)
            {
                // A launcher with no recorded process id, or id 0, counts as not running and is
                // removed completely. That also hands its SMB apps on for termination and drops
                // its stored results.
                var launcherRunning = IsSoMachineOneProcessRunning(disconnectedLauncher.Key);
                if (launcherRunning)
                {
                    // The process is still alive, so only the callback and counter are dropped.
                    // The process id stays, which lets ResetSoMachineOneAliveCounter re-attach the
                    // caller's channel on its next call.
                    RemoveLauncherServiceDuplexCallback(disconnectedLauncher.Key);
                }
                else
                {
                    // Full removal: debuggers are notified, the process id is released, SMB apps
                    // are handed on for termination, and results are cleaned.
                    RemoveSoMachineClient(disconnectedLauncher.Key);
                }
            }

            List<Guid> smbClients = _smbClientsInstancesRetry.Keys.ToList();
            foreach (var smbClient in smbClients)
            {
                // Skip entries removed since the snapshot. DecrementSmbRetryCounter would
                // otherwise re-add them with a value of 5.
                if (_smbClientsInstancesRetry.ContainsKey(smbClient))
                {
                    // decrement smb retry counter
                    DecrementSmbRetryCounter(smbClient);
                }

                // Detect if SMB is connected
                if (SoMachineBasicExists(smbClient))
                {
                    var smbRunning = IsSmbProcessRunning(smbClient);

                    // check if SoMachineBasic still running
                    if (!smbRunning)
                    {
                        // Reset SMB counter only for running SMB without action -> This is for SMB interruption
                        _smbClientsInstancesRetry.AddOrUpdate(smbClient, 0, (key, oldValue) => 0);
                    }
                }
            }

            List<KeyValuePair<Guid, int>> disconnectedSmbClients =
                _smbClientsInstancesRetry.Where(counter => counter.Value < 1).ToList();
            foreach (var disconnectedSmbClient in disconnectedSmbClients)
            {
                // Only SMBs that still have an app record are handled. Entries without one keep
                // their counter.
                if (SoMachineBasicExists(disconnectedSmbClient.Key))
                {
                    var smbRunning = IsSmbProcessRunning(disconnectedSmbClient.Key);
                    if (smbRunning)
                    {
                        // The SMB process is still alive, so only the callback and counter are
                        // dropped. The app record stays, which lets ResetSmbAliveCounter re-attach
                        // the caller's channel.
                        RemoveSmbClientsServiceDuplexCallback(disconnectedSmbClient.Key);
                    }
                    else
                    {
                        // Look up the owning launcher before RemoveSmbClient, because removal
                        // deletes the app record that maps the SMB to its launcher. Done
                        // afterwards, the lookup would only find Guid.Empty.
                        var soMachineGuid = GetSoMachineOneFromSoMachineBasic(disconnectedSmbClient.Key);

                        // The editor process is gone, so no close result will ever arrive. The
                        // launcher is told the project closed. A faulted launcher channel does not
                        // stop the SMB's removal nor the rest of the sweep.
                        try
                        {
                            SendNotification(soMachineGuid,
                                new ProjectClosedNotification(Guid.NewGuid())
                                {
                                    SoMachineBasicGuid = disconnectedSmbClient.Key
                                });
                        }
                        catch (CommunicationException ex)
                        {
                            _logger.LogWarn("Cannot notify SoMachineOne {0} of closed SMB {1}: {2}",
                                new Object[] { soMachineGuid, disconnectedSmbClient.Key, ex });
                        }
                        RemoveSmbClient(disconnectedSmbClient.Key);
                    }
                }
            }

            // Debugger clients have no process to check, so they are dropped only when their
            // counter runs out. Enumerating a ConcurrentDictionary while it is being written does
            // not throw, but the loop may not see every concurrent change.
            foreach (var launcherDuplexCallback in _launcherDebugServiceDuplexCallbacks)
            {
                // decrement debugger retry counter
                int retryCounter = _launcherDebugServiceDuplexCallbacks.AddOrUpdate(launcherDuplexCallback.Key, 5,
                    (key, oldValue) => oldValue - 1);

                // check intermediate value because of concurrent thread
                if (retryCounter < 1)
                {
                    _launcherDebugServiceDuplexCallbacks.TryRemove(launcherDuplexCallback.Key, out retryCounter);
                }
            }
        }

        #endregion

        #region Client Management

        internal void AddSmbClient(Guid smbId, ISmbServiceDuplexCallback subscribedCallback)
        {
            // On a duplicate id, the existing callback and counter are kept as they are. A second
            // registration does not reset the counter.
            if (!_smbClientsServiceDuplexCallbacks.TryAdd(smbId, subscribedCallback))
            {
                _logger.LogWarn("SMB id {0} is already in callbacks list",
                    new Object[] { smbId });
            }
            // A new SMB gets 5 sweep ticks before it must reset its counter.
            if (!_smbClientsInstancesRetry.TryAdd(smbId, SmbClientApplicationRetryCounter))
            {
                _logger.LogWarn("SMB id {0} is already in retry list",
                    new Object[] { smbId });
            }
        }

        /// <summary>
        /// Remove an existing SmbClient from the smbClients Dictionary
        /// </summary>
        /// <param name="smbId">Id of the client to disconnect</param>
        internal void RemoveSmbClient(Guid smbId)
        {
            // Drops the callback, the retry counter, the operation queue and the app record.
            RemoveSmbClientsServiceDuplexCallback(smbId);
            RemoveSoMachineBasicApplication(smbId);
        }

        /// <summary>
        /// The first process id registered for a launcher wins. Later ones are only logged.
        /// </summary>
        internal void AddSoMachineProcess(Guid soMachineId, int processId)
        {
            if (!_launcherProcessIds.TryAdd(soMachineId, processId))
            {
                _logger.LogWarn("SoMachineOne {0} with process id {1} cannot be added",
                    new Object[] { soMachineId, processId });
            }
        }

        internal void AddSoMachineClient(Guid soMachineId, ILauncherServiceDuplexCallback subscribedCallback)
        {
            if (!_launcherServiceDuplexCallbacks.TryAdd(soMachineId, subscribedCallback))
            {
                _logger.LogWarn("application id {0} is already in callbacks list",
                    new Object[] { soMachineId });
            }
            if (!_launcherInstancesRetry.TryAdd(soMachineId, LauncherApplicationRetryCounter))
            {
                _logger.LogWarn("application id {0} is already in retry list",
                    new Object[] { soMachineId });
            }
        }

        /// <summary>
        /// Remove an existing SoMachineClient from the soMachineClients Dictionary
        /// </summary>
        /// <param name="soMachineId">Id of the client to disconnect</param>
        internal void RemoveSoMachineClient(Guid soMachineId)
        {
            Console.WriteLine("Client {0} has been disconnected", soMachineId);
            _logger.LogInfo("Client {0} has been disconnected: {0}", new Object[] { soMachineId });

            // The debugger is notified on the thread pool so debugger callbacks never hold up this
            // removal, which may be running on the timer thread.
            if (_launcherServiceDuplexCallbacks.ContainsKey(soMachineId))
            {
                ThreadPool.QueueUserWorkItem(NotifyDebuggerLauncherDisconnected, soMachineId);

                RemoveLauncherServiceDuplexCallback(soMachineId);
            }

            int processId;
            if (!_launcherProcessIds.TryRemove(soMachineId, out processId))
            {
                _logger.LogWarn("Cannot relieve SoMachine process {0}",
                    new Object[] { soMachineId });
            }

            // Each SMB app started under this launcher is passed to
            // LauncherService.KillSoMachineBasicClients.
            List<Guid> smbIds = GetSmbAppsIds(soMachineId);
            foreach (Guid smbId in smbIds)
            {
                LauncherService.KillSoMachineBasicClients(smbId);
            }

            // Only results tagged with this launcher's guid are removed. After this,
            // GetOperationResult returns null for them.
            CleanOperationResults(soMachineId);
        }

        /// <summary>
        /// A failed TryRemove means another thread removed the same result first.
        /// </summary>
        private void CleanOperationResults(Guid soMachineId)
        {
            var correlationIds =
                _operationResults.Where(r => r.Value.SoMachineOneGuid.Equals(soMachineId))
                    .Select(r => r.Key)
                    .ToList();
            foreach (var correlationId in correlationIds)
            {
                OperationResponse result;
                if (!_operationResults.TryRemove(correlationId, out result))
                {
                    _logger.LogWarn("Cannot remove operation result with correlation id {0}",
                        new Object[] { correlationId });
                }
            }
        }

        /// <summary>
        /// Returns true when the launcher is still known. If the sweep dropped its counter while
        /// the process was alive, the channel of the current call is registered again. This only
        /// works inside a WCF duplex operation, since OperationContext.Current is null elsewhere.
        /// </summary>
        internal bool ResetSoMachineOneAliveCounter(Guid soMachineId)
        {
            if (_launcherInstancesRetry.ContainsKey(soMachineId))
            {
                //update 
                _launcherInstancesRetry.AddOrUpdate(soMachineId, LauncherApplicationRetryCounter, (key, oldValue) => LauncherApplicationRetryCounter);
                return true;
            }

            if (SoMachineOneExists(soMachineId))
            {
                _logger.LogError(
                    "SoMachineOne {0} is not disconnected from duplex service. Reconnecting...",
                    new Object[] { soMachineId });
                // The callback channel belongs to the incoming call, so this branch needs to run
                // on the service operation's thread.
                var callback = OperationContext.Current.GetCallbackChannel<ILauncherServiceDuplexCallback>();
                AddSoMachineClient(soMachineId, callback);
                return true;
            }

            _logger.LogError("SoMachineOne {0} is not connected to gateway service anymore.",
                new Object[] { soMachineId });

            return false;
        }

        /// <summary>
        /// Same rules as ResetSoMachineOneAliveCounter, but for an SMB: it is re-attached when its
        /// app record still exists, and it needs a current WCF duplex OperationContext.
        /// </summary>
        internal bool ResetSmbAliveCounter(Guid smbId)
        {
            if (_smbClientsInstancesRetry.ContainsKey(smbId))
            {
                //update 
                _smbClientsInstancesRetry.AddOrUpdate(smbId, SmbClientApplicationRetryCounter, (key, oldValue) => SmbClientApplicationRetryCounter);

                return true;
            }

            if (SoMachineBasicExists(smbId))
            {
                _logger.LogError("SMB {0} is not disconnected from duplex service. Reconnecting...",
                    new Object[] { smbId });
                var callback = OperationContext.Current.GetCallbackChannel<ISmbServiceDuplexCallback>();
                AddSmbClient(smbId, callback);

                return true;
            }

            _logger.LogError("SMB {0} is not connected to gateway service anymore.",
                new Object[] { smbId });
            return false;
        }

        /// <summary>
        /// Debugger clients are keyed by their callback object, and the value is their retry
        /// counter, starting at 5.
        /// </summary>
        internal void AddDebuggerClient(ILauncherDebuggerDuplexCallback subscribedCallback)
        {
            if (!_launcherDebugServiceDuplexCallbacks.TryAdd(subscribedCallback, 5))
            {
                _logger.LogWarn("Debugger client is already in callbacks list");
            }
        }

        internal bool ResetDebuggerAliveCounter(ILauncherDebuggerDuplexCallback callback)
        {
            if (_launcherDebugServiceDuplexCallbacks.ContainsKey(callback))
            {
                //update 
                _launcherDebugServiceDuplexCallbacks.AddOrUpdate(callback, 5, (key, oldValue) => 5);

                return true;
            }

            _logger.LogError(
                "Debugger client {0} is not connected to gateway service.");
            return false;
        }

        internal bool RemoveDebuggerClient(ILauncherDebuggerDuplexCallback callback)
        {
            _logger.LogInfo("Debugger client has been disconnected.");

            int value;
            var removeResult = _launcherDebugServiceDuplexCallbacks.TryRemove(callback, out value);
            if (!removeResult)
            {
                _logger.LogError(
                    "Debugger client {0} is not connected to gateway service.");
            }

            return removeResult;
        }

        /// <summary>
        /// The catch keeps a failing debugger callback from escaping a thread pool work item, where
        /// an unhandled exception would end the process. The first failure also ends the loop for
        /// the remaining debuggers.
        /// </summary>
        private void NotifyDebuggerLauncherDisconnected(object state)
        {
            try
            {
                var soMachineId = (Guid)state;
                foreach (KeyValuePair<ILauncherDebuggerDuplexCallback, int> callback in _launcherDebugServiceDuplexCallbacks)
                {
                    callback.Key.SetLauncherApplicationDisconnected(soMachineId);
                }
            }
            catch (Exception e)
            {
                _logger.LogError("Error while notifying debugger: {0}", e);
            }
        }

        /// <summary>
        /// The guid arrives boxed as object so the method fits a WaitCallback for
        /// ThreadPool.QueueUserWorkItem.
        /// </summary>
        internal void NotifyDebuggerNewLauncherConnected(object stateInfo)
        {
            try
            {
                var soMachineId = (Guid)stateInfo;
                foreach (KeyValuePair<ILauncherDebuggerDuplexCallback, int> callback in _launcherDebugServiceDuplexCallbacks)
                {
                    callback.Key.SetNewLauncherApplicationConnected(soMachineId);
                }
            }
            catch (Exception e)
            {
                _logger.LogError("Error while notifying debugger: {0}", e);
            }
        }

        private void NotifyDebuggerOperationResult(object state)
        {
            try
            {
                var operationResult = (OperationResponse)state;
                foreach (KeyValuePair<ILauncherDebuggerDuplexCallback, int> callback in _launcherDebugServiceDuplexCallbacks)
                {
                    callback.Key.SendNotification(operationResult);
                }
            }
            catch (Exception e)
            {
                _logger.LogError("Error while notifying debugger: {0}", e);
            }
        }
        #endregion

        #region OperationResult Management

        /// <summary>
        /// The result starts as Error. With SMB apps present, each one is marked NotSaved and the
        /// result waits in _soMachineSaveProjectsResults until every app reports. With none, it is
        /// Success at once and nothing waits. A new call replaces a pending save-all for the same
        /// launcher.
        /// </summary>
        internal SaveProjectsResult InitSavingAllStatus(Guid soMachineId, Guid smbId, Guid correlationId)
        {
            var saveProjectsResult = new SaveProjectsResult(correlationId)
            {
                ResponseCode = ResponseCode.Error,
                SoMachineOneGuid = soMachineId
            };
            
            if (HasSmbAppsLaunched(soMachineId))
            {
                // At least one SMB instance is running
                saveProjectsResult.ResponseCode = ResponseCode.Error;

                // Initialize saving statuses
                var savingStatuses = new Dictionary<Guid, SavingStatus>();
                // The set of apps is fixed here. Apps registered after this point are not waited
                // for.
                foreach (var app in SoMachineBasicApplications.Where(s => s.Value.SoMachineId == soMachineId))
                {
                    if (savingStatuses.ContainsKey(app.Key))
                    {
                        savingStatuses[app.Key] = SavingStatus.NotSaved;
                    }
                    else
                    {
                        savingStatuses.Add(app.Key, SavingStatus.NotSaved);
                    }
                }

                saveProjectsResult.SmbSavingStatus = savingStatuses;

                // Starts to "save all"
                _soMachineSaveProjectsResults.AddOrUpdate(soMachineId, saveProjectsResult,
                    (key, oldValue) => saveProjectsResult);
            }
            else
            {
                // No SMB instance is running
                saveProjectsResult.ResponseCode = ResponseCode.Success;
            }

            // Put in the global response dictionary
            AddOrReplaceResult(correlationId, saveProjectsResult);
            return saveProjectsResult;

        }

        /// <summary>
        /// Save and save-as share one pending slot per SMB, so the later Init replaces the earlier
        /// one.
        /// </summary>
        internal SaveProjectResult InitSavingOneStatus(Guid soMachineId, Guid smbId, Guid correlationId)
        {
            var saveProjectResult = new SaveProjectResult(correlationId)
            {
                ResponseCode = ResponseCode.Error,
                SoMachineBasicGuid = smbId,
                SoMachineOneGuid = soMachineId,
                SmbSavingStatus = SavingStatus.NotSaved
            };

            // Starts to "save"
            _smbSaveProjectResults.AddOrUpdate(smbId, saveProjectResult, (key, oldValue) => saveProjectResult);

            // Put in the global response dictionary
            AddOrReplaceResult(correlationId, saveProjectResult);
            return saveProjectResult;

        }

        internal SaveProjectAsResult InitSavingOneAsStatus(Guid soMachineId, Guid smbId, Guid correlationId, string projectFileFullPath)
        {
            var saveProjectAsResult = new SaveProjectAsResult(correlationId)
            {
                ResponseCode = ResponseCode.Error,
                SoMachineBasicGuid = smbId,
                SoMachineOneGuid = soMachineId,
                SmbSavingStatus = SavingStatus.NotSaved,
                ProjectFileFullPath = projectFileFullPath
            };
            

            // Starts to "save"
            _smbSaveProjectResults.AddOrUpdate(smbId, saveProjectAsResult, (key, oldValue) => saveProjectAsResult);

            // Put in the global response dictionary
            AddOrReplaceResult(correlationId, saveProjectAsResult);
            return saveProjectAsResult;

        }

        /// <summary>
        /// One SMB report can complete both a pending save-all and a pending single save. Example:
        /// a launcher has SMB apps A and B. A reports Success, so A becomes Saved and nothing is
        /// sent yet. B then reports Error, so B becomes NotSavedError, all apps have reported, and
        /// SavingNotExecutedForAll is sent. A report with no pending entry sends nothing.
        /// </summary>
        internal void UpdateSavingStatus(Guid soMachineId, Guid smbId, ResponseCode responseCode,
            string projectFilePath = null)
        {
            // update "save" results for SoMachineOne
            SaveProjectsResult saveProjectsResult;
            if (_soMachineSaveProjectsResults.TryGetValue(soMachineId, out saveProjectsResult))
            {
                // Update saving status of single SMB app
                saveProjectsResult.UpdateSavingStatus(smbId,
                    responseCode == ResponseCode.Success ? SavingStatus.Saved : SavingStatus.NotSavedError);

                // Update GenericResult
                AddOrReplaceResult(saveProjectsResult.CorrelationId, saveProjectsResult);

                // Send notification if all SMB apps have been executed
                if (saveProjectsResult.SaveExecutedForAll())
                {
                    // Update SaveProjectsResult code as Success if all ResponseCode are Success OR Error if there is at least one bad response
                    if (saveProjectsResult.AreAllSaved())
                    {
                        saveProjectsResult.ResponseCode = ResponseCode.Success;
                    }
                    else
                    {
                        saveProjectsResult.ResponseCode = ResponseCode.SavingNotExecutedForAll;
                    }

                    // Launch SaveProjects notification, once: the result is removed first, so that
                    // later reports for this launcher, or one that finishes at the same time, cannot
                    // send the same result again.
                    SaveProjectsResult removedResult;
                    if (!_soMachineSaveProjectsResults.TryRemove(soMachineId, out removedResult))
                    {
                        _logger.LogWarn("Cannot remove SaveProjectsResult for SoMachineOne {0}",
                            new Object[] { soMachineId });
                    }
                    else
                    {
                        SendNotification(soMachineId, saveProjectsResult);
                    }
                }
            }

            // update "save" results for single SMB app
            SaveProjectResult saveProjectResult;
            if (_smbSaveProjectResults.TryGetValue(smbId, out saveProjectResult))
            {
                if (responseCode == ResponseCode.Success)
                {
                    // Only the single-save path updates the stored project path. With an empty
                    // path, the result is still reported as Success and the app keeps its old
                    // path.
                    if (string.IsNullOrEmpty(projectFilePath))
                    {
                        _logger.LogError(
                            "Project file path is null or empty after save notification for SMB {0}",
                            new Object[] { smbId });
                             
                    }
                    else
                    {
                        // Update SMB project file path if save has succeeded
                        SoMachineBasicApp smbApp;
                        if (SoMachineBasicApplications.TryGetValue(smbId, out smbApp))
                        {
                            smbApp.ProjectFilePath = projectFilePath;
                        }
                        else
                        {
                            _logger.LogWarn("Cannot find SMB {0}",
                            new Object[] { smbId });
                        }

                    }
                }

                // Update results
                saveProjectResult.ResponseCode = responseCode;
                saveProjectResult.SmbSavingStatus = responseCode == ResponseCode.Success
                    ? SavingStatus.Saved
                    : SavingStatus.NotSavedError;

                // Update GenericResult
                AddOrReplaceResult(saveProjectResult.CorrelationId, saveProjectResult);

                SendNotification(soMachineId, saveProjectResult);
                // Removed after notifying so the next save on this SMB starts from a fresh entry.
                if (!_smbSaveProjectResults.TryRemove(smbId, out saveProjectResult))
                {
                    _logger.LogWarn("Cannot remove SaveProjectResult for SMB {0}", new Object[] { smbId });
                }
            }

        }

        /// <summary>
        /// Same scheme as InitSavingAllStatus: Error while SMB apps must still close, Success at
        /// once when there are none.
        /// </summary>
        internal CloseProjectsResult InitClosingAllStatus(Guid soMachineId, Guid smbId, Guid correlationId)
        {
            var closeProjectsResult = new CloseProjectsResult(correlationId)
            {
                SoMachineOneGuid = soMachineId
            };
            
            if (HasSmbAppsLaunched(soMachineId))
            {
                // At least one SMB instance is running
                closeProjectsResult.ResponseCode = ResponseCode.Error;

                // Initialize closing statuses
                var closingStatuses = new Dictionary<Guid, ClosingStatus>();
                foreach (var app in SoMachineBasicApplications.Where(s => s.Value.SoMachineId == soMachineId))
                {
                    if (closingStatuses.ContainsKey(app.Key))
                    {
                        closingStatuses[app.Key] = ClosingStatus.NotClosed;
                    }
                    else
                    {
                        closingStatuses.Add(app.Key, ClosingStatus.NotClosed);
                    }
                }

                closeProjectsResult.SmbClosingStatus = closingStatuses;

                // Starts to "close all"
                _soMachineCloseProjectsResults.AddOrUpdate(soMachineId, closeProjectsResult,
                    (key, oldValue) => closeProjectsResult);
            }
            else
            {
                // No SMB instance is running
                closeProjectsResult.ResponseCode = ResponseCode.Success;
            }

            // Put in the global response dictionary
            AddOrReplaceResult(correlationId, closeProjectsResult);

            return closeProjectsResult;

        }

        internal CloseProjectResult InitClosingOneStatus(Guid soMachineId, Guid smbId, Guid correlationId)
        {
            var closeProjectResult = new CloseProjectResult(correlationId)
            {
                ResponseCode = ResponseCode.Error,
                SoMachineBasicGuid = smbId,
                SoMachineOneGuid = soMachineId,
                SmbClosingStatus = ClosingStatus.NotClosed,
            };

            // Starts to "close"
            _smbCloseProjectResults.AddOrUpdate(smbId, closeProjectResult, (key, oldValue) => closeProjectResult);

            // Put in the global response dictionary
            AddOrReplaceResult(correlationId, closeProjectResult);

            return closeProjectResult;

        }

        /// <summary>
        /// When neither a close-all nor a single close is pending for this SMB, the project was
        /// closed from the editor itself, and the launcher gets a ProjectClosedNotification instead
        /// of a result. The SMB app record is not removed here.
        /// </summary>
        internal void UpdateClosingStatus(Guid soMachineId, Guid smbId,
            ClosingStatus closingStatus)
        {
            var smbAlone = true;

            // update "close" results for SoMachineOne
            CloseProjectsResult closeProjectsResult;
            if (_soMachineCloseProjectsResults.TryGetValue(soMachineId, out closeProjectsResult))
            {
                smbAlone = false;

                // Update SMB closing status
                closeProjectsResult.UpdateClosingStatus(smbId, closingStatus);

                // Get generic global result to update it
                var correlationId = closeProjectsResult.CorrelationId;

                // Send notification if all SMB have been closed
                if (closeProjectsResult.CloseExecutedForAll())
                {
                    // Update CloseProjectsResult code as Success if all ResponseCode are Success OR Error if there are at least one bad response
                    if (closeProjectsResult.AreAllClosed())
                    {
                        closeProjectsResult.ResponseCode = ResponseCode.Success;
                    }
                    else
                    {
                        closeProjectsResult.ResponseCode = ResponseCode.ClosingNotExecutedForAll;
                    }


                    // Launch CloseProjects notification, once: when two SMBs finish the close-all
                    // together, only the one that removes the result sends it.
                    CloseProjectsResult removedResult;
                    if (!_soMachineCloseProjectsResults.TryRemove(soMachineId, out removedResult))
                    {
                        _logger.LogWarn("Cannot remove CloseProjectsResult for SoMachineOne {0}",
                            new Object[] { soMachineId });
                    }
                    else
                    {
                        SendNotification(soMachineId, closeProjectsResult);
                    }

                    // Update GenericResult
                    AddOrReplaceResult(correlationId, closeProjectsResult);
                }
                else
                {
                    // Update GenericResult
                    AddOrReplaceResult(correlationId, closeProjectsResult);
                }
            }


            // update "close" results for single SMB app
            CloseProjectResult closeProjectResult;
            if (_smbCloseProjectResults.TryGetValue(smbId, out closeProjectResult))
            {
                smbAlone = false;

                closeProjectResult.SmbClosingStatus = closingStatus;
                // Any status other than Closed is reported as ClosingNotExecutedForAll.
                closeProjectResult.ResponseCode = closingStatus == ClosingStatus.Closed
                    ? ResponseCode.Success
                    : ResponseCode.ClosingNotExecutedForAll;

                // Update GenericResult
                AddOrReplaceResult(closeProjectResult.CorrelationId, closeProjectResult);

                SendNotification(soMachineId, closeProjectResult);
                if (!_smbCloseProjectResults.TryRemove(smbId, out closeProjectResult))
                {
                    _logger.LogWarn("Cannot remove CloseProjectResult for SMB {0}", new Object[] { smbId });
                }
            }

            // if SMB still alone -> it has been opened wihout SoMachineOne
            if (smbAlone)
            {
                SendNotification(soMachineId,
                    new ProjectClosedNotification(Guid.NewGuid())
                    {
                        SoMachineBasicGuid = smbId
                    });
            }
        }

        /// <summary>
        /// The result is stored and sent before the failure cleanup. On failure, the SMB's
        /// callback, counter, queue and app record are removed. On success, the app record, which
        /// AddSmbApp must already have created, gets its device type and starts clean.
        /// </summary>
        internal void UpdateOpenProjectResult(Guid soMachineId, Guid smbId, Guid correlationId, ResponseCode responseCode,
            string projectFileFullPath, string deviceType, int smbProcessId = 0)
        {
            // update "open" results for SMB app
            var openProjectResult = new OpenProjectResult(correlationId)
            {
                ResponseCode = responseCode,
                SoMachineBasicGuid = smbId,
                SoMachineOneGuid = soMachineId,
                ProjectFileFullPath = projectFileFullPath,
                DeviceType = deviceType,
                SoMachineBasicProcessId = smbProcessId,
            };

            // Replace "open" result
            AddOrReplaceResult(correlationId, openProjectResult);

            SendNotification(soMachineId, openProjectResult);

            // Remove SMB info if error
            if (responseCode != ResponseCode.Success)
            {
                RemoveSmbClient(smbId);
            }
            else
            {
                // Save SMB deviceType
                SetSmbDeviceType(smbId, deviceType);

                // Save SMB dirty state for SMBs opened without SMO 
                SetSmbIsDirty(smbId, false);
            }
        }

        /// <summary>
        /// Same flow as UpdateOpenProjectResult, except a created project starts dirty because it
        /// has never been saved.
        /// </summary>
        internal void UpdateCreateProjectResult(Guid soMachineId, Guid smbId, Guid correlationId, ResponseCode responseCode, string projectFileFullPath,
            string deviceType, int smbProcessId = 0)
        {
            // update "create" results for SMB app
            var createProjectResult = new CreateProjectResult(correlationId)
            {
                ResponseCode = responseCode,
                SoMachineBasicGuid = smbId,
                SoMachineOneGuid = soMachineId,
                ProjectFileFullPath = projectFileFullPath,
                DeviceType = deviceType,
                SoMachineBasicProcessId = smbProcessId
            };

            // Replace "create" result
            AddOrReplaceResult(correlationId, createProjectResult);

            SendNotification(soMachineId, createProjectResult);

            // Remove SMB info if error
            if (responseCode != ResponseCode.Success)
            {
                RemoveSmbClient(smbId);
            }
            else
            {
                // Save deviceType
                SetSmbDeviceType(smbId, deviceType);

                // Save dirty state for creat projects
                SetSmbIsDirty(smbId, true);
            }
        }

        /// <summary>
        /// Get information on the launched instances of SMB
        /// </summary>
        /// <returns>A collection of SMB applications</returns>
        internal ConcurrentDictionary<Guid, SoMachineBasicApp> GetSoMachineBasicApplications()
        {
            // Returns the live dictionary, so callers see and cause changes to the service's
            // state.
            return SoMachineBasicApplications;
        }

        /// <summary>
        /// Get Launchers (SoMachineOne) Ids
        /// </summary>
        /// <returns>A collection of Launchers guid</returns>
        internal List<Guid> GetLaunchersIds()
        {
            return _launcherServiceDuplexCallbacks.Keys.ToList();
        }

        /// <summary>
        /// Notify project is dirty
        /// </summary>
        /// <param name="soMachineId">The SoMacineOne Id</param>
        /// <param name="smbId">The SMB Id</param>
        internal void SetProjectDirty(Guid soMachineId, Guid smbId)
        {
            SendNotification(soMachineId,
                new ProjectDirtyNotification(Guid.NewGuid())
                {
                    SoMachineOneGuid = soMachineId,
                    SoMachineBasicGuid = smbId
                });
        }

        /// <summary>
        /// Check if SMB id corresponds to an existing SMB
        /// </summary>
        /// <param name="smbId">The id of the SMB to search for</param>
        /// <returns>True if the concurrentDictionnary contains the key SMB guid</returns>
        internal bool SoMachineBasicExists(Guid smbId)
        {
            return SoMachineBasicApplications.ContainsKey(smbId);
        }

        /// <summary>
        /// Check if SMO id corresponds to an existing SMO
        /// </summary>
        /// <param name="soMachineId">The id of the SMO to search for</param>
        /// <returns>True if the concurrentDictionnary contains the key SMO guid</returns>
        internal bool SoMachineOneExists(Guid soMachineId)
        {
            // A launcher counts as existing while its process id is registered, even after the
            // sweep has dropped its callback.
            return _launcherProcessIds.ContainsKey(soMachineId);
        }

        /// <summary>
        /// Get SoMachineOne Id corresponding to a SMB (Id of the process who have created the project instance)
        /// </summary>
        /// <param name="smbId">Id of the client to search for</param>
        /// <returns>SoMachine id</returns>
        internal Guid GetSoMachineOneFromSoMachineBasic(Guid smbId)
        {
            SoMachineBasicApp smbApp;
            if (SoMachineBasicApplications.TryGetValue(smbId, out smbApp))
            {
                return smbApp.SoMachineId;
            }

            _logger.LogWarn("Cannot find SMB {0}",
                new Object[] { smbId });
            
            // Callers get Guid.Empty when the SMB is unknown.
            return Guid.Empty;
        }

        /// <summary>
        /// Gets the process id of the SMO
        /// </summary>
        /// <param name="soMachineId">The id of the SoMachine to search for</param>
        /// <returns>The SoMachineOne process id</returns>
        internal int GetSoMachineProcessId(Guid soMachineId)
        {
            int processId;
            if (_launcherProcessIds.TryGetValue(soMachineId, out processId))
            {
                return processId;
            }

            _logger.LogWarn("Cannot find SoMachine process {0}",
                new Object[] { soMachineId });

            // Returns -1 when unknown. A stored 0 is treated elsewhere as not running.
            return -1;
        }

        /// <summary>
        /// Gets the process id of a SMB
        /// </summary>
        /// <param name="smbId">The id of the SMB to search for</param>
        /// <returns>The SoMachineBasic (project) process id</returns>
        internal int GetSmbProcessId(Guid smbId)
        {
            SoMachineBasicApp smbApp;
            if (SoMachineBasicApplications.TryGetValue(smbId, out smbApp))
            {
                return smbApp.ProcessId;
            }

            _logger.LogWarn("Cannot find SMB {0}",
                new Object[] { smbId });

            return -1;
        }

        /// <summary>
        /// Set the process Id of a SMB app
        /// </summary>
        /// <param name="smbId">The id of the SMB app to update</param>
        /// <param name="smbProcessId">The new process id</param>
        internal void SetSmbProcessId(Guid smbId, int smbProcessId)
        {
            SoMachineBasicApp smbApp;
            if (SoMachineBasicApplications.TryGetValue(smbId, out smbApp))
            {
                smbApp.ProcessId = smbProcessId;
            }
            else
            {
                _logger.LogWarn("Cannot find SMB {0}",
                    new Object[] { smbId });

            }
        }

        /// <summary>
        /// Set the deviceType of a SMB app
        /// </summary>
        /// <param name="smbId">The id of the SMB app to update</param>
        /// <param name="deviceType">The type of device managed by SMB app</param>
        internal void SetSmbDeviceType(Guid smbId, string deviceType)
        {
            SoMachineBasicApp smbApp;
            if (SoMachineBasicApplications.TryGetValue(smbId, out smbApp))
            {
                smbApp.DeviceType = deviceType;
            }
            else
            {
                _logger.LogWarn("Cannot find SMB {0}",
                    new Object[] { smbId });

            }
        }

        /// <summary>
        /// Set the dirty state of the project managed by a SMB app
        /// </summary>
        /// <param name="smbId">The id of the SMB app</param>
        /// <param name="isDirty">The new dirty state</param>
        internal void SetSmbIsDirty(Guid smbId, bool isDirty)
        {
            SoMachineBasicApp smbApp;
            if (SoMachineBasicApplications.TryGetValue(smbId, out smbApp))
            {
                smbApp.IsDirty = isDirty;
            }
            else
            {
                _logger.LogWarn("Cannot find SMB {0}",
                    new Object[] { smbId });
            }
        }

        /// <summary>
        /// Register a SMB app launched by a SoMachineOne
        /// </summary>
        /// <param name="smbId">The id of the SMB app</param>
        /// <param name="soMachineId">The id of the SoMachineOne</param>
        /// <param name="projectFileFullPath">The project file path</param>
        internal void AddSmbApp(Guid smbId, Guid soMachineId, string projectFileFullPath)
        {
            // No process id is set here. While it reads 0, IsSmbProcessRunning reports the app as
            // not running. Once the app also has a retry counter, the next sweep removes it and
            // reports it closed, so SetSmbProcessId has to come before that tick.
            var isAdded = SoMachineBasicApplications.TryAdd(smbId,
                new SoMachineBasicApp { SoMachineId = soMachineId, ProjectFilePath = projectFileFullPath });
            if (!isAdded)
            {
                _logger.LogWarn("Cannot add SMB {0}, with SMO id={1}, Project file path={2}",
                    new Object[] { smbId, soMachineId, projectFileFullPath });
            }
        }

        /// <summary>
        /// Get the ids of the SMB apps associated with a SoMachineOne
        /// </summary>
        /// <param name="soMachineId">The id of the SoMachineOne</param>
        internal List<Guid> GetSmbAppsIds(Guid soMachineId)
        {
            return SoMachineBasicApplications.Where(smb => smb.Value.SoMachineId == soMachineId).Select(smb => smb.Key).ToList();
        }

        internal bool IsProjectAlreadyOpened(string projectFileFullPath)
        {
            // Uses ordinal, case-sensitive comparison, so paths that differ only in case or
            // separators count as different projects. Every registered app needs a non-null
            // ProjectFilePath for this call.
            return SoMachineBasicApplications.Any(smbApp => smbApp.Value.ProjectFilePath.Equals(projectFileFullPath));
        }
        #endregion

        #region Utilities Section

        /// <summary>
        /// Check if the SoMachineOne (id=soMachineId) manages a set of SMB
        /// </summary>
        /// <param name="soMachineId">The id of the SoMaciheOne</param>
        /// <returns>True if at least one SMB is associated with the SoMaciheOne</returns>
        private static bool HasSmbAppsLaunched(Guid soMachineId)
        {
            // Entries with a null app value are skipped.
            return SoMachineBasicApplications.Any(smb => smb.Value != null && smb.Value.SoMachineId == soMachineId);
        }

        /// <summary>
        /// Check if SoMachineOne launcher is running
        /// </summary>
        /// <param name="soMachineId">SoMachineOne launcher Id</param>
        private bool IsSoMachineOneProcessRunning(Guid soMachineId)
        {
            int processId;
            bool getResult = _launcherProcessIds.TryGetValue(soMachineId, out processId);
            if (!getResult)
            {
                _logger.LogWarn("Cannot find SoMachine process {0}",
                    new Object[] { soMachineId });
            }

            bool returnValue;
            if (getResult && processId != 0)
            {
                try
                {
                    // GetProcessById throws ArgumentException when no process with that id is
                    // running. A process that has reused the id still counts as running.
                    Process.GetProcessById(processId);
                    returnValue = true;
                }
                catch (ArgumentException ) // If Process is not running anymore -> OK to return false
                {
                    _logger.LogInfo("SoMachineOne process {0} is not running anymore: {1}",
                        new Object[] { processId, soMachineId });
                    Console.WriteLine("SoMachineOne process {0} is not running anymore: {1}", processId, soMachineId);
                    returnValue = false;
                }
            }
            else
            {
                return false;
            }

            return returnValue;
        }

        /// <summary>
        /// Check if SMB is running
        /// </summary>
        /// <param name="smbId">SMB Id</param>
        private bool IsSmbProcessRunning(Guid smbId)
        {
            SoMachineBasicApp smbApp;
            bool getResult = SoMachineBasicApplications.TryGetValue(smbId, out smbApp);
            if (!getResult)
            {
                _logger.LogWarn("Cannot find SMB {0}",
                    new Object[] { smbId });
            }

            bool returnValue;
            if (getResult && smbApp != null && smbApp.ProcessId != 0)
            {
                try
                {
                    // Same check for an SMB process. An id of 0 is never looked up and counts as
                    // not running.
                    Process.GetProcessById(smbApp.ProcessId);
                    returnValue = true;
                }
                catch (ArgumentException ) // If Process is not running anymore -> OK to return false
                {
                    _logger.LogInfo("SMB process {0} is not running anymore: {1}",
                        new Object[] { smbApp.ProcessId, smbId });
                    Console.WriteLine("SMB process {0} is not running anymore: {1}", smbApp.ProcessId, smbId);
                    returnValue = false;
                }
            }
            else
            {
                return false;
            }

            return returnValue;
        }

        /// <summary>
        /// Remove a SoMachineOne client and its callback
        /// </summary>
        /// <param name="soMachineId">The SoMachineOne id to remove</param>
        private void RemoveLauncherServiceDuplexCallback(Guid soMachineId)
        {
            ILauncherServiceDuplexCallback old;
            if (!_launcherServiceDuplexCallbacks.TryRemove(soMachineId, out old))
            {
                _logger.LogWarn("Cannot remove SoMachineOne client duplex callback for {0}",
                    new Object[] { soMachineId });
            }

            int count;
            if (!_launcherInstancesRetry.TryRemove(soMachineId, out count))
            {
                _logger.LogWarn("Cannot remove SoMachineOne client retry counter for {0}",
                    new Object[] { soMachineId });
            }
        }

        /// <summary>
        /// Remove a SMB client callback
        /// </summary>
        /// <param name="smbId">The SMB id to remove</param>
        private void RemoveSmbClientsServiceDuplexCallback(Guid smbId)
        {
            ISmbServiceDuplexCallback old;
            if (!_smbClientsServiceDuplexCallbacks.TryRemove(smbId, out old))
            {
                _logger.LogWarn("Cannot remove SMB client duplex callback for {0}",
                    new Object[] { smbId });
            }

            int count;
            if (!_smbClientsInstancesRetry.TryRemove(smbId, out count))
            {
                _logger.LogWarn("Cannot remove SMB client retry counter for {0}",
                    new Object[] { smbId });
            }
        }

        /// <summary>
        /// Remove SMB client and related information
        /// </summary>
        /// <param name="smbId">The SMB id to remove</param>
        private void RemoveSoMachineBasicApplication(Guid smbId)
        {
            // Remove operation manager
            OperationManager operationManager;
            if (!_operationManagers.TryRemove(smbId, out operationManager))
            {
                _logger.LogWarn("Cannot remove operation manager for SMB {0}",
                    new Object[] { smbId });
            }

            // Remove SMB
            SoMachineBasicApp soMachineBasicApp;
            bool removeResult = SoMachineBasicApplications.TryRemove(smbId, out soMachineBasicApp);
            if (!removeResult)
            {
                _logger.LogWarn("Cannot remove SMB {0}",
                    new Object[] { smbId });
            }
        }

        /// <summary>
        /// Decrement SoMachineOne retry counter
        /// </summary>
        /// <param name="soMachineId">The id of SoMachineOne client</param>
        private void DecrementLauncherRetryCounter(Guid soMachineId)
        {
            // AddOrUpdate re-adds an entry with 5 when the key is absent, so the sweep skips a key
            // removed since its snapshot.
            int retryCounter = _launcherInstancesRetry.AddOrUpdate(soMachineId, LauncherApplicationRetryCounter, (key, oldValue) => oldValue - 1);
            Console.WriteLine("Decrement launcher retry counter: {0}", retryCounter);
        }

        /// <summary>
        /// Decrement SMB retry counter
        /// </summary>
        /// <param name="smbId">The id of SMB client</param>
        private void DecrementSmbRetryCounter(Guid smbId)
        {
            // decrement smb retry counter
            int retryCounter = _smbClientsInstancesRetry.AddOrUpdate(smbId, SmbClientApplicationRetryCounter, (key, oldValue) => oldValue - 1);
            Console.WriteLine("Decrement SMB retry counter: {0}", retryCounter);
        }
        #endregion

        #region Operations Sequenced Code

        /// <summary>
        /// One queue per SMB. The first operation creates the queue and starts it, and later
        /// operations are appended to the running queue.
        /// </summary>
        internal void PutOperationInQueue(Guid smbId, Guid soMachineId, Guid correlationId,
            Func<OperationResponse> function)
        {
            _logger.LogInfo("Put operation in queue: SMB={0} corId={1}", new Object[] { smbId, correlationId });

            // The lock keeps two operations for a new SMB from creating two queues.
            lock (_operationManagers)
            {
                // check if we need to create a new queue
                if (!_operationManagers.ContainsKey(smbId))
                {
                    // Create and register the operation queue and associated callback
                    OperationManager operationManager = new OperationManager(smbId, soMachineId);
                    operationManager.EnqueueItem(new Operation(correlationId, function));
                    // The handler is attached before RunWorkerAsync so that a queue which finishes at
                    // once still has its completion observed.
                    operationManager.RunWorkerCompleted += SmbQueueRunWorkerCompleted;

                    // start to work on the queue
                    if (!operationManager.IsBusy)
                    {
                        operationManager.RunWorkerAsync();
                    }

                    // Add to operations queue
                    if (!_operationManagers.TryAdd(smbId, operationManager))
                    {
                        _logger.LogWarn("Cannot add operationManager for SMB {0}",
                            new Object[] { smbId });
                        return;
                    }
                }
                else
                {
                    _operationManagers[smbId].EnqueueItem(new Operation(correlationId, function));
                }
            }
        }


        /// <summary>
        /// Check Cancelled and Error before reading e.Result, because Result rethrows the worker's
        /// error, or throws after a cancellation. Cancelled and failed runs send no notification to
        /// the launcher.
        /// </summary>
        private void SmbQueueRunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            if (e.Cancelled)
            {
                _logger.LogInfo("Canceled!");
                return;
            }

            if (e.Error != null)
            {
                _logger.LogInfo("Error: " + e.Error.Message);
                return;
            }

            //  Notify
            OperationManager queue = (OperationManager)sender;
            // The result goes to the launcher recorded in the queue when it was created.
            var result = (OperationResponse)e.Result;

            if (result != null)
            {
                // Send notification
                SendNotification(queue.SoMachineId, result);
            }
        }
        #endregion

        #region Send Notifications

        /// <summary>
        /// Sends notification using LauncherServiceDuplexCallback (for SoMachineOne notifications)
        /// and to the connected debuggers
        /// </summary>
        /// <param name="soMachineId">SoMachineOne id</param>
        /// <param name="result">The operation response</param>
        private void SendNotification(Guid soMachineId, OperationResponse result)
        {
            // Without a registered callback the launcher is skipped and only a warning is logged,
            // but debuggers are still notified. Exceptions from the callback channel are not
            // caught here and reach the caller.
            ILauncherServiceDuplexCallback callbackChannel;
            if (!_launcherServiceDuplexCallbacks.TryGetValue(soMachineId, out callbackChannel))
            {
                _logger.LogWarn("Cannot find SoMachineOne client duplex callback {0}",
                    new Object[] { soMachineId });
            }
            else
            {
                // send
                callbackChannel.SendNotification(result);
            }

            // Send notification to debugger
            ThreadPool.QueueUserWorkItem(NotifyDebuggerOperationResult, result);

        }

        #endregion

        #region OperationResult CRUD

        /// <summary>
        /// The last write for a correlation id wins.
        /// </summary>
        public void AddOrReplaceResult(Guid correlationId, OperationResponse result)
        {
            _operationResults.AddOrUpdate(correlationId, result, (key, oldValue) => result);
        }

        /// <summary>
        /// Returns null for an unknown id or one already cleaned up.
        /// </summary>
        public OperationResponse GetOperationResult(Guid correlationId)
        {
            OperationResponse result;
            _operationResults.TryGetValue(correlationId, out result);

            return result;
        }
        #endregion
    }
}

namespace JaldeMex.Automation.SoMachineBasic.Communication.SoMachineLauncherService
{
    using System;
    using System.ServiceModel;
    using System.ServiceProcess;
    using System.Threading;
    using Common.CommonCore.Log;
    using SoMachineWcfContracts;
    using ILogger = JaldeMex.Automation.SoMachineBasic.Common.CommonCore.Log.ILogger;

    /// <summary>
    /// LauncherServiceDuplex class.
    /// </summary>
    public class LauncherServiceDuplex : ServiceBase, ILauncherServiceDuplex
    {
        private readonly ILogger _logger = LoggerManager.Get("Gateway");

        /// <summary>
        /// Connect SoMachine to server
        /// </summary>
        /// <param name="processId">SoMachine's PID.</param>
        /// <param name="version">SoMachine one's version.</param>
        /// <param name="uiLanguage">The user interface language.</param>
        /// <exception cref="System.ArgumentNullException">version is null or empty.</exception>
        /// <returns>Id of SoMachine</returns>
        public Guid Connect(int processId, string version, string uiLanguage)
        {
            // An empty version is rejected with ArgumentNullException, so callers see the same
            // exception type for both null and "".
            if (string.IsNullOrEmpty(version))
            {
                throw new ArgumentNullException("version");
            }

            // Stays Guid.Empty when there is no operation context, so callers must treat an empty
            // id as a failed connect.
            var soMachineGuid = Guid.Empty;

            if (OperationContext.Current != null)
            {
                // The callback channel only exists inside a WCF call, which is why registration is
                // guarded by the OperationContext check.
                var callback = OperationContext.Current.GetCallbackChannel<ILauncherServiceDuplexCallback>();

                // Create ID for SoMachine
                soMachineGuid = Guid.NewGuid();

                // Send back SoMachine's ID
                LauncherSingleton.Instance.UiLanguage = uiLanguage;
                // Language and version are stored on the shared singleton, so each new connection
                // overwrites the values set by earlier ones.
                LauncherSingleton.Instance.SoMachineOneVersion = version;
                // The process is registered before the callback client, so the id already has a
                // process when the client becomes reachable.
                LauncherSingleton.Instance.AddSoMachineProcess(soMachineGuid, processId);
                LauncherSingleton.Instance.AddSoMachineClient(soMachineGuid, callback);

                // Notification runs on the thread pool so Connect can return the id without
                // waiting for it.
                ThreadPool.QueueUserWorkItem(LauncherSingleton.Instance.NotifyDebuggerNewLauncherConnected, soMachineGuid);
            }

            return soMachineGuid;
        }

        /// <summary>
        /// Disconnect SoMachine from server
        /// </summary>
        /// <param name="soMachineId">SoMachine's Id.</param>
        /// <returns><c>true</c> if succeed to disconnect; otherwise, <c>false</c></returns>
        public bool Disconnect(Guid soMachineId)
        {
            _logger.LogInfo("LauncherServiceDuplex.Disconnect: {0}", soMachineId);

            var result = false;
            // Without an operation context nothing is removed and false is returned, even for a
            // known id.
            if (OperationContext.Current != null)
            {
                LauncherSingleton.Instance.RemoveSoMachineClient(soMachineId);
                result = true;
            }

            return result;
        }

        /// <summary>
        /// SoMachine heart beat
        /// </summary>
        /// <param name="soMachineId">SoMachine's Id.</param>
        /// <returns><c>true</c> if heart beat detected; otherwise, <c>false</c>.</returns>
        public bool IsAlive(Guid soMachineId)
        {
            Console.WriteLine(string.Format("Received heart beat from SoMachineOne '{0}'", soMachineId));

            // The heart beat result comes from the singleton, so an unknown id reports false
            // rather than throwing.
            return LauncherSingleton.Instance.ResetSoMachineOneAliveCounter(soMachineId);
        }
    }
}

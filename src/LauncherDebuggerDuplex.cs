using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceProcess;

using JaldeMex.Automation.SoMachineBasic.Communication.SoMachineWcfContracts;
using JaldeMex.Automation.SoMachineBasic.Communication.SoMachineWcfContracts.Models;

using JaldeMex.Automation.SoMachineBasic.Common.CommonCore.Log;

namespace JaldeMex.Automation.SoMachineBasic.Communication.SoMachineLauncherService
{
    /// <summary>
    /// Service that is used to handle the plug-in debuggers duplex request
    /// </summary>
    public class LauncherDebuggerDuplex : ServiceBase, ILauncherDebuggerDuplex
    {
        /// <summary>
        /// Shares the "Gateway" log name, so these entries appear with the gateway's own.
        /// </summary>
        private readonly ILogger _logger = LoggerManager.Get("Gateway");

        /// <summary>
        /// Default constructor
        /// </summary>
        public LauncherDebuggerDuplex()
        {

        }

        /// <summary>
        /// Adds provided call back channel to list of clients interested in receiving notification from
        /// plug-ins running debugger
        /// </summary>
        public void Connect()
        {
            // Current is null when this runs outside a WCF operation, and then no callback channel
            // exists, so the call does nothing.
            if (OperationContext.Current != null)
            {
                // Gets reference to Debugger client to communicates with
                ILauncherDebuggerDuplexCallback debuggerClientChannel = OperationContext.Current.GetCallbackChannel<ILauncherDebuggerDuplexCallback>();

                // Adds channel to collection
                LauncherSingleton.Instance.AddDebuggerClient(debuggerClientChannel);
            }
        }

        /// <summary>
        /// Remove gateway to debugger duplex callback channel
        /// </summary>
        public bool Disconnect()
        {
            _logger.LogInfo("Disconnect debug manager");

            bool isSuccess = false;
            // Outside a WCF operation there is no channel to remove, so false is returned.
            if (OperationContext.Current != null)
            {
                // Gets reference to debugger client channel
                ILauncherDebuggerDuplexCallback channelClient = OperationContext.Current.GetCallbackChannel<ILauncherDebuggerDuplexCallback>();

                // The callback channel of the current session is the key, so a client can only
                // remove its own registration.
                isSuccess = LauncherSingleton.Instance.RemoveDebuggerClient(channelClient);
            }

            return isSuccess;
        }

        /// <summary>
        /// Resets debugger channel TTL
        /// </summary>
        public bool IsAlive()
        {
            bool isSuccess = false;

            // False when called outside a WCF operation, since there is no channel whose counter
            // could be reset.
            if (OperationContext.Current != null)
            {
                // Gets reference to debugger
                ILauncherDebuggerDuplexCallback debuggerChannel = OperationContext.Current.GetCallbackChannel<ILauncherDebuggerDuplexCallback>();

                // Clients must call this repeatedly; the result of the reset is passed back as the
                // return value.
                isSuccess = LauncherSingleton.Instance.ResetDebuggerAliveCounter(debuggerChannel);
            }

            return isSuccess;
        }

        /// <summary>
        /// Gets the id of all gateway under management
        /// </summary>
        public List<Guid> GetLauncherApplications()
        {
            return LauncherSingleton.Instance.GetLaunchersIds();
        }

        /// <summary>
        /// Gets SoMachineBasic processes under management.
        /// </summary>
        public ConcurrentDictionary<Guid, SoMachineBasicApp> GetSmbLauncherAssociations()
        {
            // Maps each launcher id to its SoMachineBasic process, the tool instance that launcher
            // manages.
            return LauncherSingleton.Instance.GetSoMachineBasicApplications();
        }
    }
}

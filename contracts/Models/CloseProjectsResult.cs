namespace JaldeMex.Automation.SoMachineBasic.Communication.SoMachineWcfContracts.Models
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.Serialization;

    /// <summary>
    /// Result of a close all projects operation, with the closing status of each SoMachineBasic
    /// application of the launcher
    /// </summary>
    [DataContract]
    public class CloseProjectsResult : OperationResponse
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CloseProjectsResult"/> class.
        /// </summary>
        /// <param name="correlationId">The correlation id.</param>
        public CloseProjectsResult(Guid correlationId)
            : base(correlationId)
        {
            this.SmbClosingStatus = new Dictionary<Guid, ClosingStatus>();
        }

        /// <summary>
        /// Gets or sets the closing status of each SoMachineBasic application.
        /// Editors report from their own sessions, so the methods below lock the dictionary.
        /// </summary>
        [DataMember]
        public Dictionary<Guid, ClosingStatus> SmbClosingStatus { get; set; }

        /// <summary>
        /// Sets the closing status of one of the SoMachineBasic applications waited for. An
        /// application that is not waited for is ignored.
        /// </summary>
        /// <param name="smbId">The SoMachineBasic id.</param>
        /// <param name="closingStatus">The closing status.</param>
        public void UpdateClosingStatus(Guid smbId, ClosingStatus closingStatus)
        {
            var statuses = this.SmbClosingStatus;
            lock (statuses)
            {
                if (statuses.ContainsKey(smbId))
                {
                    statuses[smbId] = closingStatus;
                }
            }
        }

        /// <summary>
        /// Checks whether every SoMachineBasic application has reported its closing.
        /// </summary>
        /// <returns><c>true</c> if no application is still NotClosed.</returns>
        public bool CloseExecutedForAll()
        {
            var statuses = this.SmbClosingStatus;
            lock (statuses)
            {
                return statuses.Values.All(status => status != ClosingStatus.NotClosed);
            }
        }

        /// <summary>
        /// Checks whether every SoMachineBasic application has closed its project.
        /// </summary>
        /// <returns><c>true</c> if all applications are Closed.</returns>
        public bool AreAllClosed()
        {
            var statuses = this.SmbClosingStatus;
            lock (statuses)
            {
                return statuses.Values.All(status => status == ClosingStatus.Closed);
            }
        }
    }
}

namespace JaldeMex.Automation.SoMachineBasic.Communication.SoMachineWcfContracts.Models
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.Serialization;

    /// <summary>
    /// Result of a save all projects operation, with the saving status of each SoMachineBasic
    /// application of the launcher
    /// </summary>
    [DataContract]
    public class SaveProjectsResult : OperationResponse
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SaveProjectsResult"/> class.
        /// </summary>
        /// <param name="correlationId">The correlation id.</param>
        public SaveProjectsResult(Guid correlationId)
            : base(correlationId)
        {
            this.SmbSavingStatus = new Dictionary<Guid, SavingStatus>();
        }

        /// <summary>
        /// Gets or sets the saving status of each SoMachineBasic application.
        /// Editors report from their own sessions, so the methods below lock the dictionary.
        /// </summary>
        [DataMember]
        public Dictionary<Guid, SavingStatus> SmbSavingStatus { get; set; }

        /// <summary>
        /// Sets the saving status of one of the SoMachineBasic applications waited for. An
        /// application that is not waited for is ignored.
        /// </summary>
        /// <param name="smbId">The SoMachineBasic id.</param>
        /// <param name="savingStatus">The saving status.</param>
        public void UpdateSavingStatus(Guid smbId, SavingStatus savingStatus)
        {
            var statuses = this.SmbSavingStatus;
            lock (statuses)
            {
                if (statuses.ContainsKey(smbId))
                {
                    statuses[smbId] = savingStatus;
                }
            }
        }

        /// <summary>
        /// Checks whether every SoMachineBasic application has reported its saving.
        /// </summary>
        /// <returns><c>true</c> if no application is still NotSaved.</returns>
        public bool SaveExecutedForAll()
        {
            var statuses = this.SmbSavingStatus;
            lock (statuses)
            {
                return statuses.Values.All(status => status != SavingStatus.NotSaved);
            }
        }

        /// <summary>
        /// Checks whether every SoMachineBasic application has saved its project.
        /// </summary>
        /// <returns><c>true</c> if all applications are Saved.</returns>
        public bool AreAllSaved()
        {
            var statuses = this.SmbSavingStatus;
            lock (statuses)
            {
                return statuses.Values.All(status => status == SavingStatus.Saved);
            }
        }
    }
}

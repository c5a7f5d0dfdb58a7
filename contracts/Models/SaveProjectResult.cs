namespace JaldeMex.Automation.SoMachineBasic.Communication.SoMachineWcfContracts.Models
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// Result of a save project operation
    /// </summary>
    [DataContract]
    public class SaveProjectResult : OperationResponse
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SaveProjectResult"/> class.
        /// </summary>
        /// <param name="correlationId">The correlation id.</param>
        public SaveProjectResult(Guid correlationId)
            : base(correlationId)
        {
        }

        /// <summary>
        /// Gets or sets the saving status of the SoMachineBasic application.
        /// </summary>
        [DataMember]
        public SavingStatus SmbSavingStatus { get; set; }
    }
}

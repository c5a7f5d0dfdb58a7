namespace JaldeMex.Automation.SoMachineBasic.Communication.SoMachineWcfContracts.Models
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// Result of a close project operation
    /// </summary>
    [DataContract]
    public class CloseProjectResult : OperationResponse
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CloseProjectResult"/> class.
        /// </summary>
        /// <param name="correlationId">The correlation id.</param>
        public CloseProjectResult(Guid correlationId)
            : base(correlationId)
        {
        }

        /// <summary>
        /// Gets or sets the closing status of the SoMachineBasic application.
        /// </summary>
        [DataMember]
        public ClosingStatus SmbClosingStatus { get; set; }
    }
}

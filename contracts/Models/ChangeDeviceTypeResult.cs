namespace JaldeMex.Automation.SoMachineBasic.Communication.SoMachineWcfContracts.Models
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// Result of a change device type operation
    /// </summary>
    [DataContract]
    public class ChangeDeviceTypeResult : OperationResponse
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ChangeDeviceTypeResult"/> class.
        /// </summary>
        /// <param name="correlationId">The correlation id.</param>
        public ChangeDeviceTypeResult(Guid correlationId)
            : base(correlationId)
        {
        }

        /// <summary>
        /// Gets or sets the new device type.
        /// </summary>
        [DataMember]
        public string NewDeviceType { get; set; }
    }
}

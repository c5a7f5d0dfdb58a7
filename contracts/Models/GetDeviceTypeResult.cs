namespace JaldeMex.Automation.SoMachineBasic.Communication.SoMachineWcfContracts.Models
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// Result of a get device type operation
    /// </summary>
    [DataContract]
    public class GetDeviceTypeResult : OperationResponse
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="GetDeviceTypeResult"/> class.
        /// </summary>
        /// <param name="correlationId">The correlation id.</param>
        public GetDeviceTypeResult(Guid correlationId)
            : base(correlationId)
        {
        }

        /// <summary>
        /// Gets or sets the device type of the project.
        /// </summary>
        [DataMember]
        public string DeviceType { get; set; }
    }
}

namespace JaldeMex.Automation.SoMachineBasic.Communication.SoMachineWcfContracts.Models
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// Result of a show device operation
    /// </summary>
    [DataContract]
    public class ShowDeviceResult : OperationResponse
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ShowDeviceResult"/> class.
        /// </summary>
        /// <param name="correlationId">The correlation id.</param>
        public ShowDeviceResult(Guid correlationId)
            : base(correlationId)
        {
        }
    }
}

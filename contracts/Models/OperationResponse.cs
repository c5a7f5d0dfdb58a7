namespace JaldeMex.Automation.SoMachineBasic.Communication.SoMachineWcfContracts.Models
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// Response of an operation, and base of every result and notification
    /// </summary>
    [DataContract]
    [KnownType(typeof(OpenProjectResult))]
    [KnownType(typeof(CreateProjectResult))]
    [KnownType(typeof(SaveProjectResult))]
    [KnownType(typeof(SaveProjectAsResult))]
    [KnownType(typeof(SaveProjectsResult))]
    [KnownType(typeof(CloseProjectResult))]
    [KnownType(typeof(CloseProjectsResult))]
    [KnownType(typeof(ChangeDeviceTypeResult))]
    [KnownType(typeof(ShowDeviceResult))]
    [KnownType(typeof(GetDeviceTypeResult))]
    [KnownType(typeof(GetProjectStateResult))]
    [KnownType(typeof(ProjectClosedNotification))]
    [KnownType(typeof(ProjectDirtyNotification))]
    public class OperationResponse
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="OperationResponse"/> class.
        /// </summary>
        /// <param name="correlationId">The correlation id.</param>
        public OperationResponse(Guid correlationId)
        {
            this.CorrelationId = correlationId;
        }

        /// <summary>
        /// Gets the correlation id of the request this response answers.
        /// </summary>
        [DataMember]
        public Guid CorrelationId { get; private set; }

        /// <summary>
        /// Gets or sets the response code.
        /// </summary>
        [DataMember]
        public ResponseCode ResponseCode { get; set; }

        /// <summary>
        /// Gets or sets the SoMachineOne (launcher) id.
        /// </summary>
        [DataMember]
        public Guid SoMachineOneGuid { get; set; }

        /// <summary>
        /// Gets or sets the SoMachineBasic id.
        /// </summary>
        [DataMember]
        public Guid SoMachineBasicGuid { get; set; }
    }
}

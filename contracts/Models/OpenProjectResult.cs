namespace JaldeMex.Automation.SoMachineBasic.Communication.SoMachineWcfContracts.Models
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// Result of an open project operation
    /// </summary>
    [DataContract]
    public class OpenProjectResult : OperationResponse
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="OpenProjectResult"/> class.
        /// </summary>
        /// <param name="correlationId">The correlation id.</param>
        public OpenProjectResult(Guid correlationId)
            : base(correlationId)
        {
        }

        /// <summary>
        /// Gets or sets the project file full path.
        /// </summary>
        [DataMember]
        public string ProjectFileFullPath { get; set; }

        /// <summary>
        /// Gets or sets the device type of the project.
        /// </summary>
        [DataMember]
        public string DeviceType { get; set; }

        /// <summary>
        /// Gets or sets the process id of the SoMachineBasic application.
        /// </summary>
        [DataMember]
        public int SoMachineBasicProcessId { get; set; }
    }
}

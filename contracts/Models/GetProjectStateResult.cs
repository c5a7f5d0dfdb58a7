namespace JaldeMex.Automation.SoMachineBasic.Communication.SoMachineWcfContracts.Models
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// Result of a get project state operation
    /// </summary>
    [DataContract]
    public class GetProjectStateResult : OperationResponse
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="GetProjectStateResult"/> class.
        /// </summary>
        /// <param name="correlationId">The correlation id.</param>
        public GetProjectStateResult(Guid correlationId)
            : base(correlationId)
        {
        }

        /// <summary>
        /// Gets or sets the state of the project.
        /// </summary>
        [DataMember]
        public ProjectState ProjectState { get; set; }
    }
}

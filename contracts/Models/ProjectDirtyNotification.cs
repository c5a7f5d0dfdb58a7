namespace JaldeMex.Automation.SoMachineBasic.Communication.SoMachineWcfContracts.Models
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// Notification that the project of a SoMachineBasic application has been modified
    /// </summary>
    [DataContract]
    public class ProjectDirtyNotification : OperationResponse
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ProjectDirtyNotification"/> class.
        /// </summary>
        /// <param name="correlationId">The correlation id.</param>
        public ProjectDirtyNotification(Guid correlationId)
            : base(correlationId)
        {
        }
    }
}

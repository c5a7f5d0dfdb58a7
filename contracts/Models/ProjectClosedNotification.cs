namespace JaldeMex.Automation.SoMachineBasic.Communication.SoMachineWcfContracts.Models
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// Notification that the project of a SoMachineBasic application has been closed
    /// </summary>
    [DataContract]
    public class ProjectClosedNotification : OperationResponse
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ProjectClosedNotification"/> class.
        /// </summary>
        /// <param name="correlationId">The correlation id.</param>
        public ProjectClosedNotification(Guid correlationId)
            : base(correlationId)
        {
        }
    }
}

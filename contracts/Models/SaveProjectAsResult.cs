namespace JaldeMex.Automation.SoMachineBasic.Communication.SoMachineWcfContracts.Models
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// Result of a save project as operation
    /// </summary>
    [DataContract]
    public class SaveProjectAsResult : SaveProjectResult
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SaveProjectAsResult"/> class.
        /// </summary>
        /// <param name="correlationId">The correlation id.</param>
        public SaveProjectAsResult(Guid correlationId)
            : base(correlationId)
        {
        }

        /// <summary>
        /// Gets or sets the new project file full path.
        /// </summary>
        [DataMember]
        public string ProjectFileFullPath { get; set; }
    }
}

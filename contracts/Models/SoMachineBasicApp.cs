namespace JaldeMex.Automation.SoMachineBasic.Communication.SoMachineWcfContracts.Models
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// A SoMachineBasic application started for a SoMachineOne launcher
    /// </summary>
    [DataContract]
    public class SoMachineBasicApp
    {
        /// <summary>
        /// Gets or sets the id of the SoMachineOne launcher that started the application.
        /// </summary>
        [DataMember]
        public Guid SoMachineId { get; set; }

        /// <summary>
        /// Gets or sets the project file path.
        /// </summary>
        [DataMember]
        public string ProjectFilePath { get; set; }

        /// <summary>
        /// Gets or sets the process id of the application.
        /// </summary>
        [DataMember]
        public int ProcessId { get; set; }

        /// <summary>
        /// Gets or sets the device type of the project.
        /// </summary>
        [DataMember]
        public string DeviceType { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the project has unsaved changes.
        /// </summary>
        [DataMember]
        public bool IsDirty { get; set; }
    }
}

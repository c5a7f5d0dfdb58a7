namespace JaldeMex.Automation.SoMachineBasic.Services.ProcessExecutionExtension
{
    using System;

    /// <summary>
    /// What the launcher of an application is told when the application's start ends.
    /// </summary>
    public class ExitProcessEventArgs : EventArgs
    {
        /// <summary>
        /// Gets or sets the id of the SoMachineBasic application started.
        /// </summary>
        public Guid SmbId { get; set; }

        /// <summary>
        /// Gets or sets the id of the SoMachineOne launcher that asked for the start.
        /// </summary>
        public Guid SoMachineId { get; set; }

        /// <summary>
        /// Gets or sets the project file full path.
        /// </summary>
        public string ProjectFullPath { get; set; }

        /// <summary>
        /// Gets or sets the correlation id of the request.
        /// </summary>
        public Guid CorrelationId { get; set; }

        /// <summary>
        /// Gets or sets the exit code of the RunAsHelper process.
        /// </summary>
        public int ExitCode { get; set; }
    }
}

/*
 * Holds process-wide settings in static properties that any code can read or assign; each starts
 * as zero or null until set.
 */
namespace JaldeMex.Automation.SoMachineBasic.Communication.SoMachineLauncherService
{
    /// <summary>
    /// Gateway settings
    /// </summary>
    public static class GatewaySettings
    {
        /// <summary>
        /// Nothing here checks the range of this value.
        /// </summary>
        public static int MaxSmbInstancesAllowed { get; set; }

        public static string SoMachineBasicPath { get; set; }

        public static string SoMachineBasicExeFullPath { get; set; }

        public static string RunAsHelperFullPath { get; set; }
    }
}

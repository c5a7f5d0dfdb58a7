namespace JaldeMex.Automation.SoMachineBasic.Communication.SoMachineWcfContracts.Models
{
    /// <summary>
    /// Closing status of the project of one SoMachineBasic application
    /// </summary>
    public enum ClosingStatus
    {
        NotClosed,
        Closed,
        Right,
        OperationFailed
    }
}

namespace JaldeMex.Automation.SoMachineBasic.Communication.SoMachineWcfContracts.Models
{
    /// <summary>
    /// Saving status of the project of one SoMachineBasic application
    /// </summary>
    public enum SavingStatus
    {
        NotSaved,
        Saved,
        NotSavedError,
        Cancelled
    }
}
